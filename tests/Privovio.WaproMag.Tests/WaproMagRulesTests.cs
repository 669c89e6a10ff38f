/*
 * These tests call the WaproMag plug-in's methods directly. They use a FakeSqlServer that records
 * every query it receives, and the helper Initialize discards what Initialize itself sent. Tests
 * with bad arguments expect an error XmlDocument and no query at all. Tests with valid arguments
 * let the query run and catch the SqlException carrying "Brak bazy WaproMag". They then inspect
 * the single recorded query text for the TOP value, the warehouse parameter and the document-type
 * list.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using Privovio.CommonLib;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>
    /// Reguły wtyczki WaproMag wywołane wprost na jej klasie. Initialize dostaje ConfigSettings tak jak od usługi,
    /// a connection string wskazuje FakeSqlServer, który tylko przyjmuje logowanie i zapisuje zapytania.
    /// Połączenie wtyczki jest statyczne i raz otwarte zostaje, więc serwer jest jeden na klasę.
    /// </summary>
    public class WaproMagRulesTests : IClassFixture<FakeSqlServer>
    {
        private static readonly Logger logger = new Logger(new LoggerConfig { AppName = "WaproMagTests", AppVersion = "" });
        private readonly FakeSqlServer sql;
        /// <summary>
        /// xUnit builds a new test-class instance per test, so each test gets a fresh plugin
        /// object, while the FakeSqlServer fixture is shared.
        /// </summary>
        private readonly WaproMagPlugin.WaproMagPlugin plugin = new WaproMagPlugin.WaproMagPlugin();

        private void Initialize(string documentsFilter)
        {
            // SqlTop "25" is what later shows up as "select top 25" in the recorded query.
            plugin.Initialize(new ConfigSettings("WaproMag") { ConnectionString = sql.ConnectionString, PublicNumber = "", DocumentsFilter = documentsFilter, SqlTop = "25" });
            // Clearing after Initialize leaves Received holding only the queries sent by the
            // method under test.
            sql.Clear();
        }

        public WaproMagRulesTests(FakeSqlServer sql) => this.sql = sql;

        [Theory]
        [InlineData("abc")]
        [InlineData("-1")]
        [InlineData("")]
        public void GetDocumentsRejectsBadWarehouseIdBeforeAnySql(string magazynId)
        {
            Initialize("111111");

            var doc = (XmlDocument)plugin.GetDocuments(magazynId);

            Assert.Equal("<error>Błędny argument url</error>", doc.OuterXml);
            Assert.Empty(sql.Received);
        }

        [Theory]
        [InlineData("111111", "s.DocType in ('ZK','ZD','WZ','PZ','FZ','FS')")]
        [InlineData("100101", "s.DocType in ('ZK','PZ','FS')")]
        [InlineData("000000", "s.DocType in ('')")]
        [InlineData("11111", "s.DocType in ('')")]
        public void GetDocumentsListsWarehouseDocumentsFilteredByDocumentsFilter(string documentsFilter, string inList)
        {
            Initialize(documentsFilter);

            // Warehouse "7" passes the argument check, so the query is sent and the fake server's
            // reply surfaces as a SqlException.
            var ex = Assert.Throws<SqlException>(() => plugin.GetDocuments("7"));

            Assert.Contains("Brak bazy WaproMag", ex.Message);
            string query = Assert.Single(sql.Received);
            Assert.Contains("select top 25 * from", query);
            Assert.Contains("where s.WarehouseId = @magazyn and " + inList + " order by s.Date desc", query);
        }

        [Fact]
        public void SingleDocumentFromAnUnknownTableIsRejectedBeforeAnySql()
        {
            Initialize("111111");

            // "XX" is not an accepted table, so the plug-in returns the error document without
            // sending a query.
            var doc = (XmlDocument)plugin.GetDocumentsByShow("WZ 1/2026", "7", "XX");

            Assert.Equal("<error>Błędny argument url</error>", doc.OuterXml);
            Assert.Empty(sql.Received);
        }

        [Fact]
        public void ContractorSearchFiltersTheMergedRowsByContractorName()
        {
            Initialize("111111");

            Assert.Throws<SqlException>(() => plugin.GetDocumentsByContractor("Kowal", "7"));

            // The contractor condition "like @name" is added after the warehouse and type filters
            // on the merged subquery "s".
            Assert.Contains(") s where s.WarehouseId = @magazyn and s.DocType in ('ZK','ZD','WZ','PZ','FZ','FS') and s.ContractorName like @name order by", Assert.Single(sql.Received));
        }

        [Fact]
        public void GetAllowedDocumentTypesIsEveryDocumentTypeExceptTheUnsupported()
        {
            // This is read without calling Initialize.
            var types = plugin.GetAllowedDocumentTypes;

            // The count must equal the enum's name count minus 9, one for each of the nine names
            // that must be absent, as listed below. Subset checks that all eleven listed names are
            // present in types.
            Assert.Equal(Enum.GetNames(typeof(Model.DocumentTypes)).Length - 9, types.Count);
            Assert.Subset(types.ToHashSet(), new[] { "PZ", "FZ", "RW", "INW", "WZ", "FS", "ZK", "ZD", "MM", "ZO", "FPF" }.ToHashSet());
            Assert.Empty(types.Intersect(new[] { "NONE", "PA", "PC", "PW", "MW", "MP", "MMW", "MMP", "PWP" }));
        }
    }
}
