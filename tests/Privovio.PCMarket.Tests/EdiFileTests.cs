/*
 * Checks the EDI text file the plug-in writes: its name, CP852 encoding, header, Linia, Stawka and
 * Partia records, and the dictionary result keyed "OK" or "ERROR". Each test gets its own
 * temporary folder and points the plug-in's expPath at it through Initialize. It then converts a
 * document with Edi.Convert and passes the document, the EDI and the original type to the private
 * writer.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Privovio.CommonLib;
using Privovio.Model;
using Xunit;
using Plugin = Privovio.PCMarketPlugin.PCMarketPlugin;

namespace Privovio.Tests
{
    /// <summary>
    /// Zapis pliku EDI (PCMarketPlugin.writeEdiFile). Initialize ustawia expPath i opcje, po czym zatrzymuje się
    /// na isDBopen; setEdiDocument też najpierw woła isDBopen, więc zapis pliku osiągamy refleksją na writeEdiFile.
    /// </summary>
    [Collection("PCMarketEdi")]
    public class EdiFileTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh GUID-named folder
        /// and the Single() file checks see only that test's output. Dispose deletes the folder
        /// recursively.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pcm-edi-" + Guid.NewGuid().ToString("N"));
        private readonly Plugin plugin = Plugin.Instance;

        public EdiFileTests()
        {
            Edi.EnsureLogger();
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// expPath ends in '/' because the expected paths are built as dir + "/" + file name.
        /// </summary>
        private void Initialize(bool cInEdi, string customization = "")
        {
            var config = new ConfigSettings("PCMarket")
            {
                ConnectionString = "data source=127.0.0.1;initial catalog=PCMarket;user id=sa;password=privovio;Connect Timeout=2",
                PublicNumber = "", expPath = dir + "/", NetworkDr = "", JakieCeny = "NETTO", CustomizationCode = customization, AddCNameToEdiFile = cInEdi,
            };
            // Initialize is expected to throw SqlException because nothing answers at that
            // address.
            Assert.ThrowsAny<SqlException>(() => plugin.Initialize(config));
        }

        private Dictionary<string, string> Write(PrivovioDocument doc, bool noNr = false, Client client = Client.None)
        {
            // The original type is passed alongside the EDI because the file name uses it
            // (Doc_WZ…) while the EDI carries the remapped ZAM.
            DocumentTypes typDok = doc.DocType;
            var edi = Edi.Convert(doc, noNr, client);
            // Any exception writeEdiFile throws arrives wrapped in TargetInvocationException
            // because the call goes through reflection.
            return (Dictionary<string, string>)typeof(Plugin).GetMethod("writeEdiFile", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(plugin, new object[] { doc, edi, typDok });
        }

        private static string[] Lines(string file)
        {
            // The file is read with the code page it is written in, so Polish letters compare as
            // text.
            return File.ReadAllLines(file, Encoding.GetEncoding("CP852"));
        }

        [Fact]
        public void CompletedWzIsWrittenInCp852WithHeaderLinesAndRates()
        {
            Initialize(cInEdi: false);

            var r = Write(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE, Edi.P("Żółć", "1111111", 2m, 10.00m, 23m), Edi.P("Sól", "2222222", 1m, 4.00m, 8m)));

            string file = Directory.GetFiles(dir).Single();
            // The name is "Doc_", then the type and the number with spaces and '/' removed ("WZ
            // 1/2026" becomes "WZ12026"), then '_' and eight digits.
            Assert.Matches(@"/Doc_WZ12026_\d{8}\.txt$", file);
            Assert.Equal("Skompletowano dokument WZ i utworzono dokument EDI: WZ  " + dir + "/" + Path.GetFileName(file), r["OK"]);
            Assert.Contains((byte)0xBD, File.ReadAllBytes(file)); // Ż w CP852
            var lines = Lines(file);
            // The first six lines are fixed header fields, and Data holds today's date in
            // dd.MM.yyyy form.
            Assert.Equal(new[] { "TypPolskichLiter:LA", "TypDok:ZAM", "NrDok:WZ 1/2026", "Data:" + DateTime.Now.ToString("dd.MM.yyyy"), "Magazyn:Magazyn główny", "SposobPlatn:" }, lines.Take(6));
            Assert.Contains("NIPWystawcy:5260001246", lines);
            Assert.Contains("TelefonWystawcy:Hurtownia", lines);
            // These are the last six lines. Each Linia field is written as Name{value}, and
            // DoZaplaty is 2×10 + 1×4 = 24.00.
            Assert.Equal(new[] {
                "IloscLinii:2",
                "Linia:Nazwa{Żółć}Kod{1111111}Vat{23}Jm{szt}Asortyment{}Sww{}PKWiU{}Ilosc{2.00}Cena{n10.00}Wartosc{}IdxLinii{}",
                "Linia:Nazwa{Sól}Kod{2222222}Vat{8}Jm{szt}Asortyment{}Sww{}PKWiU{}Ilosc{1.00}Cena{n4.00}Wartosc{}IdxLinii{}",
                "Stawka:Vat{23}SumaNet{20.00}SumaVat{4.60}",
                "Stawka:Vat{8}SumaNet{4.00}SumaVat{0.32}",
                "DoZaplaty:24.00" }, lines.Skip(lines.Length - 6));
            Assert.DoesNotContain(lines, l => l.StartsWith("Partia"));
        }

        [Fact]
        public void CInEdiAddsContractorAndCityToTheNameAndNiecWritesBatchLines()
        {
            // cInEdi true adds the contractor name and city to the file name. The customization
            // code is passed as given.
            Initialize(cInEdi: true, customization: "657008");
            var doc = Edi.Doc(DocumentTypes.PZ, ContentDocumentType.NONE, Edi.P("Mąka", "5901234012507", 2m, 1.00m, 23m), Edi.P("Sól", "12345", 1m, 1.00m, 8m));
            doc.Number = "PZ 7/A";
            doc.ContractorName = " Firma \"Ala\" s/c ";
            doc.ContractorCity = " Kraków ";

            var r = Write(doc, noNr: true, client: Client.NIEC);

            string file = Directory.GetFiles(dir).Single();
            // Name and city are trimmed, quotes and '/' are removed, and "PZ 7/A" becomes "PZ7A":
            // " Firma \"Ala\" s/c " turns into "Firma Ala sc".
            Assert.Matches(@"/Doc_PZ7A_\d{8}_Firma Ala sc_Kraków\.txt$", file);
            // With the name suffix, the OK value is only the path, without the completion sentence
            // seen in the WZ test.
            Assert.Equal(dir + "/" + Path.GetFileName(file), r["OK"]);
            var lines = Lines(file);
            Assert.Contains("TypDok:PZ", lines);
            Assert.Contains("NrDok:", lines);
            Assert.Contains("Magazyn:", lines);
            // PZ lines have no Cena field at all. NIEC cuts the code to seven characters and fills
            // IdxLinii.
            Assert.Contains("Linia:Nazwa{Mąka}Kod{5901234}Vat{23}Jm{szt}Asortyment{}Sww{}PKWiU{}Ilosc{2.00}Wartosc{}IdxLinii{0}", lines);
            string data = DateTime.Now.ToString("dd.MM.yyyy");
            // A batch with an empty NrPartii has no CenaSpDet field at all.
            Assert.Equal(new[] {
                "Partia:IdxLinii{0}IdxPartii{0}Ilosc{1.00}NrPartii{5901234012507}CenaSpDet{b125.00}Opis1{}Opis2{}Data{" + data + "}NrDostawy{}",
                "Partia:IdxLinii{1}IdxPartii{0}Ilosc{1.00}NrPartii{}Opis1{}Opis2{}Data{" + data + "}NrDostawy{}" }, lines.Where(l => l.StartsWith("Partia")));
        }

        [Fact]
        public void ErrorPathsWriteNoFile()
        {
            Initialize(cInEdi: false);

            // EDIT content cannot be completed through EDI, so the writer returns an ERROR entry
            // and writes nothing.
            Assert.Equal("PCMarket-Brak możliwości kompletacji dokumentu przez EDI.",
                Write(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.EDIT, Edi.P("Mąka", "1111111", 1m, 1.00m, 23m)))["ERROR"]);
            // Produkt bez nazwy: getEdi loguje wyjątek i zwraca null.
            Assert.Equal("PCMarket-null EDI dokument", Write(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE, Edi.P(null, "1111111", 1m, 1.00m, 23m)))["ERROR"]);
            // A null document is refused before any database access, so no SqlException occurs
            // here.
            Assert.Equal("PCMarket-null dokument", plugin.CompleteDocument(null)["ERROR"]);
            // Droga programu: CompleteDocument -> setEdiDocument -> isDBopen, które bez SQL Server rzuca przed zapisem.
            Assert.ThrowsAny<SqlException>(() => plugin.CompleteDocument(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE, Edi.P("Mąka", "1111111", 1m, 1.00m, 23m))));
            Assert.Empty(Directory.GetFiles(dir));

            // With the folder gone, writing fails with the "tworzenie EDI" error. The folder is
            // then recreated so Dispose can delete it.
            Directory.Delete(dir, true);
            Assert.Equal("PCMarket-tworzenie EDI.", Write(Edi.Doc(DocumentTypes.WZ, ContentDocumentType.COMPLETE, Edi.P("Mąka", "1111111", 1m, 1.00m, 23m)))["ERROR"]);
            Directory.CreateDirectory(dir);
        }
    }
}
