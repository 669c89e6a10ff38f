/*
 * Drives a running service that uses the SymulatorDb plug-in through HTTP and checks the JSON or
 * text it returns for products, contractors, warehouses, documents, labels and the service's own
 * database jobs. Every test reads the one ServiceHost handed out by the "Symulator" collection
 * fixture, so GET answers are deserialized into the model types through Get, while POSTs are
 * checked by status code and raw body text. The expected counts, barcodes and numbers are the
 * fixed content of the simulator's data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privovio.Model;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Zadania kolektora przez działającą usługę z wtyczką SymulatorDb (HTTP in, JSON out).</summary>
    [Collection("Symulator")]
    public class CollectorEndpointTests
    {
        /// <summary>
        /// Shared by every test in the "Symulator" collection, so documents posted and label files
        /// written by one test stay visible to the others.
        /// </summary>
        private readonly ServiceHost host;

        public CollectorEndpointTests(SymulatorServiceFixture fixture)
        {
            host = fixture.Host;
        }

        /// <summary>
        /// Deserializes the whole response body as T; a body of "null" yields default(T).
        /// </summary>
        private T Get<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(host.GetString(path));
        }

        [Theory]
        [InlineData("privovio/products/FROMNAME/PESTKI", "5900232200214")]
        [InlineData("privovio/products/SYMBOL/MOHA", "5903364203511")]
        [InlineData("privovio/products/EAN/5902812179392", "5902812179392")]
        [InlineData("privovio/products/WAREHOUSE+EAN/1/5900232200542", "5900232200542")]
        [InlineData("privovio/products/WAREHOUSE+FROMNAME/1/IMBIR", "5900232200542")]
        [InlineData("privovio/products/WAREHOUSE+SYMBOL/1/MOHA", "5903364203511")]
        [InlineData("privovio/products/WAREHOUSE+CONTRACTOR+EAN/1/3/5900232200214", "5900232200214")]
        [InlineData("privovio/products/WAREHOUSE+CONTRACTOR+SYMBOL/1/3/MOHA", "5903364203511")]
        public void ProductsModesSelectTheirLookupAndALoneProductStillComesAsAList(string path, string barcode)
        {
            // Every mode, including lookups that match one product, answers a PrivovioProduct
            // whose PrivovioProducts list holds the hits.
            var res = Get<PrivovioProduct>(path);

            Assert.False(res.isError);
            // Distinct collapses repeated entries, so the check holds whether the list has one
            // entry or several with the same barcode.
            Assert.Equal(new[] { barcode }, res.PrivovioProducts.Select(p => p.Barcode).Distinct());
        }

        [Fact]
        public void ProductsUnknownModeFallsBackToTheFullList()
        {
            // An unknown mode such as BOGUS is not an error: the full list of 24 simulator
            // products comes back.
            Assert.Equal(24, Get<PrivovioProduct>("privovio/products/BOGUS/x").PrivovioProducts.Count);
        }

        [Fact]
        public void ContractorsAllAndByNameSymbolNip()
        {
            Assert.Equal(12, Get<PrivovioContractors>("privovio/contractors").PrivovioContractorItems.Count);
            Assert.Equal("ABC", Get<PrivovioContractors>("privovio/contractors/NAME/Fabryka").PrivovioContractorItems.Single().Symbol);
            Assert.Equal("8761003523", Get<PrivovioContractors>("privovio/contractors/SYMBOL/ZETO").PrivovioContractorItems.Single().NIP);
            // Two contractors share this NIP; sorting makes the check independent of the order the
            // service returns them in.
            Assert.Equal(new[] { "ABC", "Wafle" }, Get<PrivovioContractors>("privovio/contractors/NIP/8761003521").PrivovioContractorItems.Select(c => c.Symbol).OrderBy(s => s));
        }

        [Fact]
        public void WarehousesDocumentTypesWorkSettingsAndDemo()
        {
            Assert.Equal(new[] { "1", "2", "3", "4" }, Get<PrivovioWarehouses>("privovio/warehouses").PrivovioWarehouseItems.Select(w => w.Id));
            var types = Get<List<string>>("privovio/documenttypes");
            Assert.Contains("PZ", types);
            // The document type list leaves out the NONE value.
            Assert.DoesNotContain("NONE", types);
            // Parsed as a raw JObject, so only the isError and Error fields are read.
            var settings = JObject.Parse(host.GetString("privovio/worksettings"));
            Assert.True((bool)settings["isError"]);
            Assert.Equal("Brak dla SymulatoraDB kontekstu pracy", (string)settings["Error"]);
            Assert.Equal(new[] { "Privovio Page", "Wita !" }, Get<List<string>>("privovio/demo"));
        }

        [Fact]
        public void DocumentsListAndSearchModes()
        {
            Assert.Equal(8, Get<PrivovioDocuments>("privovio/documents/1").PrivovioDocumentItems.Count);
            // The LIST mode with a trailing slash gives the same eight documents as the bare
            // warehouse route.
            Assert.Equal(8, Get<PrivovioDocuments>("privovio/documents/LIST/1/").PrivovioDocumentItems.Count);
            Assert.All(Get<PrivovioDocuments>("privovio/documents/ANYNUMBER/1/PZ").PrivovioDocumentItems, d => Assert.StartsWith("PZ", d.Number));
            // The DATE search keeps the order in which the service returns the matching documents.
            Assert.Equal(new[] { "ZK 7/SYS/2019", "FS 8/MAG/2019" }, Get<PrivovioDocuments>("privovio/documents/DATE/1/2019-04-10").PrivovioDocumentItems.Select(d => d.Number));
            Assert.All(Get<PrivovioDocuments>("privovio/documents/CONTRACTOR/1/8761003523").PrivovioDocumentItems, d => Assert.Equal("8761003523", d.ContractorNIP));

            // The document number's space is sent as %20, while its slashes stay in the path and
            // still reach the lookup.
            var doc = Get<PrivovioDocument>("privovio/documents/NUMBER/1/ZK%204/MAG/2019");
            Assert.Equal(DocumentTypes.ZK, doc.DocType);
            Assert.Equal(new[] { "5903192016406", "5903364203511" }, doc.PrivovioProducts.Select(p => p.Barcode));
            Assert.Equal("PZ 1/MAG/2019", Get<PrivovioDocument>("privovio/documents/SHOW/1/PZ%201/MAG/2019").Number);
        }

        [Fact]
        public void DocumentsUnknownNumberAndRouteWithoutSlashAreErrors()
        {
            var unknown = Get<PrivovioDocument>("privovio/documents/NUMBER/1/NOPE");
            Assert.True(unknown.isError);
            Assert.Equal("Brak danych.", unknown.Error);
            // A route with no trailing segments is answered as a document with isError set, not as
            // an HTTP failure.
            var route = Get<PrivovioDocument>("privovio/documents");
            Assert.True(route.isError);
            Assert.Equal("Route error.", route.Error);
        }

        [Fact]
        public void DocumentsPostNewGoesToSetDocumentAndCompletionToCompleteDocument()
        {
            var created = host.Post("privovio/documents", "{\"DocType\":1,\"ContentDocType\":1,\"Number\":\"PZ 9/KOL/2026\",\"WarehouseId\":1,\"PrivovioProducts\":[{\"Barcode\":\"5900232200214\",\"Quantity\":2},{\"Barcode\":\"5900232200542\",\"Quantity\":3}]}");
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            // The answer is plain text naming the created document type and number.
            Assert.Equal("Utworzono dokument PZ numer: PZ 9/KOL/2026", created.Content.ReadAsStringAsync().Result);

            var completed = host.Post("privovio/documents", "{\"DocType\":8,\"ContentDocType\":3,\"Number\":\"ZK 4/MAG/2019\",\"WarehouseId\":1,\"PrivovioProducts\":[{\"Barcode\":\"5903192016406\",\"Quantity\":8},{\"Barcode\":\"5903364203511\",\"Quantity\":11}]}");
            Assert.Equal(HttpStatusCode.OK, completed.StatusCode);
            // Posting a completion of an existing document does not edit it; the answer reports a
            // new document made from it.
            Assert.Equal("Skompetowano dokument ZK poprzez utworzenie nowego dokumentu WZ", completed.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Each body must be refused with 406; an empty body and a body flagged isError get the
        /// same message.
        /// </summary>
        [Theory]
        [InlineData("", "Brak dokumentu lub status dokumentu z błędem.")]
        [InlineData("{\"DocType\":1,\"ContentDocType\":1,\"isError\":true}", "Brak dokumentu lub status dokumentu z błędem.")]
        [InlineData("{\"DocType\":1,\"ContentDocType\":0,\"PrivovioProducts\":[{\"Barcode\":\"1\"}]}", "błąd PrivovioSerwis-patrz logi")]
        [InlineData("{\"DocType\":1,\"ContentDocType\":1,\"Number\":\"X\"}", "SymulatorDb-dokument nie zawiera pozycji")]
        [InlineData("{\"DocType\":1,\"ContentDocType\":2,\"Number\":\"PZ 9/KOL/2026\",\"WarehouseId\":1,\"PrivovioProducts\":[{\"Barcode\":\"5900232200214\",\"Quantity\":2}]}", "SymulatorDb-Brak mozliwości edycji dokumentu")]
        public void DocumentsPostRefusals(string body, string answer)
        {
            var res = host.Post("privovio/documents", body);
            Assert.Equal(HttpStatusCode.NotAcceptable, res.StatusCode);
            Assert.Equal(answer, res.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void UnsupportedPluginReadsAnswerTheirErrorPath()
        {
            // Reads that the simulator plug-in does not support still answer JSON with isError
            // set.
            Assert.True(JObject.Parse(host.GetString("privovio/productbatch/1/x"))["isError"].Value<bool>());
            Assert.True(JObject.Parse(host.GetString("privovio/productbatchattr/1"))["isError"].Value<bool>());
            Assert.True(JObject.Parse(host.GetString("privovio/solriniaproducts"))["isError"].Value<bool>());
            // The image route answers the JSON literal null as text.
            Assert.Equal("null", host.GetString("privovio/image/5900232200214"));
        }

        [Fact]
        public void LabelsListAndFileByNameAndAdminPassword()
        {
            // This first request is made before the label files exist and its answer is ignored.
            host.GetString("privovio/labels");
            File.WriteAllText(Path.Combine(host.Dir, "Labels", "a.lbl"), "ETYKIETA A");
            File.WriteAllText(Path.Combine(host.Dir, "Labels", "b.lbl"), "ETYKIETA B");

            // Only .lbl names are compared, so other files in the Labels folder do not affect the
            // check.
            Assert.Equal(new[] { "a.lbl", "b.lbl" }, Get<List<string>>("privovio/labels").Where(n => n.EndsWith(".lbl")).OrderBy(n => n));
            // Asking for a label by name returns its contents as a list of strings.
            Assert.Equal(new[] { "ETYKIETA B" }, Get<List<string>>("privovio/labels/b.lbl"));
            // A missing label gives an empty list, not an error.
            Assert.Empty(Get<List<string>>("privovio/labels/missing.lbl"));
            Assert.Equal("admin", Get<string>("privovio/password"));
        }

        [Fact]
        public void ServiceDatabaseJobsAnswerTheirNoDatabasePathPromptly()
        {
            // Timed because every call below must come back with its no-database answer within 30
            // seconds in total.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Empty(Get<PrivovioBasicPermissions>("privovio/commonparams").BasicPermissionItems);
            Assert.Empty(Get<PrivovioRestrictions>("privovio/restrictions/USER/1").RestrictionItems);
            // The device and active-user reads answer the JSON literal null.
            Assert.Equal("null", host.GetString("privovio/device"));
            Assert.Equal("null", host.GetString("privovio/user/ACTIVE"));
            Assert.Empty(Get<PrivovioCompletionHistory>("privovio/completionhistory/X/ZK%204").CompletionHistoryItems);
            Assert.True(Get<PlantAppsHistory>("privovio/plantappshistory/dev1").IsError);

            // A JSON array of serial numbers is refused with 406.
            var device = host.Post("privovio/device", "[\"SN1\",\"SN2\"]");
            Assert.Equal(HttpStatusCode.NotAcceptable, device.StatusCode);
            // A JSON object of the wrong shape gets the type-mismatch message.
            Assert.Equal("Niezgodność typów. Oczekiwano innego objektu.", host.Post("privovio/device", "{\"a\":1}").Content.ReadAsStringAsync().Result);
            // A user with an empty name is refused before anything else is checked.
            Assert.Equal("Proszę wprowadzić użytkownika.", host.Post("privovio/user", "{\"Name\":\"\"}").Content.ReadAsStringAsync().Result);
            // A complete user is still refused with 406.
            Assert.Equal(HttpStatusCode.NotAcceptable, host.Post("privovio/user", "{\"Name\":\"Jan\",\"Symbol\":\"JAN\",\"Pass\":\"x\"}").StatusCode);
            Assert.True(watch.Elapsed.TotalSeconds < 30);
        }
    }
}
