using Xunit;

namespace Privovio.Tests
{
    /// <summary>
    /// Wspólne sprawdzenie dołączenia wtyczki SQL-owej: usługa zarejestrowała ją z Plugins/ i wywołała Initialize,
    /// które bez SQL Servera rzuca SqlException; InitializePlugin to loguje i wtyczka nie trafia do pracujących.
    /// </summary>
    public static class PluginJoin
    {
        public static void AssertInitializeStopsAtSql(ServiceHost host, string pluginName, string initializeFrame)
        {
            string log = host.Log;
            Assert.Contains($"Registered: {pluginName}", log);
            Assert.Contains("RunPlugins method", log);
            Assert.Contains("in InitializePlugin", log);
            Assert.Contains("System.Data.SqlClient.SqlException", log);
            Assert.Contains(initializeFrame, log);
            Assert.DoesNotContain($"RunPlugins {pluginName}", log);
        }
    }
}
