// ZASTĘPNIK (stub): wtyczka IPlantAppsPlugin systemu MES zakładu, który przyjmuje zgłoszenie
// (kod zgłoszenia i tambor). MES-u się tu nie naśladuje: odpowiedź powstaje wprost z wejścia.
using Privovio.CommonLib;
using Privovio.Model;

namespace Privovio.HostPlugins
{
    /// <summary>
    /// Przyjęcie zgłoszenia: bez kodu zgłoszenia błąd, inaczej potwierdzenie z podanych kodów.
    /// </summary>
    [PluginName("PlantApps")]
    public class PlantAppsPlugin : HostPluginBase, IPlantAppsPlugin
    {
        private static ConfigSettings settings;
        protected override ConfigSettings Settings { get { return settings; } set { settings = value; } }

        public PlantAppsResponse GetAccept(string entryCode, string tambor)
        {
            if (string.IsNullOrEmpty(entryCode))
                return new PlantAppsResponse() { IsError = true, Message = "Brak kodu zgłoszenia.", ResponseCode = "ERROR" };

            return new PlantAppsResponse() { IsError = false, Message = $"Przyjęto zgłoszenie {entryCode}, tambor {tambor}.", ResponseCode = "OK" };
        }
    }
}
