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
                Assert.Contains("Plugins/Privovio.Enova365Plugin.dll to registered", host.Log);
                PluginJoin.AssertInitializeStopsAtSql(host, "Enova", "at Privovio.Enova365Plugin.Enova365Plugin.Initialize");

                Assert.Contains("Brak pluginu!", host.GetString("privovio/products"));
            }
        }
    }
}
