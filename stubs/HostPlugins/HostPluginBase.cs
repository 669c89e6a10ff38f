// ZASTĘPNIK (stub): wspólna część zastępników wtyczek systemów zewnętrznych (ITransmissionPlugin,
// ITorsavioPlugin, IPlantAppsPlugin), których prawdziwe wykonania należą do tych systemów i których
// na tej maszynie nie ma. Stan wtyczki wg IBasePlugin: konstruktor Registered, Initialize Working,
// Finalize NotInitialized.
using Privovio.CommonLib;
using System.IO;

namespace Privovio.HostPlugins
{
    /// <summary>
    /// Stan i ustawienia wtyczki zastępczej.
    /// </summary>
    public abstract class HostPluginBase : IBasePlugin
    {
        protected HostPluginBase()
        {
            PluginState = PluginStateEnum.Registered;
        }

        public PluginStateEnum PluginState { get; private set; }

        /// <summary>
        /// Ustawienia z Initialize. Kontrolery tworzą wtyczkę na nowo przez ContainerFactory.DIContainer,
        /// więc ustawienia muszą przetrwać poza instancją, którą zainicjował RunPlugins.
        /// </summary>
        protected abstract ConfigSettings Settings { get; set; }

        public void Initialize(ConfigSettings config)
        {
            Settings = config;
            PluginState = PluginStateEnum.Working;
            Logger.DefaultLogger.Log($"{GetType().Name}: inicjalizacja wtyczki zastępczej {config.PluginName}");
        }

        public void Finalize()
        {
            PluginState = PluginStateEnum.NotInitialized;
        }

        /// <summary>
        /// Ścieżka z App.config na lokalną: AppConfigReader dokleja do katalogów '\', a względna
        /// ścieżka liczy się od katalogu usługi.
        /// </summary>
        protected static string LocalPath(string path)
        {
            return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
