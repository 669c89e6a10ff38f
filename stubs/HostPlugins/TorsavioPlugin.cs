// ZASTĘPNIK (stub): wtyczka ITorsavioPlugin systemu linii produkcyjnej (kierunki i raport zlecenia
// SdfOrder). Kierunki to wiersze pliku tekstowego wskazanego w ustawieniach wtyczki (Produkty=...,
// pole ProductsTxtFile), jeden w wierszu; raport zlecenia zapisywany jest jako plik JSON w katalogu
// expPath, odpowiedź "OK" z nazwą pliku albo "ERROR" z przyczyną.
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Privovio.HostPlugins
{
    /// <summary>
    /// Kierunki z pliku tekstowego, raport zlecenia do pliku w expPath.
    /// </summary>
    [PluginName("Torsavio")]
    public class TorsavioPlugin : HostPluginBase, ITorsavioPlugin
    {
        private static ConfigSettings settings;
        protected override ConfigSettings Settings { get { return settings; } set { settings = value; } }

        public List<string> GetDirections()
        {
            string file = LocalPath(settings.ProductsTxtFile);
            Logger.DefaultLogger.Log($"TorsavioPlugin: odczyt kierunków z pliku {file}");
            return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l != "").ToList();
        }

        public Dictionary<string, string> SetFM2014Report(object ob)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            SdfOrder order = ob as SdfOrder;
            if (order == null)
            {
                ret.Add("ERROR", "Torsavio: oczekiwano zlecenia SdfOrder.");
                return ret;
            }
            if (settings == null || string.IsNullOrEmpty(settings.expPath))
            {
                ret.Add("ERROR", "Torsavio: brak katalogu expPath w ustawieniach wtyczki.");
                return ret;
            }

            try
            {
                string nr = string.IsNullOrEmpty(order.NrZlecenia) ? "zlecenie" : order.NrZlecenia;
                foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/' }))
                    nr = nr.Replace(c, '_');
                string fileName = $"{nr}_{DateTime.Now:yyyyMMddHHmmssfff}.json";
                File.WriteAllText(Path.Combine(LocalPath(settings.expPath), fileName), JsonConvert.SerializeObject(order, Formatting.Indented));
                Logger.DefaultLogger.Log($"TorsavioPlugin: zapisano raport zlecenia {order.NrZlecenia} ({order.Pozycje?.Count ?? 0} pozycji) do pliku {fileName}");
                ret.Add("OK", fileName);
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "TorsavioPlugin(SetFM2014Report)");
                ret.Add("ERROR", "Torsavio: " + ex.Message);
            }
            return ret;
        }
    }
}
