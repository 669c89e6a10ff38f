/*
 * Loads plugin assemblies from a Plugins folder beside this library, binds each plugin interface
 * to the type its configuration entry names, initializes the instances and serves them from a
 * private Unity container. InitializePlugin runs three steps in order: the scan maps PluginName
 * attribute values to types, registration creates or reuses one instance per configured interface
 * and registers it under both the interface and the plugin name, and the run step initializes
 * instances still in the Registered state. Interfaces whose plugin was not found are remembered
 * and skipped by both running and stopping.
 */
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Contexts;
using Unity;

namespace Privovio.CommonLib
{
    public sealed class PluginAccessFactory : IPluginAccessFactory
    {
        #region Properties and Methods

        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Static, so every factory in the process shares it; RunPlugins adds each handled plugin's
        /// name and type, and RemovePlugin leaves it unchanged.
        /// </summary>
        public static Dictionary<string, Type> PluginsOnWork = new Dictionary<string, Type>();

        #endregion Properties and Methods

        #region Private Members

        /// <summary>
        /// Separate from ContainerFactory.DIContainer; it keeps the plugin instances alive for as
        /// long as this factory lives.
        /// </summary>
        private IUnityContainer container = new UnityContainer();
        private IAppConfigReader appConfig;
        private Dictionary<string, Type> pluginsRegistered = new Dictionary<string, Type>();

        /// <summary>
        /// Holds the current item of whichever loop over dllTypes ran last; the Any lambdas in
        /// RunPlugins and StopPlugins read this field.
        /// </summary>
        private Type dll_Type;
        /// <summary>
        /// Registration, running and stopping follow this order; each interface's Name is its
        /// configuration key.
        /// </summary>
        private List<Type> dllTypes;
        /// <summary>
        /// Never cleared, so an interface added here stays skipped by RunPlugins and StopPlugins
        /// for this factory's lifetime, even after a rescan.
        /// </summary>
        private List<Type> toRemoveTypes;

        #endregion Private Members

        #region Constructors

        public PluginAccessFactory(IAppConfigReader configReader)
        {
            IsInitialized = false;
            appConfig = configReader;

            dll_Type = typeof(IWarehousePlugin);
            dllTypes = new List<Type>() { typeof(IWarehousePlugin), typeof(ITransmissionPlugin), typeof(IPlantAppsPlugin), typeof(ITorsavioPlugin) };
            toRemoveTypes = new List<Type>();
        }

        #endregion Constructors

        #region IPluginAccessFactory Members

        public IWarehousePlugin WarehousePlugin
        {
            get
            {
                if (!IsInitialized)
                    throw new TypeAccessException("Plugin nie zainicjowany");

                // If the configuration had no entry for this interface or its plugin was not
                // found, nothing is registered under it and Unity cannot construct an interface,
                // so Resolve throws.
                return container.Resolve<IWarehousePlugin>();
            }
        }

        public ITransmissionPlugin TransmissionPlugin
        {
            get
            {
                if (!IsInitialized)
                    throw new TypeAccessException("Plugin nie zainicjowany");

                return container.Resolve<ITransmissionPlugin>();
            }
        }

        public IPlantAppsPlugin PlantAppsPlugin
        {
            get
            {
                if (!IsInitialized)
                    throw new TypeAccessException("Plugin nie zainicjowany");

                return container.Resolve<IPlantAppsPlugin>();
            }
        }

        public ITorsavioPlugin TorsavioPlugin
        {
            get
            {
                if (!IsInitialized)
                    throw new TypeAccessException("Plugin nie zainicjowany");

                return container.Resolve<ITorsavioPlugin>();
            }
        }


        public void InitializePlugin()
        {
            // Runs outside the try, so a Logger must already have been constructed or this throws
            // to the caller.
            Logger.DefaultLogger.Log($"InitializePlugin method");
            if (IsInitialized)
                return;
            try
            {
                ScanForPluginLibraries();
                RegisterPlugin();
                RunPlugins();
                // Each step catches or skips most of its own problems, so a missing Plugins folder
                // or an unmatched plugin name still ends here with IsInitialized true.
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                // Failures are only logged; IsInitialized stays false so the getters keep
                // throwing, and instances registered before the failure are reused by the next
                // attempt.
                Logger.DefaultLogger.LogException(ex, $"in InitializePlugin");
            }
        }

        public void RemovePlugin()
        {
            // Instances stay registered, so a later InitializePlugin reuses them; an exception
            // from StopPlugins leaves IsInitialized unchanged.
            StopPlugins();
            IsInitialized = false;
        }
        #endregion IPluginAccessFactory Members

        #region Private Helper Methods

        /// <summary>
        /// Scan the Plugins directory for libraries with named plugin types
        /// </summary>
        private void ScanForPluginLibraries()
        {
            Logger.DefaultLogger.Log($"ScanForPluginLibraries method");
            try
            {
                // CodeBase is a file URI; its local path gives a plain path on Windows and on Mono.
                string pluginsDir = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), "Plugins");
                // A missing folder is only logged; RegisterPlugin then rejects every configured
                // name not found by an earlier scan.
                if (!Directory.Exists(pluginsDir))
                {
                    Logger.DefaultLogger.Log($"Brak folderu {pluginsDir}");
                    Logger.DefaultLogger.Log($"return");
                    return;
                }

                DirectoryInfo d = new DirectoryInfo(pluginsDir);

                foreach (System.IO.FileInfo file in d.GetFiles("Privovio.*.dll", System.IO.SearchOption.TopDirectoryOnly))
                {
                    // GetFiles with a three-letter extension pattern also returns longer
                    // extensions beginning with .dll, so this keeps exact .dll files only, in any
                    // letter case.
                    if (file.Extension.Equals(".dll", StringComparison.CurrentCultureIgnoreCase))
                    {
                        try
                        {
                            System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(file.FullName);
                            Logger.DefaultLogger.Log($"{file.FullName} to registered");

                            // Inherit is true, so a class derived from an attributed plugin also
                            // qualifies; for a duplicate name the type found first is kept and
                            // later ones are dropped without a log line.
                            foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(Privovio.CommonLib.PluginNameAttribute), true).Length == 1))
                            {
                                var pluginName = (type.GetCustomAttributes(typeof(Privovio.CommonLib.PluginNameAttribute), true)[0] as PluginNameAttribute).PluginName;
                                if (!pluginsRegistered.Keys.Contains(pluginName))
                                {
                                    pluginsRegistered.Add(pluginName, type);
                                    Logger.DefaultLogger.Log($"Registered: {pluginName}");
                                }
                            }
                        }
                        catch (System.Reflection.ReflectionTypeLoadException ex)
                        {
                            foreach (Exception loaderException in ex.LoaderExceptions)
                            {
                                // Handle errors
                                Logger.DefaultLogger.Log($"ReflectionTypeLoadException: {loaderException.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Handle errors
                            Logger.DefaultLogger.LogException(ex);
                        }
                    }
                }
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                Logger.DefaultLogger.LogException(ex);
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Register any available plugins.
        /// </summary>
        private void RegisterPlugin()
        {
            Logger.DefaultLogger.Log($"RegisterPlugin method");

            // With no configuration nothing is registered, and RunPlugins then throws on the null
            // configuration into InitializePlugin's catch, so IsInitialized stays false.
            if (appConfig == null || appConfig.Configuration == null)
            {
                Logger.DefaultLogger.Log($"Brak odczytanej configuracji z pliku App.config");
                return;
            }

            foreach (Type type in dllTypes)
            {
                dll_Type = type;

                if (appConfig.Configuration.ContainsKey(dll_Type.Name))
                {
                    ConfigSettings config = appConfig.Configuration[dll_Type.Name];

                    // A plugin name already registered reuses that instance, so two interfaces
                    // naming the same plugin share one object, and a repeated InitializePlugin
                    // creates no new one.
                    if (container.IsRegistered<IBasePlugin>(config.PluginName))
                    {
                        container.RegisterInstance(dll_Type, container.Resolve<IBasePlugin>(config.PluginName));
                    }
                    else
                    {
                        if (!pluginsRegistered.ContainsKey(config.PluginName))
                        {
                            Logger.DefaultLogger.Log($"Niezarejestrowany(brak) {config.PluginName} plugin");
                            Logger.DefaultLogger.Log($"RegisterInstance {dll_Type.Name} - odrzucono");
                            toRemoveTypes.Add(dll_Type);
                            continue;
                        }
                        Type pluginType = pluginsRegistered[config.PluginName];

                        object instance;
                        try
                        {
                            // The shared container is tried first so the plugin's constructor can
                            // receive registered services such as ILogger; if that fails, the
                            // parameterless constructor is used, and its absence throws into
                            // InitializePlugin's catch.
                            instance = ContainerFactory.DIContainer.Resolve(pluginType);
                        }
                        catch (Exception)
                        {
                            instance = Activator.CreateInstance(pluginType);
                        }
                        // A type that does not implement IBasePlugin throws here and stops
                        // registration of the remaining interfaces too.
                        IBasePlugin plugin = (IBasePlugin) instance;

                        container.RegisterInstance(dll_Type, plugin);
                        container.RegisterInstance<IBasePlugin>(config.PluginName, plugin);
                    }
                    Logger.DefaultLogger.Log($"RegisterInstance {dll_Type.Name}");
                }
            }
        }

        private void RunPlugins()
        {
            Logger.DefaultLogger.Log($"RunPlugins method");
            foreach (Type t in dllTypes)
            {
                dll_Type = t;
                if (toRemoveTypes.Any(y => y == dll_Type)) continue;

                if (appConfig.Configuration.ContainsKey(dll_Type.Name))
                {
                    IBasePlugin plugin = (IBasePlugin)container.Resolve(dll_Type);
                    var pluginNameInfo = appConfig.Configuration[dll_Type.Name].PluginName;
                    // Only instances still in the Registered state get Initialize, with the
                    // settings of the first interface in dllTypes order that resolves to them; a
                    // shared plugin is initialized once if its Initialize changes PluginState.
                    if (plugin.PluginState == PluginStateEnum.Registered)
                    {
                        var config = appConfig.Configuration.Where(kvp => kvp.Key == dll_Type.Name).FirstOrDefault();
                        plugin.Initialize(config.Value);
                        pluginNameInfo = config.Value.PluginName;
                    }
                    // Recorded whether or not Initialize ran on this call; only scanned names ever
                    // get registered, so the key lookup finds the name.
                    PluginsOnWork[pluginNameInfo] = pluginsRegistered[pluginNameInfo];
                    Logger.DefaultLogger.Log($"RunPlugins {pluginNameInfo}");
                }
            }
        }

        public void StopPlugins()
        {
            // Logs whatever type the previous loop left in dll_Type, not the plugins about to be
            // stopped.
            Logger.DefaultLogger.Log($"StopPlugins {dll_Type}");
            foreach (Type t in dllTypes)
            {
                dll_Type = t;
                if (toRemoveTypes.Any(y => y == dll_Type)) continue;
                if (appConfig.Configuration.ContainsKey(dll_Type.Name))
                {
                    // No state check and no catch: a plugin registered under two interfaces gets
                    // Finalize twice, and a throwing Finalize ends the loop.
                    IBasePlugin plugin = (IBasePlugin)container.Resolve(dll_Type);
                    plugin.Finalize();
                }
            }
        }
        #endregion Private Helper Methods
    }

    /// <summary>
    /// Names a plugin class for configuration entries to select through PluginName; the attribute
    /// is not repeatable, so a class carries at most one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string pluginName)
        {
            PluginName = pluginName;
        }

        public string PluginName { get; private set; }
    }
}
