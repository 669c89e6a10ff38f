using System.Collections.Generic;
using System.Net;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Usługa z wtyczką PCMarket: wczytanie z Plugins/, Initialize i jego ścieżka błędu bez SQL Server.</summary>
    public class PCMarketJoinTests
    {
        [Fact]
        public void ServiceLoadsPCMarketAndInitializeStopsAtIsDBopenSoNoReadReachesThePlugin()
        {
            using (var host = new ServiceHost(new Dictionary<string, string> { ["IWarehousePlugin"] = "Name=PCMarket" }))
            {
                Assert.True(host.WaitForLog("Start nasłuchu"));
                // Initialize -> isDBopen -> SqlConnection.Open rzuca; InitializePlugin to loguje, wtyczka nie trafia do PluginsOnWork.
                Assert.Contains("PCMarketPlugin.isDBopen", host.Log);
                PluginJoin.AssertInitializeStopsAtSql(host, "PCMarket", "PCMarketPlugin.Initialize");

                Assert.Contains("Brak pluginu!", host.GetString("privovio/products/EAN/5901234123457"));
                var post = host.Post("privovio/documents", "{\"DocType\":6,\"ContentDocType\":3,\"Number\":\"WZ 1/2026\",\"WarehouseId\":1}");
                Assert.Equal(HttpStatusCode.NotAcceptable, post.StatusCode);
                Assert.Contains("DocumentsController(post) brak referencji do pluginu", host.Log);
            }
        }
    }
}
