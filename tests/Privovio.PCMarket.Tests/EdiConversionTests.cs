/*
 * Tests ConvertToEdi.getEdi, which turns a PrivovioDocument into an EDI object whose fields are
 * already formatted, ':value' for header fields and '{value}' for line parts. The static Edi
 * helper builds products and a document with fixed number, NIP and deliverer, then calls getEdi
 * with a fixed warehouse name. Its static constructor creates a Logger once, so getEdi has a
 * logger to write to. These tests share the "PCMarketEdi" collection with EdiFileTests, so xUnit
 * does not run the two classes in parallel.
 */
using System.Collections.Generic;
using System.Linq;
using Privovio.CommonLib;
using Privovio.Model;
using Privovio.PCMarketPlugin;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Dokumenty i logger wspólne dla testów eksportu EDI.</summary>
    public static class Edi
    {
        /// <summary>
        /// Runs once, before the first use of any Edi member. The Logger object is created only for
        /// its side effect and then discarded.
        /// </summary>
        static Edi()
        {
            new Logger(new LoggerConfig { AppName = "PCMarketTests", AppVersion = "" });
        }

        /// <summary>
        /// Calling this empty method forces the static constructor to run, so a caller that touches
        /// no other Edi member still gets the logger.
        /// </summary>
        public static void EnsureLogger() { }

        /// <summary>
        /// The unit is fixed to "szt", and newPrice and priceSp default to 0, so only the
        /// price-variant tests need to set them.
        /// </summary>
        public static Product P(string name, string code, decimal qty, decimal price, decimal vat, decimal newPrice = 0m, decimal priceSp = 0m)
        {
            return new Product { Name = name, Barcode = code, Quantity = qty, Price = price, Vat = vat, Jm = "szt", NewPrice = newPrice, PriceSp = priceSp };
        }

        public static PrivovioDocument Doc(DocumentTypes type, ContentDocumentType content, params Product[] items)
        {
            // Because the number is fixed, every test expects NrDok ":WZ 1/2026" whatever the
            // document type.
            return new PrivovioDocument { DocType = type, ContentDocType = content, Number = "WZ 1/2026", ContractorNIP = "5260001246",
                Deliverer = "Hurtownia", ShopNumber = "7", PrivovioProducts = items.ToList() };
        }

        public static EDI Convert(PrivovioDocument doc, bool noNr = false, Client client = Client.None, string ceny = "NETTO")
        {
            EnsureLogger();
            // noNr, client and the price mode ceny go straight to getEdi, and the warehouse is
            // always "Magazyn główny".
            return new ConvertToEdi().getEdi(doc, "Magazyn główny", noNr, client, ceny);
        }
    }

    /// <summary>
    /// EdiFileTests joins this collection, so both classes run one after the other while they rely
    /// on the same static logger.
    /// </summary>
    [CollectionDefinition("PCMarketEdi")]
    public class PCMarketEdiCollection { }

    /// <summary>ConvertToEdi.getEdi: zamiana typu, tryb cen, linie, stawki i partie.</summary>
    [Collection("PCMarketEdi")]
    public class EdiConversionTests
    {
        [Fact]
        public void WzWithSeveralItemsGivesZamNetLinesAndTotalsPerRate()
        {
            var edi = Edi.Convert(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE,
                Edi.P("Mąka", "1111111", 2m, 10.00m, 23m), Edi.P("Cukier", "2222222", 1.5m, 4.00m, 8m), Edi.P("Sól", "3333333", 3m, 5.00m, 23m)));

            // The three products give IloscLinii 3, and DoZaplaty is the net total 2×10 + 1.5×4 +
            // 3×5 = 20 + 6 + 15 = 41.00.
            Assert.Equal(new[] { ":ZAM", ":WZ 1/2026", ":Magazyn główny", ":3", ":41.00" }, new[] { edi.TypDok, edi.NrDok, edi.Magazyn, edi.IloscLinii, edi.DoZaplaty });
            // In the default NETTO mode a WZ line price gets the 'n' prefix and CenaSp stays
            // empty.
            Assert.Equal(new[] { "{n10.00}", "{n4.00}", "{n5.00}" }, edi.Linia.Select(l => l.Cena));
            Assert.Equal(new[] { "{2.00}", "{1.50}", "{3.00}" }, edi.Linia.Select(l => l.Ilosc));
            Assert.All(edi.Linia, l => Assert.Equal("{}", l.CenaSp));
            // Stawka 23 przeliczona z sumy netto 20 + 15, trafia na koniec listy.
            Assert.Equal(new[] { "{8}|{6.00}|{0.48}", "{23}|{35.00}|{8.05}" }, edi.Stawka.Select(s => s.Vat + "|" + s.SumaNet + "|" + s.SumaVat));
            // With Client.None no Partia entries are produced.
            Assert.Empty(edi.Partia);
        }

        [Theory]
        [InlineData(DocumentTypes.PZ, "NETTO", ":PZ")]
        [InlineData(DocumentTypes.ZK, "BRUTTO", ":ZK")]
        public void PzAndZkKeepTheirNameCarryNoPriceAndTotalsStayNet(DocumentTypes type, string ceny, string typDok)
        {
            var edi = Edi.Convert(Edi.Doc(type, ContentDocumentType.COMPLETE,
                Edi.P("Mąka", "1111111", 2m, 12.30m, 23m), Edi.P("Cukier", "2222222", 1m, 4.00m, 8m)), ceny: ceny);

            Assert.Equal(typDok, edi.TypDok);
            Assert.All(edi.Linia, l => Assert.Equal("{}", l.Cena));
            // The totals are net even under BRUTTO: 2 × 12.30 = 24.60, and 24.60 × 0.23 = 5.658,
            // rounded to 5.66. Unlike the WZ test, rate 23 stays first here.
            Assert.Equal(new[] { "{23}|{24.60}|{5.66}", "{8}|{4.00}|{0.32}" }, edi.Stawka.Select(s => s.Vat + "|" + s.SumaNet + "|" + s.SumaVat));
        }

        [Theory]
        [InlineData(DocumentTypes.WZ, ContentDocumentType.Zal_BRUTTO_VAT_WEW, ":Sprzedaż", "{n123.00}", "{}", "{123.00}")]
        [InlineData(DocumentTypes.KorektaSprzedaży, ContentDocumentType.COMPLETE, ":Sprzedaż", "{n123.00}", "{}", "{123.00}")]
        [InlineData(DocumentTypes.SprzedażBRUTTO, ContentDocumentType.COMPLETE, ":SprzedażBRUTTO", "{b123.00}", "{b150.00}", "{100.00}")]
        [InlineData(DocumentTypes.SprzedażBRUTTO, ContentDocumentType.Zal_BRUTTO_VAT, ":SP_DET", "{b123.00}", "{b123.00}", "{100.00}")]
        [InlineData(DocumentTypes.Zam_odbiorcyBRUTTO, ContentDocumentType.COMPLETE, ":ZAM", "{b123.00}", "{b150.00}", "{100.00}")]
        [InlineData(DocumentTypes.PrzyjęcieZPartii, ContentDocumentType.COMPLETE, ":PRZEC", "{b246.00}", "{b123.00}", "{200.00}")]
        [InlineData(DocumentTypes.Przesunięcie, ContentDocumentType.COMPLETE, ":RM", "{n123.00}", "{}", "{123.00}")]
        public void TypeRemappingPricePrefixAndGrossToNet(DocumentTypes type, ContentDocumentType content, string typDok, string cena, string cenaSp, string sumaNet)
        {
            // One product carries three distinct prices (123 price, 246 newPrice, 150 priceSp), so
            // each row shows which one ends up in Cena and which in CenaSp.
            var edi = Edi.Convert(Edi.Doc(type, content, Edi.P("Mąka", "1111111", 1m, 123.00m, 23m, newPrice: 246.00m, priceSp: 150.00m)));

            Assert.Equal(typDok, edi.TypDok);
            // The payment method is ":GOT" only for a gross sale with Zal_BRUTTO_VAT content;
            // every other row expects the bare ":".
            Assert.Equal(type == DocumentTypes.SprzedażBRUTTO && content == ContentDocumentType.Zal_BRUTTO_VAT ? ":GOT" : ":", edi.SposobPlatn);
            Assert.Equal(new[] { cena, cenaSp }, new[] { edi.Linia[0].Cena, edi.Linia[0].CenaSp });
            // A 'b' price is gross, so SumaNet is derived from it: 123.00 / 1.23 = 100.00. The
            // PrzyjęcieZPartii row uses newPrice 246 as Cena, which gives 200.00 net, and puts 123
            // in CenaSp.
            Assert.Equal(sumaNet, edi.Stawka.Single().SumaNet);
        }

        [Theory]
        [InlineData("BRUTTO", "{b123.00}", "{100.00}")]
        [InlineData("NETTO", "{n123.00}", "{123.00}")]
        public void TransferTakesThePriceModeFromJakieCenyOnlyForExactBRUTTO(string ceny, string cena, string sumaNet)
        {
            var edi = Edi.Convert(Edi.Doc(DocumentTypes.Przesunięcie, ContentDocumentType.COMPLETE, Edi.P("Mąka", "1111111", 1m, 123.00m, 23m)), ceny: ceny);

            // For Przesunięcie the price mode follows ceny: "BRUTTO" gives a 'b' price and 100.00
            // net, while "NETTO" keeps 123.00 as the net price.
            Assert.Equal(new[] { ":RM", cena, sumaNet }, new[] { edi.TypDok, edi.Linia[0].Cena, edi.Stawka[0].SumaNet });
        }

        [Fact]
        public void LineWithoutVatRateCountsNoVatAndItsGrossPriceIsNet()
        {
            // A vat of −1 marks a product with no rate. Its price is counted as net, so 2 × 10.00
            // = 20.00 with 0.00 VAT and an empty rate field.
            var edi = Edi.Convert(Edi.Doc(DocumentTypes.Przesunięcie, ContentDocumentType.COMPLETE, Edi.P("Torba", "4444444", 2m, 10.00m, -1m)), ceny: "BRUTTO");

            Assert.Equal("{}|{20.00}|{0.00}", edi.Stawka.Select(s => s.Vat + "|" + s.SumaNet + "|" + s.SumaVat).Single());
        }

        [Fact]
        public void NoNrInEdiLeavesNumberAndWarehouseEmpty()
        {
            var edi = Edi.Convert(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE, Edi.P("Mąka", "1111111", 1m, 1.00m, 23m)), noNr: true);

            // noNr blanks NrDok and Magazyn to ":", but the type is still remapped from WZ to ZAM.
            Assert.Equal(new[] { ":", ":", ":ZAM" }, new[] { edi.NrDok, edi.Magazyn, edi.TypDok });
        }

        [Fact]
        public void NiecClientCutsCodesGroupsLinesAndMakesOneBatchPerOriginalLine()
        {
            // The first two codes share their first seven characters, and the third code is
            // shorter than seven.
            var items = new[] { Edi.P("Mąka", "5901234012507", 2m, 1.00m, 23m), Edi.P("Mąka", "5901234000003", 1m, 1.00m, 23m), Edi.P("Sól", "12345", 4m, 1.00m, 8m) };

            var edi = Edi.Convert(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE, items), client: Client.NIEC);

            Assert.Equal(":2", edi.IloscLinii);
            // NIEC cuts codes to seven characters and merges lines whose cut codes match: 2 + 1 =
            // 3.00 under 5901234, while "12345" is kept whole. IdxLinii numbers the merged lines
            // from 0.
            Assert.Equal(new[] { "{5901234}|{3.00}|{0}", "{12345}|{4.00}|{1}" }, edi.Linia.Select(l => l.Kod + "|" + l.Ilosc + "|" + l.IdxLinii));
            Assert.All(edi.Linia, l => Assert.Equal("{}", l.PKWiU));
            // Each original product becomes one Partia, indexed by merged line and by its position
            // within that line. NrPartii holds the full code, and the short code gets an empty
            // NrPartii and CenaSpDet.
            Assert.Equal(new[] { "{0}{0}{1.00}{5901234012507}{b125.00}", "{0}{1}{1.00}{5901234000003}{b0.00}", "{1}{0}{1.00}{}{}" },
                edi.Partia.Select(p => p.IdxLinii + p.IdxPartii + p.Ilosc + p.NrPartii + p.CenaSpDet));

            // Inny klient: pełny kod, bez grupowania i partii.
            var other = Edi.Convert(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE, items));
            Assert.Equal(new[] { "{5901234012507}", "{5901234000003}", "{12345}" }, other.Linia.Select(l => l.Kod));
            Assert.Empty(other.Partia);
        }
    }
}
