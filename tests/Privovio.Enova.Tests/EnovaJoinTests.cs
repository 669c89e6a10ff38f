using System.Collections.Generic;
using Xunit;

namespace Privovio.Tests
{
    public class EnovaJoinTests
    {
        /// <summary>
        /// Usługa z IWarehousePlugin = Enova ładuje wtyczkę z Plugins/ i woła jej Initialize, które otwiera
        /// połączenie SQL (connection string "Enova"); bez serwera SQL wyjątek wychodzi z Initialize i kończy
        /// RunPlugins (log "in InitializePlugin"), więc kontrolery nie widzą wtyczki.
        /// </summary>
        [Fact]
        public void ServiceLoadsEnovaFromPluginsAndItsInitializeStopsAtTheSqlConnection()
        {
            using (var host = new ServiceHost(new Dictionary<string, string> { ["IWarehousePlugin"] = "Name=Enova" }))
            {
                string log = host.Log;
                Assert.Contains("Plugins/Privovio.Enova365Plugin.dll to registered", log);
                Assert.Contains("Registered: Enova", log);
                Assert.Contains("RegisterInstance IWarehousePlugin", log);
                Assert.Contains("RunPlugins method", log);
                Assert.Contains("in InitializePlugin", log);
                Assert.Contains("System.Data.SqlClient.SqlException", log);
                Assert.Contains("at Privovio.Enova365Plugin.Enova365Plugin.Initialize", log);
                Assert.DoesNotContain("RunPlugins Enova", log);
                Assert.DoesNotContain("EnovaPlugin Initialize plugin", log);

                Assert.Contains("Brak pluginu!", host.GetString("privovio/products"));
            }
        }
    }
}
