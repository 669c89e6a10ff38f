/*
 * Runs the Pliki_txt plugin's jobs through the service's HTTP endpoints and checks the answers
 * against the sample data files. Every test shares one host from the PlikiTxt collection fixture,
 * so the lookups all see the same data. Only the document post writes a file, into the fixture's
 * own folder. Answers are deserialized into the model types, or into JObject where only a few
 * fields matter.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privovio.Model;
using Privovio.Model.ZalvoliaModel;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Zadania wtyczki Pliki_txt przez usługę, na plikach z Privovio.TXTFilesPlugin/data.</summary>
    [Collection("PlikiTxt")]
    public class TxtFilesJobsTests
    {
        private readonly TxtFilesFixture fx;

        public TxtFilesJobsTests(TxtFilesFixture fixture)
        {
            fx = fixture;
        }

        private T Get<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(fx.Host.GetString(path));
        }

        [Fact]
        public void PluginLoadsFromPluginsAndIsInitialized()
        {
            // The three lines show the plugin was registered, run and initialized; a missing line
            // points to the stage that failed.
            Assert.Contains("Registered: Pliki_txt", fx.Host.Log);
            Assert.Contains("RunPlugins Pliki_txt", fx.Host.Log);
            Assert.Contains("TxtFilesPlugin Initialize plugin", fx.Host.Log);
        }

        [Theory]
        [InlineData("privovio/products", 4, "CUKIER BIAŁY 1KG")]
        [InlineData("privovio/products/EAN/5907000000507", 1, "ŻUREK W BUTELCE 500ML")]
        [InlineData("privovio/products/FROMNAME/rzepak", 1, "OLEJ RZEPAKOWY 1L")]
        [InlineData("privovio/products/SYMBOL/mak", 1, "MĄKA PSZENNA TYP 450 1KG")]
        [InlineData("privovio/products/WAREHOUSE/1", 4, "CUKIER BIAŁY 1KG")]
        public void Products(string path, int count, string first)
        {
            // Filters ignore case, since lowercase rzepak finds OLEJ RZEPAKOWY 1L. Every first
            // product must also carry an Info entry with a non-empty note.
            var res = Get<PrivovioProduct>(path);

            // Passing res.Error as the message shows the plugin's own error text when the flag is
            // set.
            Assert.False(res.isError, res.Error);
            Assert.Equal(count, res.PrivovioProducts.Count);
            Assert.Equal(first, res.PrivovioProducts[0].Name);
            Assert.NotEmpty(res.PrivovioProducts[0].Info[0].Note);
        }

        [Theory]
        [InlineData("privovio/contractors", 3, "HURTOWNIA SPOŻYWCZA ŁÓDŹ SP. Z O.O.")]
        [InlineData("privovio/contractors/NAME/lipami", 1, "SKLEP POD LIPAMI")]
        [InlineData("privovio/contractors/NIP/583", 1, "PRZETWÓRNIA ZBÓŻ GDAŃSK")]
        [InlineData("privovio/contractors/SYMBOL/hurt", 1, "HURTOWNIA SPOŻYWCZA ŁÓDŹ SP. Z O.O.")]
        [InlineData("privovio/contractors/NAME/null/2", 1, "PRZETWÓRNIA ZBÓŻ GDAŃSK")]
        public void Contractors(string path, int count, string first)
        {
            // NAME/null/2 sends the word null as the name segment plus a further segment of 2, and
            // is expected to return a single contractor.
            var res = Get<PrivovioContractors>(path);

            Assert.False(res.isError, res.Error);
            Assert.Equal(count, res.PrivovioContractorItems.Count);
            Assert.Equal(first, res.PrivovioContractorItems[0].Name);
        }

        [Theory]
        [InlineData("privovio/documents/LIST/1/", 3, "PZ 303/2026")]
        [InlineData("privovio/documents/DATE/1/2026-12-01", 2, "WZ 101/2026")]
        [InlineData("privovio/documents/ANYNUMBER/1/zk", 1, "ZK 202/2026")]
        public void DocumentLists(string path, int count, string first)
        {
            // The trailing slash in the LIST path leaves the last segment empty, and that path
            // must list three documents.
            var res = Get<PrivovioDocuments>(path);

            Assert.False(res.isError, res.Error);
            Assert.Equal(count, res.PrivovioDocumentItems.Count);
            Assert.Equal(first, res.PrivovioDocumentItems[0].Number);
        }

        [Fact]
        public void DocumentByNumberCarriesItsProducts()
        {
            // %20 is the encoded space, so the number looked up is ZK 202. The document must hold
            // exactly one product, since Single throws otherwise.
            var doc = Get<PrivovioDocument>("privovio/documents/NUMBER/1/ZK%20202");

            Assert.False(doc.isError, doc.Error);
            Assert.Equal(DocumentTypes.ZK, doc.DocType);
            Assert.Equal("ŻUREK W BUTELCE 500ML", doc.PrivovioProducts.Single().Name);
        }

        [Fact]
        public void WorkSettingsGroupsComeFromTheGroupFile()
        {
            // Worksettings is read as JObject. KindOfContractor must hold two groups from the
            // group file, one of them Dostawcy.
            var res = JObject.Parse(fx.Host.GetString("privovio/worksettings"));

            Assert.False((bool)res["isError"]);
            Assert.Equal(2, res["KindOfContractor"].Count());
            Assert.Contains("Dostawcy", res["KindOfContractor"].ToString());
        }

        [Fact]
        public void Warehouses()
        {
            var res = Get<JObject>("privovio/warehouses");

            Assert.Equal(5, res["PrivovioWarehouseItems"].Count());
            Assert.Contains("Magazyn Gdańsk", res.ToString());
        }

        [Fact]
        public void DocumentTypesAreAllButNone()
        {
            // Types come back as names: NONE must be left out, while values such as PZWD appear.
            var res = Get<List<string>>("privovio/documenttypes");

            Assert.Contains("PZWD", res);
            Assert.DoesNotContain("NONE", res);
        }

        [Fact]
        public void CompletionIsWrittenAsJsonDocumentInWindows1250()
        {
            // Posts a COMPLETE WZ with Polish letters in the contractor and product names and a
            // whole-number quantity.
            var resp = fx.PostDocument("{\"Number\":\"WZ 101/2026\",\"DocType\":\"WZ\",\"ContentDocType\":\"COMPLETE\",\"ContractorName\":\"HURTOWNIA SPOŻYWCZA ŁÓDŹ SP. Z O.O.\"," +
                "\"WarehouseId\":1,\"PrivovioProducts\":[{\"Name\":\"MĄKA PSZENNA TYP 450 1KG\",\"Barcode\":\"5901234123457\",\"Quantity\":10}]}");
            string body = resp.Content.ReadAsStringAsync().Result;
            // The body ends with the written file's path. The text after the last backslash is the
            // file name, or the whole body if there is no backslash.
            string name = body.Substring(body.LastIndexOf('\\') + 1);

            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            // The name is Doc_, then the number with its space and slash removed (WZ 101/2026
            // gives WZ1012026), then an underscore and eight digits.
            Assert.Matches(@"^Doc_WZ1012026_\d{8}\.json$", name);
            // The file is read back as Windows-1250 and parsed to confirm that the content type,
            // contractor name and quantity survived.
            var written = JsonConvert.DeserializeObject<JsonDocument>(fx.ReadWritten(name));
            Assert.Equal("COMPLETE", written.ContentDocType);
            Assert.Equal("HURTOWNIA SPOŻYWCZA ŁÓDŹ SP. Z O.O.", written.ContractorName);
            Assert.Equal(10m, written.PrivovioProducts.Single().Quantity);
        }
    }
}
