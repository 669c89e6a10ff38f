/*
* Drukowanie etykiet produktów na drukarce domyślnej systemu
*/
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HtmlAgilityPack;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Privovio.CommonLib;
using Privovio.Model;
using ZXing.OneD;

namespace Privovio.DefaultPrinter
{
    /// <summary>
    /// Etykieta produktu: formularz HTML Labels/DefaultPrinter.html obok usługi trzyma ilość etykiet;
    /// nazwa, cena i kod EAN produktu są wpisywane do formularza, z niego powstaje PDF (jedna strona
    /// na etykietę), drukowany na domyślnej drukarce systemu; potem formularz wraca do wzoru.
    /// </summary>
    public class Printer
    {
        #region Fields
        private const string FormFile = "DefaultPrinter.html";
        private const string PdfFile = "DefaultPrinter.pdf";
        private const string FontName = "Etykieta";
        private const double LabelWidthMm = 58, LabelHeightMm = 40, MarginMm = 2, ModuleMm = 0.45;

        private static readonly IFontResolver fontResolver = new LabelFontResolver();
        private static readonly CultureInfo polish = new CultureInfo("pl-PL");
        private static readonly Encoding utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Folder programu (obok Privovio.DefaultPrinter.dll); tam są Labels/ i Print/.
        /// </summary>
        private readonly string baseDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

        /// <summary>
        /// PDF utworzony ostatnio przez GeneratePdfBarcode; ten drukuje Print.
        /// </summary>
        private string pdfPath;
        #endregion

        #region Properties
        private string FormPath => Path.Combine(baseDir, "Labels", FormFile);
        #endregion

        static Printer()
        {
            GlobalFontSettings.FontResolver = fontResolver;
        }

        #region Printer
        /// <returns>Nazwa domyślnej drukarki systemu; pusty tekst, gdy jej brak</returns>
        public string GetDefaultPrinterName()
        {
            return new PrinterSettings().PrinterName;
        }

        /// <summary>
        /// Drukuje PDF utworzony przez GeneratePdfBarcode na domyślnej drukarce (pod Mono przez CUPS: lp).
        /// </summary>
        public void Print()
        {
            if (pdfPath == null)
            {
                throw new InvalidOperationException("Brak etykiety do wydruku.");
            }
            string printerName = GetDefaultPrinterName();
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                using (Process.Start(new ProcessStartInfo(pdfPath) { Verb = "printto", Arguments = $"\"{printerName}\"", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden })) { }
                Logger.DefaultLogger.Log($"DefaultPrinter: wysłano {pdfPath} do drukarki {printerName}");
                return;
            }
            var psi = new ProcessStartInfo("lp", (printerName == "" ? "" : $"-d \"{printerName}\" ") + $"\"{pdfPath}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process lp = Process.Start(psi))
            {
                string output = lp.StandardOutput.ReadToEnd();
                string error = lp.StandardError.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                {
                    throw new InvalidOperationException($"Drukowanie nie powiodło się: {error.Trim()}");
                }
                Logger.DefaultLogger.Log($"DefaultPrinter: wysłano {pdfPath} do drukarki {printerName}: {output.Trim()}");
            }
        }
        #endregion

        #region Form
        /// <returns>Formularz etykiety z folderu Labels</returns>
        public HtmlDocument LoadHtmlForm()
        {
            var form = new HtmlDocument();
            form.Load(FormPath, utf8);
            return form;
        }

        /// <summary>
        /// Wpisuje ilość etykiet do formularza i zapisuje go: ilość zostaje dla następnych wydruków.
        /// </summary>
        public void SetProductAmountOnForm(int amount, HtmlDocument form)
        {
            if (amount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "Ilość etykiet musi być większa od zera.");
            }
            Field(form, "amount").SetAttributeValue("value", amount.ToString(CultureInfo.InvariantCulture));
            form.Save(FormPath, utf8);
            Logger.DefaultLogger.Log($"DefaultPrinter: ilość etykiet {amount}");
        }

        /// <summary>
        /// Wpisuje nazwę, cenę i kod EAN produktu do formularza i tworzy z niego PDF: tyle stron-etykiet,
        /// ile wynosi ilość w formularzu.
        /// </summary>
        public void GeneratePdfBarcode(Product product, HtmlDocument form)
        {
            // Kod sprawdzany przed wpisaniem: błędny EAN (zła długość, cyfra kontrolna) zostawia formularz bez zmian.
            bool[] bars = EanModules(product.Barcode);
            int amount = int.Parse(Field(form, "amount").GetAttributeValue("value", ""), CultureInfo.InvariantCulture);
            Field(form, "name").SetAttributeValue("value", product.Name ?? "");
            Field(form, "price").SetAttributeValue("value", product.Price.ToString("0.00", polish));
            Field(form, "ean").SetAttributeValue("value", product.Barcode);

            using (var document = new PdfDocument())
            {
                document.Info.Title = product.Name;
                for (int i = 0; i < amount; i++)
                {
                    DrawLabel(document.AddPage(), form, bars);
                }
                pdfPath = Path.Combine(baseDir, "Print", PdfFile);
                Directory.CreateDirectory(Path.GetDirectoryName(pdfPath));
                document.Save(pdfPath);
            }
            Logger.DefaultLogger.Log($"DefaultPrinter: utworzono {pdfPath} ({amount} etyk.) dla {product.Barcode}");
        }

        /// <summary>
        /// Czyści pola produktu i zapisuje formularz: wraca do wzoru, z zachowaną ilością etykiet.
        /// </summary>
        public void ResetHtmlForm(HtmlDocument form)
        {
            foreach (string id in new[] { "name", "price", "ean" })
            {
                Field(form, id).SetAttributeValue("value", "");
            }
            form.Save(FormPath, utf8);
        }
        #endregion

        #region Helpers
        private static HtmlNode Field(HtmlDocument form, string id)
        {
            return form.GetElementbyId(id) ?? throw new InvalidOperationException($"Formularz {FormFile} nie ma pola {id}.");
        }

        /// <returns>Moduły kodu (true = kreska): EAN-8 dla 7-8 cyfr, inaczej EAN-13</returns>
        private static bool[] EanModules(string ean)
        {
            if (string.IsNullOrEmpty(ean))
            {
                throw new ArgumentException("Produkt bez kodu EAN.");
            }
            return ean.Length <= 8 ? new EAN8Writer().encode(ean) : new EAN13Writer().encode(ean);
        }

        /// <summary>
        /// Jedna etykieta: nazwa (do dwóch wierszy), cena, kreski kodu i cyfry pod nimi.
        /// </summary>
        private static void DrawLabel(PdfPage page, HtmlDocument form, bool[] bars)
        {
            page.Width = XUnit.FromMillimeter(LabelWidthMm);
            page.Height = XUnit.FromMillimeter(LabelHeightMm);
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            {
                double mm = XUnit.FromMillimeter(1).Point, width = (LabelWidthMm - 2 * MarginMm) * mm;
                new XTextFormatter(gfx) { Alignment = XParagraphAlignment.Center }.DrawString(
                    Field(form, "name").GetAttributeValue("value", ""), new XFont(FontName, 8, XFontStyleEx.Bold), XBrushes.Black,
                    new XRect(MarginMm * mm, MarginMm * mm, width, 8 * mm));
                gfx.DrawString(Field(form, "price").GetAttributeValue("value", "") + " zł", new XFont(FontName, 14, XFontStyleEx.Bold),
                    XBrushes.Black, new XRect(MarginMm * mm, 10 * mm, width, 8 * mm), XStringFormats.Center);

                double module = ModuleMm * mm, left = (page.Width.Point - bars.Length * module) / 2;
                for (int x = 0; x < bars.Length; x++)
                {
                    int run = 0;
                    while (x + run < bars.Length && bars[x + run]) run++;
                    if (run > 0)
                    {
                        gfx.DrawRectangle(XBrushes.Black, left + x * module, 19 * mm, run * module, 14 * mm);
                        x += run;
                    }
                }
                gfx.DrawString(Field(form, "ean").GetAttributeValue("value", ""), new XFont(FontName, 7), XBrushes.Black,
                    new XRect(MarginMm * mm, 33 * mm, width, 4 * mm), XStringFormats.Center);
            }
        }

        /// <summary>
        /// Czcionki dla PDFsharp: Arial pod Windows, DejaVu Sans (pakiet fonts-dejavu-core) gdzie indziej.
        /// </summary>
        private class LabelFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new FontResolverInfo(bold ? "bold" : "regular");
            }

            public byte[] GetFont(string faceName)
            {
                bool bold = faceName == "bold";
                string path = Environment.OSVersion.Platform == PlatformID.Unix
                    ? Path.Combine("/usr/share/fonts/truetype/dejavu", bold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), bold ? "arialbd.ttf" : "arial.ttf");
                return File.ReadAllBytes(path);
            }
        }
        #endregion
    }
}
