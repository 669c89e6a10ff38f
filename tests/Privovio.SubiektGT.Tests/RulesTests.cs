/*
 * Calls two plug-in classes directly in the test process, without the service. It checks how flag
 * strings map to status filters, which document types are allowed, which answers need no database,
 * and where server calls stop. Initialize always throws here, with an empty or an unreachable
 * connection string. The tests then read state it set before the throw, such as the non-public
 * static documentsFilter, through reflection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Privovio.CommonLib;
using Privovio.Model;
using Privovio.NavireoPlugin;
using Privovio.SubiektGTPlugin;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Wtyczki wywołane w procesie testu: reguły bez serwera i miejsca, w których zadania stają bez SQL Servera.</summary>
    [Collection("SubiektGT i Navireo w procesie")]
    public class RulesTests
    {
        /// <summary>Jak w App.config usługi: SQL Server na 127.0.0.1, którego tu nie ma.</summary>
        private const string NoServer = "data source=127.0.0.1;initial catalog=SubiektGT;user id=sa;password=privovio;Connect Timeout=2";
        /// <summary>
        /// These are enum names the plug-ins leave out; the allowed-types test removes them from
        /// all names of DocumentTypes.
        /// </summary>
        private static readonly string[] NotAllowed = { "NONE", "PC", "MW", "MP", "MMW", "MMP", "PWP" };

        static RulesTests()
        {
            // Wtyczki piszą przez Logger.DefaultLogger, który usługa tworzy przy starcie.
            if (Logger.DefaultLogger == null)
                new Logger(new LoggerConfig { AppName = "PrivovioTesty", AppVersion = "" });
        }

        /// <summary>
        /// NrPW, PublicNumber and the contractor type are fixed, so only the plug-in name, filter
        /// and connection string change between calls.
        /// </summary>
        private static ConfigSettings Config(string plugin, string documentsFilter, string connectionString)
        {
            return new ConfigSettings(plugin) { DocumentsFilter = documentsFilter, ConnectionString = connectionString, PublicNumber = "", NrPW = "0", ContractorTypeDefault = "All" };
        }

        /// <summary>Initialize zapisuje filtr statusów przed otwarciem połączenia, które bez serwera rzuca wyjątek.</summary>
        private static string DocumentsFilterAfterInitialize(IBasePlugin plugin, string flags)
        {
            // An empty connection string makes the open fail with InvalidOperationException
            // instead of the SqlException a real address would give.
            Assert.ThrowsAny<InvalidOperationException>(() => plugin.Initialize(Config(plugin.GetType().Name, flags, "")));
            // The property is static, so it is read with a null target, and its value does not
            // depend on the plug-in instance.
            return (string)plugin.GetType().GetProperty("documentsFilter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static PrivovioDocument Document(ContentDocumentType content, DocumentTypes type)
        {
            return new PrivovioDocument { ContentDocType = content, DocType = type, Number = "ZK 1/2026", WarehouseId = 1, ContractorId = "7",
                PrivovioProducts = new List<Product> { new Product { Barcode = "5900000000001", Symbol = "T1", Quantity = 2 } } };
        }

        /// <summary>
        /// In the worked cases, "00100001" sets only positions 2 and 7, both skipped, so the result
        /// is empty, while "10010000" sets positions 0 and 3, which map to themselves.
        /// </summary>
        [Theory]
        [InlineData("11111111", "0,1,3,5,6,7")]   // pozycje 2 i 7 pomijane, 4-6 -> statusy 5-7
        [InlineData("00001110", "5,6,7")]         // domyślna wartość AppConfigReader
        [InlineData("10010000", "0,3")]
        [InlineData("00100001", "")]
        [InlineData("1111111", "")]               // inna długość niż 8: bez filtra statusów
        public void SubiektGTDocumentsFilterMapsFlagsToStatuses(string flags, string statuses)
        {
            Assert.Equal(statuses, DocumentsFilterAfterInitialize(new SubiektGTPlugin.SubiektGTPlugin(), flags));
        }

        /// <summary>
        /// Positions 0–3 keep their number and positions 4–7 move up by one, so "00100001" gives 2
        /// and 8.
        /// </summary>
        [Theory]
        [InlineData("00100001", "2,8")]           // Navireo bierze wszystkie 8 pozycji: 0-3 i 5-8
        [InlineData("11111111", "0,1,2,3,5,6,7,8")]
        public void NavireoDocumentsFilterMapsAllEightFlags(string flags, string statuses)
        {
            Assert.Equal(statuses, DocumentsFilterAfterInitialize(new NavireoPlugin.NavireoPlugin(), flags));
        }

        [Fact]
        public void AllowedDocumentTypesAreAllDocumentTypesButTheUnsupported()
        {
            // Expected lists follow Enum.GetNames order minus NotAllowed, so the plug-ins must
            // return names in that same order.
            var expected = Enum.GetNames(typeof(DocumentTypes)).Except(NotAllowed).ToList();

            // SubiektGT odrzuca jeszcze PZksef; Navireo go oferuje.
            Assert.Equal(expected.Where(d => d != "PZksef"), new SubiektGTPlugin.SubiektGTPlugin().GetAllowedDocumentTypes);
            Assert.Equal(expected, new NavireoPlugin.NavireoPlugin().GetAllowedDocumentTypes);
            // INW is not in NotAllowed, so both plug-ins must offer it.
            Assert.Contains("INW", expected);
        }

        [Fact]
        public void ServerFreeAnswersOfDocumentsAndWorkSettings()
        {
            var gt = new SubiektGTPlugin.SubiektGTPlugin();
            var navireo = new NavireoPlugin.NavireoPlugin();

            // These calls answer without any database: a null document, an edit request and work
            // settings are rejected or answered inside the plug-in.
            Assert.Equal("subiektGT-null dokument", gt.SetDocument(null)["ERROR"]);
            Assert.Equal("subiektGT-null dokument", gt.CompleteDocument(null)["ERROR"]);
            Assert.Equal("subiektGT-Operacja edycji dokumentu jest niedozwolona.", gt.EditDocument(Document(ContentDocumentType.EDIT, DocumentTypes.WZ))["ERROR"]);
            Assert.Equal("Błąd pobrania grup kontrahentów z GT.", gt.GetWorkSettings().Error);
            Assert.Equal("Navireo-null dokument", navireo.SetDocument(null)["ERROR"]);
            Assert.Equal("Navireo-null dokument", navireo.CompleteDocument(null)["ERROR"]);
            // For an edit request this plug-in returns null rather than an ERROR entry.
            Assert.Null(navireo.EditDocument(Document(ContentDocumentType.EDIT, DocumentTypes.WZ)));
            Assert.Equal("Brak dla Navireo kontekstu pracy", navireo.GetWorkSettings().Error);
        }

        /// <summary>
        /// Odczyty, SetDocument i CompleteDocument najpierw otwierają połączenie SQL (isDBopen); bez serwera
        /// SqlException wychodzi z wtyczki (w usłudze łapie go kontroler), zanim zadanie dojdzie do COM.
        /// </summary>
        [Fact]
        public void JobsStopAtSqlConnectionBeforeComAutomation()
        {
            var gt = new SubiektGTPlugin.SubiektGTPlugin();
            var navireo = new NavireoPlugin.NavireoPlugin();
            // With a real address and Connect Timeout=2, the open fails with SqlException after at
            // most about two seconds.
            Assert.Throws<SqlException>(() => gt.Initialize(Config("SubiektGT", "00001110", NoServer)));
            Assert.Throws<SqlException>(() => navireo.Initialize(Config("Navireo", "00001110", NoServer)));

            // GetWarehouses is a property, so the lambda only reads it, and the getter is what
            // opens the connection.
            Assert.Throws<SqlException>(() => gt.GetWarehouses);
            Assert.Throws<SqlException>(() => gt.SetDocument(Document(ContentDocumentType.NEW, DocumentTypes.WZ)));
            Assert.Throws<SqlException>(() => gt.CompleteDocument(Document(ContentDocumentType.COMPLETE_MULTI, DocumentTypes.ZK)));
            Assert.Throws<SqlException>(() => navireo.GetProducts("privovio"));
            Assert.Throws<SqlException>(() => navireo.SetDocument(Document(ContentDocumentType.NEW, DocumentTypes.WZ)));
            Assert.Throws<SqlException>(() => navireo.CompleteDocument(Document(ContentDocumentType.COMPLETE, DocumentTypes.ZD)));
        }
    }

    [CollectionDefinition("SubiektGT i Navireo w procesie")]
    public class InProcessCollection { }
}
