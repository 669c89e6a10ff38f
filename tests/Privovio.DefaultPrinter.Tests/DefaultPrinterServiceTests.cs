/*
 * Drives the /privovio/defaultprinter endpoints of one running service shared by the whole class,
 * checking results through the copied label form, the generated PDF and the service log. Because
 * the host is shared, the stored amount and the print count carry over between tests, so each test
 * compares the print count with a value taken before its own actions.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Jedna usługa (mono-service) dla zadań /privovio/defaultprinter; drukarka domyślna: CUPS (cups-pdf w CI).</summary>
    public class DefaultPrinterServiceFixture : ServiceHostFixture
    {
        /// <summary>
        /// Null keeps the IWarehousePlugin entry of App.config.
        /// </summary>
        public DefaultPrinterServiceFixture() : base(null) { }
    }

    public class DefaultPrinterServiceTests : IClassFixture<DefaultPrinterServiceFixture>
    {
        private readonly ServiceHost host;

        public DefaultPrinterServiceTests(DefaultPrinterServiceFixture fixture)
        {
            host = fixture.Host;
        }

        /// <summary>
        /// Read fresh on each access from the host's copy, so it shows what the service last wrote.
        /// </summary>
        private string Form => File.ReadAllText(Path.Combine(host.Dir, "Labels", "DefaultPrinter.html"));

        /// <summary>
        /// Counts matches in the whole log, which only grows, so tests use differences.
        /// </summary>
        private int Printed => Regex.Matches(host.Log, "Wydrukowano dokument").Count;

        [Fact]
        public void GetAnswersSystemDefaultPrinterName()
        {
            // The body is a JSON string that itself holds a JSON string, so it is decoded twice.
            string name = JsonConvert.DeserializeObject<string>(JsonConvert.DeserializeObject<string>(host.GetString("privovio/defaultprinter")));

            Assert.NotEqual("", name);
            Assert.Equal(new PrinterSettings().PrinterName, name);
        }

        [Fact]
        public void PostAmountKeepsItInServiceForm()
        {
            Assert.Equal(HttpStatusCode.Accepted, host.Post("privovio/defaultprinter/AMOUNT", "2").StatusCode);
            Assert.Contains("id=\"amount\" name=\"amount\" value=\"2\"", Form);
        }

        [Fact]
        public void PostTwoProductsPrintsTwoLabelsEachAndResetsForm()
        {
            host.Post("privovio/defaultprinter/AMOUNT", "2");
            // Captured after the amount is set to 2, so the form after each print must equal this
            // template with amount 2.
            string template = Form;
            int before = Printed;
            foreach (string product in new[] { "{\"Name\":\"PESTKI DYNI ŁUSKANE\",\"Price\":2.34,\"Barcode\":\"5900232200214\"}",
                                               "{\"Name\":\"TRAKTOR Z PRZYCZEPĄ\",\"Price\":1234.5,\"Barcode\":\"59012344\"}" })
            {
                Assert.Equal(HttpStatusCode.Accepted, host.Post("privovio/defaultprinter/PRODUCT", product).StatusCode);
                // Amount 2 gives two labels, one PDF page each.
                Assert.Equal(2, PdfReader.Open(Path.Combine(host.Dir, "Print", "DefaultPrinter.pdf"), PdfDocumentOpenMode.Import).PageCount);
                Assert.Equal(template, Form);
            }
            Assert.Equal(before + 2, Printed);
            Assert.Matches("wysłano .*DefaultPrinter.pdf do drukarki .*request id is", host.Log);
        }

        [Fact]
        public void PostBodyOfWrongTypeIsRefusedAndPrintsNothing()
        {
            int before = Printed;
            // A JSON string where a product object or a number is expected is answered 406.
            Assert.Equal(HttpStatusCode.NotAcceptable, host.Post("privovio/defaultprinter/PRODUCT", "\"to nie produkt\"").StatusCode);
            Assert.Equal(HttpStatusCode.NotAcceptable, host.Post("privovio/defaultprinter/AMOUNT", "\"dwa\"").StatusCode);

            // The parse error may reach the log after the response, so the test waits for it.
            Assert.True(host.WaitForLog("DefaultPrinterController: Error parsing"));
            Assert.Equal(before, Printed);
        }
    }
}
