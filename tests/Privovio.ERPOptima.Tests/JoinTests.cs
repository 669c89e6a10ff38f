/*
 * Checks that the service with the ERPOptima plugin and no SQL Server registers the plugin, lets
 * its Initialize fail on the SQL connection, and then answers HTTP requests as having no plugin.
 * One host is shared by the class.
 */
using System.Collections.Generic;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Usługa z wtyczką ERPOptima (connection string ERPOptima wskazuje na 127.0.0.1 bez SQL Servera).</summary>
    public class ERPOptimaServiceFixture : ServiceHostFixture
    {
        public ERPOptimaServiceFixture() : base("Name=ERPOptima") { }
    }

    public class JoinTests : IClassFixture<ERPOptimaServiceFixture>
    {
        private readonly ServiceHost host;

        public JoinTests(ERPOptimaServiceFixture fixture)
        {
            host = fixture.Host;
        }

        [Fact]
        public void ServiceLoadsERPOptimaFromPluginsAndInitializeStopsAtItsSqlConnection()
        {
            Assert.Contains("Plugins/Privovio.ERPOptimaPlugin.dll to registered", host.Log);
            // Initialize otwiera połączenie SQL i rzuca; RunPlugins przerywa się przed wpisem "RunPlugins ERPOptima".
            PluginJoin.AssertInitializeStopsAtSql(host, "ERPOptima", "ERPOptimaPlugin.Initialize");
            // With the plugin out of the running ones, the products endpoint answers "Brak
            // pluginu!".
            Assert.Contains("Brak pluginu!", host.GetString("privovio/products"));
        }

        [Theory]
        [InlineData("NEW")]
        [InlineData("COMPLETE")]
        public void SetAndCompleteDocumentStopAtTheControllerWithoutAWorkingPlugin(string content)
        {
            // A minimal PZ document with one product; only ContentDocType differs between the two
            // cases.
            var json = "{\"DocType\":\"PZ\",\"ContentDocType\":\"" + content + "\",\"Number\":\"D/1\",\"WarehouseId\":1,\"PrivovioProducts\":[{\"Symbol\":\"A\",\"Barcode\":\"1\",\"Quantity\":1}]}";

            Assert.Contains("patrz logi", host.Post("privovio/documents", json).Content.ReadAsStringAsync().Result);
            // The controller's log line may land after the response, so the test waits for it.
            Assert.True(host.WaitForLog("DocumentsController(post) brak referencji do pluginu"));
        }
    }
}
