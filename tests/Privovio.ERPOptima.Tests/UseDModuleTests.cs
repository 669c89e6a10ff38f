/*
 * Tests UseDModule against hand-written doubles of the ERP COM session, with no ERP installed.
 * FakeLogin hands UseDModule one FakeSession whose CreateObject records each ProgID and then
 * throws the preset Fail or returns a FakeCollection yielding the shared FakeSheet; that sheet's
 * items throw COMException for the code "BAD". Outcomes are read from IsLogin, IsDocumentAdded and
 * DocumentAddedMessage and from the session's Created and Saves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CDNBase;
using CDNHlmn;
using ModuleD;
using Privovio.CommonLib;
using Privovio.Model;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Reguły UseDModule: błąd logowania w LoginErrorMessage, wynik DocumentAction w IsDocumentAdded/DocumentAddedMessage.</summary>
    public class UseDModuleTests
    {
        static UseDModuleTests()
        {
            // Only one Logger is made, even when another test class has made it already.
            if (Logger.DefaultLogger == null)
                new Logger(new LoggerConfig { AppName = "ERPOptimaTests", AppVersion = "1" });
        }

        /// <summary>
        /// Each product gets Quantity 2 and the name "N" plus its symbol, so symbol BAD is named
        /// NBAD.
        /// </summary>
        private static PrivovioDocument Doc(DocumentTypes type, params string[] symbols)
        {
            var products = new List<Product>();
            foreach (var s in symbols)
                products.Add(new Product { Symbol = s, Name = "N" + s, Quantity = 2 });
            return new PrivovioDocument { DocType = type, Number = "D/1", WarehouseId = 1, PrivovioProducts = products };
        }

        [Fact]
        public void LoginWithoutTheErpHostIsReportedInLoginErrorMessage()
        {
            using (var opt = new UseDModule("ADMIN", "", "FIRMA", ""))
            {
                Assert.False(opt.IsLogin);
                // 0x80040154 is the COM "class not registered" HRESULT, which the constructor's
                // login reports without the ERP.
                Assert.Contains("0x80040154", opt.LoginErrorMessage);
                Assert.False(opt.IsDocumentAdded);
                // Logging out of a session that never logged in must not throw.
                opt.Wyloguj();
            }
        }

        [Theory]
        [InlineData(DocumentTypes.RI)]
        [InlineData(DocumentTypes.IZ)]
        public void KompletujRefusalMapsToNotAdded(DocumentTypes type)
        {
            var session = new FakeSession();
            using (var opt = new UseDModule(new FakeLogin(session)))
            {
                // RI and IZ are refused before any ERP object is created, so Created stays empty.
                opt.Kompletuj(Doc(type, "A"));

                Assert.True(opt.IsLogin);
                Assert.False(opt.IsDocumentAdded);
                Assert.Equal($"Dokument typu {type} nie podlega realizacji.", opt.DocumentAddedMessage);
                Assert.Empty(session.Created);
            }
        }

        [Fact]
        public void DodajDokumentErpErrorMapsToNotAddedWithMessage()
        {
            // Every CreateObject call throws this exception.
            var session = new FakeSession { Fail = new COMException("odmowa ERP") };
            using (var opt = new UseDModule(new FakeLogin(session)))
            {
                opt.DodajDokument(Doc(DocumentTypes.PZ, "A"), false, 0, 1);

                Assert.False(opt.IsDocumentAdded);
                Assert.StartsWith("odmowa ERP", opt.DocumentAddedMessage);
                // The ProgID is recorded once before the throw, so the failing call still shows
                // up.
                Assert.Equal(new[] { "CDN.DokumentyHaMag" }, session.Created);
            }
        }

        [Theory]
        [InlineData(2, false, "pozycja nr:2 :NBAD", 0)]
        [InlineData((int)InventoryInsertionMode.DelegationToFile, true, "AIP nr.41", 1)]
        public void DodajDokumentAsInventorySheetMapsDodajAIPResult(int inwMethod, bool added, string message, int saves)
        {
            var session = new FakeSession();
            using (var opt = new UseDModule(new FakeLogin(session)))
            {
                opt.DodajDokument(Doc(DocumentTypes.RI, "A", "BAD", "C"), true, 7, inwMethod);

                Assert.Equal(added, opt.IsDocumentAdded);
                Assert.Equal(message, opt.DocumentAddedMessage);
                Assert.Equal(saves, session.Saves);
                Assert.Equal(new[] { "CDN.PodArkuszInwNagColl" }, session.Created);
                // The third argument, 7, ends up as the sheet's TrNId.
                Assert.Equal(7, session.Sheet.TrNId);
            }
        }

        #region Dublery sesji ERP (tylko to, czego dotykają testy)

        private class FakeLogin : ILogin
        {
            private readonly AdoSession session;
            public FakeLogin(AdoSession session) { this.session = session; }
            public AdoSession CreateSession() => session;
        }

        private class FakeSession : AdoSession
        {
            public Exception Fail;
            public int Saves;
            public readonly List<string> Created = new List<string>();
            public readonly FakeSheet Sheet = new FakeSheet();

            public object CreateObject(string ProgID, object Param = null)
            {
                // Recorded before Fail is thrown, so failed calls are counted too.
                Created.Add(ProgID);
                if (Fail != null) throw Fail;
                // Every created object is a collection whose AddNew returns the one shared Sheet.
                return new FakeCollection(() => Sheet);
            }

            public void Save() => Saves++;
            /// <summary>
            /// Throws, so any code path that reaches the ADO connection fails the test.
            /// </summary>
            public ADODB.Connection Connection => throw new NotSupportedException();
        }

        private class FakeSheet : IPodArkuszInwNag
        {
            public int TrNId { get; set; }
            public int NumerNr => 41;
            /// <summary>
            /// Each AddNew on the items gives a new FakeItem.
            /// </summary>
            public CDNBase.ICollection PodArkElementy { get; } = new FakeCollection(() => new FakeItem());
        }

        private class FakeItem : IPodArkuszInwElem
        {
            public string TwrKod
            {
                get => null;
                // Only the code "BAD" is refused; any other value is accepted and forgotten.
                set { if (value == "BAD") throw new COMException("brak towaru"); }
            }
            public double Ilosc { get; set; }
        }

        private class FakeCollection : PodArkuszInwNagColl
        {
            private readonly Func<object> addNew;
            public FakeCollection(Func<object> addNew) { this.addNew = addNew; }
            public object AddNew() => addNew();
            /// <summary>
            /// Members other than AddNew throw, so a path that uses them fails the test.
            /// </summary>
            public object this[object Index] => throw new NotSupportedException();
            public int Count => throw new NotSupportedException();
            public void Delete(object Index) => throw new NotSupportedException();
            public IEnumerator GetEnumerator() => throw new NotSupportedException();
        }

        #endregion
    }
}
