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
                var log = host.Log;
                Assert.Contains("Plugins/Privovio.SubiektNexoPlugin.dll to registered", log);
                Assert.Contains("Registered: SubiektNexo", log);
                Assert.Contains("RunPlugins method", log);
                // Initialize opens the ERP database first; with no SQL Server here the SqlException
                // leaves the plug-in un-run and the service's own error path logs it.
                Assert.Contains("in InitializePlugin", log);
                Assert.Contains("SubiektNexoPlugin.isDBopen", log);
                Assert.Contains("SubiektNexoPlugin.Initialize", log);
                Assert.DoesNotContain("RunPlugins SubiektNexo", log);
                Assert.Contains("Brak pluginu!", host.GetString("api/warehouses"));
            }
        }
    }
}
