using System.Collections.Generic;
using Newtonsoft.Json;
using Privovio.Model;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Usługa z wtyczką SubiektGT (connection string SubiektGT wskazuje 127.0.0.1, gdzie nie ma SQL Servera).</summary>
    public class SubiektGTServiceFixture : ServiceHostFixture { public SubiektGTServiceFixture() : base("Name=SubiektGT;UserLogin=Szef") { } }

    /// <summary>Usługa z wtyczką Navireo.</summary>
    public class NavireoServiceFixture : ServiceHostFixture { public NavireoServiceFixture() : base("Name=Navireo;iqaFile=C:\\Navireo\\start.iqa") { } }

    /// <summary>
    /// Dołączenie: usługa ładuje wtyczkę z Plugins/ i woła jej Initialize. Initialize otwiera połączenie SQL,
    /// które tu się nie udaje: wyjątek wychodzi z Initialize, InitializePlugin go loguje, wtyczka nie trafia do
    /// PluginsOnWork (brak wpisu "RunPlugins Nazwa"), a kontrolery odpowiadają "Brak pluginu!".
    /// </summary>
    public class SubiektGTJoinTests : IClassFixture<SubiektGTServiceFixture>
    {
        private readonly ServiceHost host;
        public SubiektGTJoinTests(SubiektGTServiceFixture fixture) { host = fixture.Host; }

        [Fact]
        public void ServiceLoadsSubiektGTAndInitializeStopsAtSqlConnection()
        {
            var products = JsonConvert.DeserializeObject<PrivovioProduct>(host.GetString("privovio/products"));

            PluginJoin.AssertInitializeStopsAtSql(host, "SubiektGT", "SubiektGTPlugin.Initialize");
            Assert.True(products.isError);
            Assert.Equal("Brak pluginu!", products.Error);
        }
    }

    public class NavireoJoinTests : IClassFixture<NavireoServiceFixture>
    {
        private readonly ServiceHost host;
        public NavireoJoinTests(NavireoServiceFixture fixture) { host = fixture.Host; }

        [Fact]
        public void ServiceLoadsNavireoAndInitializeStopsAtSqlConnection()
        {
            var response = host.Post("privovio/documents", JsonConvert.SerializeObject(new PrivovioDocument
            {
                DocType = DocumentTypes.WZ, ContentDocType = ContentDocumentType.NEW, Number = "WZ 1", WarehouseId = 1,
                PrivovioProducts = new List<Product> { new Product { Barcode = "5900000000001", Quantity = 1 } }
            }));

            PluginJoin.AssertInitializeStopsAtSql(host, "Navireo", "NavireoPlugin.Initialize");
            Assert.Equal(System.Net.HttpStatusCode.NotAcceptable, response.StatusCode);
            Assert.Contains("DocumentsController(post) brak referencji do pluginu", host.Log);
        }
    }
}
