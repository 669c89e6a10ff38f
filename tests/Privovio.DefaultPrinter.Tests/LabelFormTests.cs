/*
 * Calls the Printer class directly in the test process, against Labels/DefaultPrinter.html and
 * Print/DefaultPrinter.pdf in the test output folder. Each test gets a new Printer, but they all
 * read and write the same files on disk, so an amount saved by one call is what the next
 * LoadHtmlForm reads.
 */
using System;
using System.IO;
using Privovio.CommonLib;
using Privovio.DefaultPrinter;
using Privovio.Model;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Zasady formularza etykiety (Labels/DefaultPrinter.html obok biblioteki w folderze testów).</summary>
    public class LabelFormTests
    {
        private static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Printer printer = new Printer();
        private readonly Product product = new Product { Name = "IMBIR KANDYZOWANY", Price = 12.34m, Barcode = "5900232200542" };

        static LabelFormTests()
        {
            // Constructed once before any test for its side effect; the reference is discarded.
            new Logger(new LoggerConfig { AppName = "LabelFormTests", AppVersion = "" });
        }

        /// <summary>
        /// Gives null when the element has no value attribute and throws if no element has this id.
        /// </summary>
        private static string Value(HtmlAgilityPack.HtmlDocument form, string id) => form.GetElementbyId(id).GetAttributeValue("value", null);

        [Fact]
        public void AmountIsKeptAndZeroRefused()
        {
            printer.SetProductAmountOnForm(3, printer.LoadHtmlForm());
            // Zero throws and leaves the saved amount 3 untouched, as the reload below shows.
            Assert.Throws<ArgumentOutOfRangeException>(() => printer.SetProductAmountOnForm(0, printer.LoadHtmlForm()));

            Assert.Equal("3", Value(printer.LoadHtmlForm(), "amount"));
        }

        [Fact]
        public void ProductFieldsFilledAndOnePdfPagePerLabel()
        {
            var form = printer.LoadHtmlForm();
            printer.SetProductAmountOnForm(4, form);
            printer.GeneratePdfBarcode(product, form);

            // The price 12.34m comes out as "12,34", with a comma as the decimal separator.
            Assert.Equal(new[] { "IMBIR KANDYZOWANY", "12,34", "5900232200542" }, new[] { Value(form, "name"), Value(form, "price"), Value(form, "ean") });
            // Amount 4 yields four PDF pages, one per label.
            Assert.Equal(4, PdfReader.Open(Path.Combine(dir, "Print", "DefaultPrinter.pdf"), PdfDocumentOpenMode.Import).PageCount);
        }

        [Fact]
        public void BadEanLeavesFormUnfilled()
        {
            var form = printer.LoadHtmlForm();
            // The last digit of a valid EAN-13 is changed from 2 to 3, so the check digit no
            // longer matches.
            product.Barcode = "5900232200543";

            Assert.Throws<ArgumentException>(() => printer.GeneratePdfBarcode(product, form));
            // The name field stays empty: the barcode is refused before any field is filled.
            Assert.Equal("", Value(form, "name"));
        }

        [Fact]
        public void ResetBringsTemplateBackWithAmountKept()
        {
            var form = printer.LoadHtmlForm();
            printer.SetProductAmountOnForm(2, form);
            printer.GeneratePdfBarcode(product, form);
            printer.ResetHtmlForm(form);

            // The pristine template from the repository's Labels folder; after reset the working
            // file must equal it except for amount value 1 becoming 2.
            string template = File.ReadAllText(Path.Combine(dir, "../../../../../Labels/DefaultPrinter.html"));
            Assert.Equal(template.Replace("name=\"amount\" value=\"1\"", "name=\"amount\" value=\"2\""), File.ReadAllText(Path.Combine(dir, "Labels", "DefaultPrinter.html")));
        }
    }
}
