/*
 * Runs process start-up: clears the shared status flags, reads settings through the configuration
 * reader registered in the shared container, sets up logging, opens the database context that
 * DBContext selects, then builds the singleton plugin factory and initializes its plugins. Order
 * matters: LoggerConfig must be registered before ILogger is first resolved, because that resolve
 * builds the Logger that becomes Logger.DefaultLogger, which InitializePlugin needs. The static
 * fields keep the port, logs and context settings for other code to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity;

namespace Privovio.CommonLib
{
    public static class PrivovioManager
    {
        public static string ListenerPort;
        public static int ListenerLogsDelete;
        public static string DBContext;

        public static void PreparationToStart(bool withMiniLogger)
        {
            DocumentService.IsUse = false;
            DocumentService.CauseInfo = "";
            DocumentService.CauseInfo2 = "";

            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
            var attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
            // Uses the entry assembly's informational version when present, otherwise its assembly
            // version.
            string versionStr = attribute != null ? attribute.InformationalVersion : assembly.GetName().Version.ToString();

            // Registered with no lifetime manager, so each Resolve below builds a new reader, and
            // PluginAccessFactory later gets its own.
            ContainerFactory.DIContainer.RegisterType<IAppConfigReader, AppConfigReader>();

            string conn = ContainerFactory.DIContainer.Resolve<IAppConfigReader>().ConfigSetingsPrivovioSerwisConnectionString;
            ListenerPort = ContainerFactory.DIContainer.Resolve<IAppConfigReader>().ConfigSetingsPort;
            ListenerLogsDelete = ContainerFactory.DIContainer.Resolve<IAppConfigReader>().ConfigSetingsLogsDelete;
            DBContext = ContainerFactory.DIContainer.Resolve<IAppConfigReader>().ConfigSetingsDBContext;

            // Solrinia gets a fixed logger name and version "1.4" and opens no database below.
            var isSolrinia = (DBContext == "Solrinia");
            // Unity passes this instance to the Logger constructor at the first ILogger resolve.
            ContainerFactory.DIContainer.RegisterInstance<LoggerConfig>(
                new LoggerConfig()
                {
                    AppName = isSolrinia ? $"{"PrivovioSerwisSolrinia"}" : $"{"PrivovioSerwis"}",
                    AppVersion = isSolrinia ? "1.4" : $"{ versionStr }"
                });

            ServiceStatus.IsUse = false;
            ServiceStatus.IsLock = false;

            MiniLogger.LogEvent = null;
            // When withMiniLogger is false LogEvent stays null, so MiniLogger.AddLogEvent would
            // throw for the rest of the run.
            if (withMiniLogger) MiniLogger.LogEvent = new List<string[]>();

            // Singleton, so only the first resolve constructs a Logger and adds its NLog rule.
            ContainerFactory.DIContainer.RegisterType<ILogger, Logger>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            string sqlStart = string.Empty;

            switch (DBContext)
            {
                case "ZalvoliaA":
                    // isEmptyConnString starts true and turns false when a lowercase "data
                    // source=" part has an empty or blank value, and then no database is opened;
                    // e.g. "data source=;initial catalog=x" is skipped while "data
                    // source=srv;initial catalog=x" is started, and "False" has no such part so it
                    // still reaches the start method.
                    var isEmptyConnString = true;
                    var connStrings = conn.Split(';');
                    foreach (var str in connStrings)
                    {
                        if (str.Contains("data source="))
                        {
                            var isEmpty = str.Replace("data source=", "");
                            if (string.IsNullOrEmpty(isEmpty) || string.IsNullOrWhiteSpace(isEmpty))
                            {
                                isEmptyConnString = false;
                            }
                        }
                    }

                    if (!isEmptyConnString)
                    {
                        break;
                    }
                    sqlStart = StartPrivovioSerwisDBContextZalvoliaA(conn);
                    break;
                case "PlantAppsVelvet":
                    sqlStart = StartPrivovioSerwisDBContextPlantAppsVelvet(conn);
                    break;
                // Torsavio uses the same database context as PlantAppsVelvet.
                case "Torsavio":
                    sqlStart = StartPrivovioSerwisDBContextPlantAppsVelvet(conn);
                    break;
                // These and any unknown DBContext open no database, leaving sqlStart empty.
                case "Solrinia":
                default:
                    break;
            }



            ContainerFactory.DIContainer.Resolve<ILogger>().Log("DIContainer i Logger zostały poprawnie skonfigurowane.");
            // An empty result, from a skipped start or an empty returned text, writes no line.
            if (sqlStart != string.Empty)
                ContainerFactory.DIContainer.Resolve<ILogger>().Log("EFPrivovioSerwisDb:" + sqlStart);

            // Singleton, so later resolves of IPluginAccessFactory return this factory with its
            // initialized plugins.
            ContainerFactory.DIContainer.RegisterType<IPluginAccessFactory, PluginAccessFactory>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            // Plugin failures are logged inside InitializePlugin and do not stop start-up.
            ContainerFactory.DIContainer.Resolve<IPluginAccessFactory>().InitializePlugin();
        }

        /// <summary>
        /// Exceptions are returned as text; the caller only sees the returned text, which may be empty.
        /// </summary>
        private static string StartPrivovioSerwisDBContextZalvoliaA(string conn)
        {
            string a = "";
            try
            {
                // "False" is the value that marks a missing PrivovioSerwis section; it is replaced
                // with an empty connection string and a note.
                if (conn == "False")
                {
                    conn = "";
                    a = "Brak sekcji PrivovioSerwis w app.config.";
                }
                PrivovioSerwisDBContext.PrivovioSerwisConnectionString = conn;
                a = PrivovioSerwisDBContext.StartConnection();
            }
            catch (Exception ex)
            {
                // ToString includes the stack trace, which the caller then writes to the log.
                a = ex.ToString();
            }
            return a;
        }

        /// <summary>
        /// Same steps as the previous method, against PrivovioSerwisDBContextPlantAppsVelvet.
        /// </summary>
        private static string StartPrivovioSerwisDBContextPlantAppsVelvet(string conn)
        {
            string a = "";
            try
            {
                if (conn == "False")
                {
                    conn = "";
                    a = "Brak sekcji PrivovioSerwis w app.config.";
                }
                PrivovioSerwisDBContextPlantAppsVelvet.PrivovioSerwisConnectionString = conn;
                a = PrivovioSerwisDBContextPlantAppsVelvet.StartConnection();
            }
            catch (Exception ex)
            {
                a = ex.ToString();
            }
            return a;
        }
    }
}
