/*
 * Checks the SubiektNexo plugin's rules without a database server. Each test builds a plugin
 * through Configured, whose Initialize call is expected to fail at the SQL connection while the
 * settings it received stay in effect. The five-character WorkBySfera string then decides whether
 * a lookup goes through Sfera or straight to SQL, and both paths end at the missing host with a
 * known error. Parallel test runs are switched off for the whole assembly because the plugin's
 * settings are static and each test rewrites them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Privovio.CommonLib;
using Privovio.Model;
using Privovio.SubiektNexoPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privovio.Tests
{
    /// <summary>
    /// Reguły wtyczki SubiektNexo, które nie potrzebują serwera: sprawdzenie argumentu GetDocuments,
    /// bity WorkBySfera i plik JSON z setJsonDocument. Ustawienia wtyczki są statyczne, więc każdy
    /// test konfiguruje ją od nowa przez Initialize (które kończy się na połączeniu z SQL).
    /// </summary>
    public class SubiektNexoRulesTests
    {
        /// <summary>
        /// Sets up logging only when no default logger exists yet; the new Logger is not kept here,
        /// so the plugin is expected to reach it through DefaultLogger.
        /// </summary>
        static SubiektNexoRulesTests()
        {
            if (Logger.DefaultLogger == null)
                new Logger(new LoggerConfig { AppName = "SubiektNexoTests", AppVersion = "1" });
        }

        /// <summary>
        /// Each character of workBySfera is one switch. As the tests below show, positions one to
        /// four route products, contractors, warehouses and documents through Sfera, and position
        /// five allows SetDocument, so "00010" turns on only the document lookup.
        /// </summary>
        private static SubiektNexoPlugin.SubiektNexoPlugin Configured(string workBySfera)
        {
            var plugin = new SubiektNexoPlugin.SubiektNexoPlugin();
            var config = new ConfigSettings("SubiektNexo")
            {
                WorkByInsertSfera = workBySfera,
                ConnectionString = "data source=127.0.0.1;initial catalog=SubiektNexo;user id=sa;password=x;Connect Timeout=1",
                PublicNumber = "",
                ContractorTypeDefault = "",
                NrPW = "0",
                UserLoginFromDBStore = "",
                UserPassFromDBStore = ""
            };
            // A DbException is the expected outcome, because Initialize ends with the SQL
            // connection and nothing listens at the local address within the one-second timeout.
            Assert.ThrowsAny<DbException>(() => plugin.Initialize(config));
            return plugin;
        }

        private static string Xml(object answer) => ((System.Xml.XmlDocument)answer).OuterXml;

        /// <summary>
        /// Letters, a minus sign and an empty string all fail the non-negative number check, so
        /// each must give the url argument error rather than a lookup error.
        /// </summary>
        [Theory]
        [InlineData("abc")]
        [InlineData("-3")]
        [InlineData("")]
        public void GetDocumentsRejectsAWarehouseIdThatIsNotANonNegativeNumber(string magazynId)
        {
            var plugin = Configured("00010");
            Assert.Equal("<error>Błędny argument url</error>", Xml(plugin.GetDocuments(magazynId)));
        }

        [Fact]
        public void GetDocumentsPassesAValidWarehouseIdOnToTheChosenPath()
        {
            // Before the mend the id went in as the key, so every call answered "Błędny argument url".
            var plugin = Configured("00010");
            Assert.Equal("<error>nie pobrano dokumentów</error>", Xml(plugin.GetDocuments("5")));
        }

        [Fact]
        public void EachWorkBySferaBitSendsItsLookupThroughSferaWhichStopsAtTheMissingHost()
        {
            // GetContractors and GetWarehouses are properties, so reading them performs the
            // lookup. Each call is made on a fresh plugin with only its own bit set.
            Assert.Equal("<error>nie pobrano produktów</error>", Xml(Configured("10000").GetProducts("PRIVOVIO")));
            Assert.Equal("<error>nie pobrano kontrahentów</error>", Xml(Configured("01000").GetContractors));
            Assert.Equal("<error>nie pobrano magazynów</error>", Xml(Configured("00100").GetWarehouses));
            Assert.Equal("<error>nie pobrano dokumentów</error>", Xml(Configured("00010").GetDocuments("5")));
        }

        [Fact]
        public void WithAllWorkBySferaBitsOffLookupsGoToSqlAndDocumentsAreRefused()
        {
            // With every switch off, product and document lookups go to SQL and throw the
            // connection's DbException, while SetDocument refuses outright.
            var plugin = Configured("00000");
            Assert.ThrowsAny<DbException>(() => plugin.GetProducts("PRIVOVIO"));
            Assert.ThrowsAny<DbException>(() => plugin.GetDocuments("5"));
            var answer = plugin.SetDocument(NewDocument(DocumentTypes.WZ));
            Assert.Equal("Odmowa: Operacje na dokumentach tylko przez Sferę.", answer["ERROR"]);
        }

        [Fact]
        public void SetDocumentWithSferaOnChecksTheDocumentThenStopsAtTheMissingHost()
        {
            var plugin = Configured("00001");
            var edit = NewDocument(DocumentTypes.WZ);
            // SetDocument accepts only new documents with a target warehouse. An EDIT document and
            // a WarehouseId of 0 each get their own message, and only the valid default document
            // reaches Sfera and fails with text starting "Błąd:".
            edit.ContentDocType = ContentDocumentType.EDIT;
            Assert.Equal("subiektNexo-zły typ dokumentu:EDIT", plugin.SetDocument(edit)["ERROR"]);
            var noWarehouse = NewDocument(DocumentTypes.WZ);
            noWarehouse.WarehouseId = 0;
            Assert.Equal("dokument nie zawiera magazynu docelowego.", plugin.SetDocument(noWarehouse)["ERROR"]);
            Assert.StartsWith("Błąd:", plugin.SetDocument(NewDocument(DocumentTypes.WZ))["ERROR"]);
        }

        [Fact]
        public void SetJsonDocumentWritesTheDocumentAsAWindows1250JsonFileNamedByNumberAndContractor()
        {
            var plugin = new SubiektNexoPlugin.SubiektNexoPlugin();
            var doc = NewDocument(DocumentTypes.MW);
            doc.Number = "MW/12/A";
            doc.ContractorName = "Sklep 1/Łódź";
            var answer = SetJson(plugin, doc);
            // The OK answer is "Zapisano: " followed by the file path, so cutting that prefix
            // leaves the path that is checked and then deleted.
            var file = answer["OK"].Substring("Zapisano: ".Length);
            try
            {
                // Slashes in the number and in the contractor name become underscores, and the two
                // parts are joined by one: "MW/12/A" and "Sklep 1/Łódź" give MW_12_A_Sklep
                // 1_Łódź.json. The JSON itself keeps the original name.
                Assert.EndsWith("MW_12_A_Sklep 1_Łódź.json", file);
                // Decoding the bytes as code page 1250 checks that the Polish letters were written
                // in that encoding. Enum values are stored as names.
                var json = JObject.Parse(Encoding.GetEncoding("Windows-1250").GetString(File.ReadAllBytes(file)));
                Assert.Equal("MW", (string)json["DocType"]);
                Assert.Equal("NEW", (string)json["ContentDocType"]);
                Assert.Equal("Sklep 1/Łódź", (string)json["ContractorName"]);
                Assert.Equal("5900000000001", (string)json["PrivovioProducts"][0]["Barcode"]);
                Assert.Equal(2.5m, (decimal)json["PrivovioProducts"][0]["Quantity"]);
            }
            finally
            {
                File.Delete(file);
            }

            // Without a number no file name can be built, and the answer carries ERROR instead of
            // OK.
            doc.Number = null;
            Assert.True(SetJson(plugin, doc).ContainsKey("ERROR"));
        }

        private static Dictionary<string, string> SetJson(object plugin, PrivovioDocument doc)
        {
            // setJsonDocument is a private instance method reached by reflection. If it is
            // renamed, GetMethod returns null and the call fails; exceptions thrown inside arrive
            // wrapped in TargetInvocationException.
            var method = plugin.GetType().GetMethod("setJsonDocument", BindingFlags.NonPublic | BindingFlags.Instance);
            return (Dictionary<string, string>)method.Invoke(plugin, new object[] { doc });
        }

        /// <summary>
        /// The default is a new WZ for warehouse 1 with one product, enough to pass the SetDocument
        /// checks; tests change single fields to hit one rule at a time.
        /// </summary>
        private static PrivovioDocument NewDocument(DocumentTypes type)
        {
            return new PrivovioDocument
            {
                DocType = type,
                ContentDocType = ContentDocumentType.NEW,
                Number = "WZ/1",
                WarehouseId = 1,
                ContractorId = "2",
                PrivovioProducts = new List<Product> { new Product { Symbol = "A1", Barcode = "5900000000001", Jm = "szt", Quantity = 2.5m } }
            };
        }
    }
}
