using System.Collections.Generic;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Usługa z wtyczką SubiektNexo: wczytanie z Plugins/ i wywołanie Initialize.</summary>
    public class SubiektNexoJoinTests
    {
        [Fact]
        public void ServiceLoadsSubiektNexoFromPluginsAndItsInitializeStopsAtTheSqlConnection()
        {
            using (var host = new ServiceHost(new Dictionary<string, string>
            {
                ["IWarehousePlugin"] = "Name=SubiektNexo;SDKPath=/nonexistent/sdk;WorkBySfera=11111"
            }))
            {
                Assert.Contains("Plugins/Privovio.SubiektNexoPlugin.dll to registered", host.Log);
                // Initialize opens the ERP database first; with no SQL Server here the SqlException
                // leaves the plug-in un-run and the service's own error path logs it.
                Assert.Contains("SubiektNexoPlugin.isDBopen", host.Log);
                PluginJoin.AssertInitializeStopsAtSql(host, "SubiektNexo", "SubiektNexoPlugin.Initialize");
                Assert.Contains("Brak pluginu!", host.GetString("api/warehouses"));
            }
        }
    }
}
