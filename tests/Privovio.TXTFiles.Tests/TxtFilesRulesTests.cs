/*
 * These tests drive the TXT-files plug-in through the running service, mostly by posting documents
 * and checking the HTTP status, the answer text, the log and the files in the export folder.
 * TxtFilesRulesTests uses the shared TxtFilesFixture through the "PlikiTxt" collection. That is
 * why each test posts its own document number and checks only files that start with that number.
 * The other two classes each get their own fixture. One checks how contractor and city shape the
 * file name, and the other checks a failed network-drive mapping.
 */
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Privovio.Model;
using Privovio.Model.ZalvoliaModel;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Reguły zapisu kompletacji i błędy, które wtyczka i kontroler sprawdzają.</summary>
    [Collection("PlikiTxt")]
    public class TxtFilesRulesTests
    {
        private readonly TxtFilesFixture fx;

        public TxtFilesRulesTests(TxtFilesFixture fixture)
        {
            fx = fixture;
        }

        [Theory]
        [InlineData("R1", "PZN", "UPDATE_COMPLETE", "WZ")]
        [InlineData("R2", "FS", "UPDATE_COMPLETE", "FZ")]
        [InlineData("R3", "RW", "UPDATE_COMPLETE", "RWZ")]
        [InlineData("R4", "PZWD", "COMPLETE", "WZ")]
        [InlineData("R5", "PZN", "COMPLETE", "PZN")]
        public void CompletionWritesTheCounterpartDocType(string number, string docType, string content, string written)
        {
            // The doubled braces in the interpolated string produce literal braces. For example,
            // R1 posts {"Number":"R1","DocType":"PZN","ContentDocType":"UPDATE_COMPLETE"}.
            var resp = fx.PostDocument($"{{\"Number\":\"{number}\",\"DocType\":\"{docType}\",\"ContentDocType\":\"{content}\"}}");
            string body = resp.Content.ReadAsStringAsync().Result;

            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            // The answer body ends in a path, and the text after its last backslash is taken as
            // the file name to read back. If there is no backslash, LastIndexOf gives -1, +1 gives
            // 0, and the whole body is used.
            var doc = JsonConvert.DeserializeObject<JsonDocument>(fx.ReadWritten(body.Substring(body.LastIndexOf('\\') + 1)));
            // The written type depends on both the posted type and the content. For example, PZN
            // with UPDATE_COMPLETE is written as WZ, while PZN with COMPLETE stays PZN.
            // ContentDocType is checked to be kept unchanged.
            Assert.Equal(written, doc.DocType);
            Assert.Equal(content, doc.ContentDocType);
        }

        [Theory]
        [InlineData("NEW", "Brak możliwości kompletacji")]
        [InlineData("EDIT", "błąd PrivovioSerwis-patrz logi")]   // EditDocument wtyczki odpowiada null
        public void NewAndEditedDocumentsAreRefusedAndNotWritten(string content, string answer)
        {
            var resp = fx.PostDocument("{\"Number\":\"N1\",\"DocType\":\"PZ\",\"ContentDocType\":\"" + content + "\"}");

            Assert.Equal(HttpStatusCode.NotAcceptable, resp.StatusCode);
            Assert.Contains(answer, resp.Content.ReadAsStringAsync().Result);
            // The file pattern starts with "Doc_" and the number, so an empty result proves that
            // this refused document left no file.
            Assert.Empty(Directory.GetFiles(fx.ExpDir, "Doc_N1_*"));
        }

        [Fact]
        public void DocumentWithIsErrorIsRefused()
        {
            // The document is refused because of isError even though its content is COMPLETE,
            // which is otherwise accepted.
            var resp = fx.PostDocument("{\"Number\":\"E1\",\"DocType\":\"WZ\",\"ContentDocType\":\"COMPLETE\",\"isError\":true}");

            Assert.Equal(HttpStatusCode.NotAcceptable, resp.StatusCode);
            Assert.Empty(Directory.GetFiles(fx.ExpDir, "Doc_E1_*"));
        }

        [Theory]
        [InlineData("XX%20999", "Brak danych.")]
        [InlineData("2026", "\"oczekiwano jednego dokumentu a nie kolekcji\"")]
        public void DocumentNumberThatMatchesNoneOrSeveralAnswersError(string number, string error)
        {
            // "%20" is the URL encoding of a space. The expected Error strings differ in form: the
            // many-documents case includes the surrounding quotes.
            var doc = JsonConvert.DeserializeObject<PrivovioDocument>(fx.Host.GetString("privovio/documents/NUMBER/1/" + number));

            Assert.True(doc.isError);
            Assert.Equal(error, doc.Error);
        }

        [Fact]
        public void WarehouseIdThatIsNoNumberAnswersError()
        {
            var res = JsonConvert.DeserializeObject<PrivovioDocuments>(fx.Host.GetString("privovio/documents/LIST/x/"));

            Assert.True(res.isError);
            Assert.Contains("Błędny argument url", res.Error);
        }
    }

    /// <summary>
    /// This class takes its own fixture through IClassFixture, so its export folder is not shared
    /// with the "PlikiTxt" collection.
    /// </summary>
    public class TxtFilesCInEdiTests : IClassFixture<TxtFilesCInEdiFixture>
    {
        private readonly TxtFilesCInEdiFixture fx;

        public TxtFilesCInEdiTests(TxtFilesCInEdiFixture fixture)
        {
            fx = fixture;
        }

        [Fact]
        public void FileNameCarriesContractorAndCity()
        {
            var resp = fx.PostDocument("{\"Number\":\"WZ 101/2026\",\"DocType\":\"WZ\",\"ContentDocType\":\"COMPLETE\",\"ContractorName\":\" SKLEP \\\"POD\\\" LIPAMI \",\"ContractorCity\":\"Kraków\"}");

            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            // The number "WZ 101/2026" appears in the file name with its space and slash removed.
            // The contractor name appears trimmed and without its double quotes, followed by the
            // city after eight digits. Single() also requires that exactly one such file exists.
            Assert.Matches(@"^Doc_WZ1012026_\d{8}_SKLEP POD LIPAMI_Kraków\.json$", Path.GetFileName(Directory.GetFiles(fx.ExpDir, "Doc_WZ*").Single()));
        }

        [Fact]
        public void WithoutContractorTheTimeStandsIn()
        {
            var resp = fx.PostDocument("{\"Number\":\"C2\",\"DocType\":\"WZ\",\"ContentDocType\":\"COMPLETE\"}");

            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            // The backreference \1 requires the same eight digits a second time where the
            // contractor would stand. After that comes an empty city before ".json".
            Assert.Matches(@"^Doc_C2_(\d{8})_\1_\.json$", Path.GetFileName(Directory.GetFiles(fx.ExpDir, "Doc_C2_*").Single()));
        }
    }

    public class TxtFilesNetworkDriveTests : IClassFixture<TxtFilesNetworkDriveFixture>
    {
        private readonly TxtFilesNetworkDriveFixture fx;

        public TxtFilesNetworkDriveTests(TxtFilesNetworkDriveFixture fixture)
        {
            fx = fixture;
        }

        [Fact]
        public void FailedDriveMappingWritesNoFile()
        {
            var resp = fx.PostDocument("{\"Number\":\"D1\",\"DocType\":\"WZ\",\"ContentDocType\":\"COMPLETE\"}");

            // When the mapping fails, the plug-in answers NotAcceptable with text starting
            // "TxtFilesPlugin-". The mapping message is logged, and the export folder must stay
            // completely empty.
            Assert.Equal(HttpStatusCode.NotAcceptable, resp.StatusCode);
            Assert.StartsWith("TxtFilesPlugin-", resp.Content.ReadAsStringAsync().Result);
            Assert.Contains("Mapowanie dysku sieciowego (Z:)", fx.Host.Log);
            Assert.Empty(Directory.GetFiles(fx.ExpDir));
        }
    }
}
