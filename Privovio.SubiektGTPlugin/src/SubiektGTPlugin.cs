/*
 * Answers warehouse queries against the GT database and writes documents into it. Reads (products,
 * contractors, warehouses, documents, product photos) are SQL queries whose FOR XML output comes
 * back as an XmlDocument over one shared static SqlConnection. Writes validate an incoming
 * PrivovioDocument, store it in privovioDok, start one single-threaded-apartment worker thread and
 * wait on syncEvent for up to an hour. The worker logs into a hidden InsERT COM session, creates
 * or updates documents and reports through ThreadProcResult and ThreadProcResultStr before setting
 * the event. Initialize must run first, because the connection string, operator login and all
 * filters come from it, and thisLock serializes the operations that share the connection.
 */
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Runtime.InteropServices;
using Unity;
using Unity.Lifetime;

namespace Privovio.SubiektGTPlugin
{
    
    /// <summary>
    /// Exposed to COM under the plugin name in its attribute. Instance returns the container's
    /// single object, but the public constructor still allows other instances, and they would share
    /// every static setting and the static connection.
    /// </summary>
    [ComVisible(true)]
    [PluginName("SubiektGT")]
    public class SubiektGTPlugin : IBasePlugin, IWarehousePlugin
	{
		/// <summary>
		/// The constructor sets Registered, Initialize sets Working and Finalize sets
		/// NotInitialized; the constructor is the only code here that reads it.
		/// </summary>
		public PluginStateEnum PluginState { get; private set; }

        /// <summary>
        /// Outcome of the last worker run, read by the waiting caller after syncEvent fires. Each
        /// caller resets both before starting a worker, so a value from an earlier run is never
        /// reported.
        /// </summary>
        private bool ThreadProcResult = false;
        private string ThreadProcResultStr = "";
        /// <summary>
        /// Category id the completion workers give the processed document. getKatId sets it before
        /// the worker starts; -1 (blank, unknown or failing category name) means the category is
        /// left as it is.
        /// </summary>
        private int ThreadKatId = -1;
        /// <summary>
        /// Holds the server, database, SQL user and password used for the COM login. Each worker
        /// stops with a configuration error while it is null.
        /// </summary>
        private SqlConnectionStringBuilder connectionBuilder;
        /// <summary>
        /// The document being written. The caller assigns it before starting a worker and the
        /// worker only reads it, so it must not be replaced while a worker runs; the lock held by
        /// the caller ensures that.
        /// </summary>
        private PrivovioDocument privovioDok;

        /// <summary>
        /// Static members hold the single database connection and the settings that Initialize
        /// copies from ConfigSettings, shared by every instance of the class.
        /// </summary>
        private static SqlConnection sqlConn { get; set; }
        private static string sqlConnString { get; set; }
        private static string userLogin { get; set; }
        private static string userPass { get; set; }

        /// <summary>
        /// Comma-separated dok_Status values built by Initialize, for example "0,1,3"; an empty
        /// string means document lists are not filtered by status.
        /// </summary>
        private static string documentsFilter { get; set; }
        /// <summary>
        /// Name of the sales price to show; getXmlProducts searches for it among the ten price
        /// names stored in tw_Parametr.
        /// </summary>
        private static string priceDef { get; set; }
        /// <summary>
        /// Number of the product custom field (tw_Pole{n}) returned as Additives, from 1 to 8; 0
        /// returns none.
        /// </summary>
        private static int nrPolaWlasnegoDef { get; set; }
        /// <summary>
        /// Price column number, "1" to "10", found for priceDef. It is reused while
        /// isGetSalesPriceDefinition is true, so the lookup runs once after each Initialize.
        /// </summary>
        private static string priceDefNr { get; set; }
        private static bool isGetSalesPriceDefinition { get; set; }
        /// <summary>
        /// When true, barcode searches with a 4- or 5-character code match the product's PLU number
        /// instead of its primary barcode.
        /// </summary>
        private static bool plu { get; set; }
        /// <summary>
        /// Display name of the custom field read from tw_Parametr; while it is empty, Additives is
        /// returned as an empty string.
        /// </summary>
        private static string poleWlasneNameDef { get; set; }
        /// <summary>
        /// The value "GT-ZK-FS" makes completion of a ZK create an FS, with the ZK's recipient as
        /// contractor, instead of a WZ.
        /// </summary>
        private static string customizationCode { get; set; }
        /// <summary>
        /// Category name that document lists are limited to; an empty string turns the filter off.
        /// </summary>
        private static string nazwaKategorii1Filtr { get; set; }
        /// <summary>
        /// Category name assigned to a document when it is completed or confirmed; its id is looked
        /// up by getKatId before each completion run.
        /// </summary>
        private static string nazwaKategorii2Filtr { get; set; }
        /// <summary>
        /// Contractor group that GetWorkSettings preselects. An empty string, which the
        /// configuration value "All" also becomes, makes GetWorkSettings return no groups.
        /// </summary>
        private static string contractorGrupFirst { get; set; }

        /// <summary>
        /// Set by a worker thread when it finishes and reset by the caller before each start. Every
        /// exit path of each worker must call Set, or the caller stays blocked until its one-hour
        /// timeout.
        /// </summary>
        private AutoResetEvent syncEvent = new AutoResetEvent(false);

        public static SubiektGTPlugin Instance
        {
            // Resolves the singleton registered by the static constructor, so every call returns
            // the same object and therefore the same thisLock and syncEvent.
            get {
                return ContainerFactory.DIContainer.Resolve<SubiektGTPlugin>();
            }
        }

        /// <summary>
        /// Runs before the type is first used and registers it with a container-controlled
        /// lifetime, so Resolve always hands out one shared instance.
        /// </summary>
        static SubiektGTPlugin()
        {
            ContainerFactory.DIContainer.RegisterType<SubiektGTPlugin>(new ContainerControlledLifetimeManager());
        }

        public SubiektGTPlugin()
        {
            // A new object reports Registered unless its state already reads Working.
            if (PluginState != PluginStateEnum.Working)
            {
                this.PluginState = PluginStateEnum.Registered;
            }
        }

        /// <summary>
        /// Serializes the public operations, which all share the one static SqlConnection. Write
        /// operations hold it for the whole worker run, so privovioDok, connectionBuilder and the
        /// result fields belong to one run at a time.
        /// </summary>
        object thisLock = new object();           
        
        /// <summary>
        /// Copies the configuration into the static fields, decodes the SQL connection string,
        /// builds the status filter and opens the shared connection. It also resets the cached
        /// price definition and custom field name, so the next product query reads them from the
        /// database again.
        /// </summary>
        public void Initialize(ConfigSettings config)
        {
            PluginState = PluginStateEnum.Working;
            userLogin = config.UserLoginFromDBStore;
            userPass = config.UserPassFromDBStore;
            customizationCode = config.CustomizationCode;
            nazwaKategorii1Filtr = config.Kat1;
            nazwaKategorii2Filtr = config.Kat2;
            plu = config.PLU;
            // PassDecode derives the SQL connection string from the public number and the
            // configured connection string; isDBopen and the worker logins use this decoded value.
            using (PassDecode passDecode = new PassDecode())
            {
                sqlConnString = passDecode.GetSqlConnString(config.PublicNumber, config.ConnectionString);
            }
            
            contractorGrupFirst = config.ContractorTypeDefault;
            // "All" means no preselected group and is stored as an empty string, which
            // GetWorkSettings treats as no group list.
            if (contractorGrupFirst == "All") contractorGrupFirst = "";

            priceDef = config.SalesPriceDefinition;
            poleWlasneNameDef = "";
            // A missing, non-numeric or out-of-range NrPW becomes 0, so "9" or "x" turns the
            // custom field off; TryParse itself leaves 0 when parsing fails.
            int nrPW = 0;
            int.TryParse(config.NrPW, out nrPW);
            if (nrPW < 0 || nrPW > 8) nrPW = 0;
            nrPolaWlasnegoDef = nrPW; 
            // Resetting these makes the next getXmlProducts call look the price column up again
            // instead of using a column found under an older configuration.
            priceDefNr = "1";
            isGetSalesPriceDefinition = false;

            // Only an 8-character filter is used. Characters 0, 1, 3, 4, 5 and 6 set to '1' add
            // statuses 0, 1, 3, 5, 6 and 7; characters 2 and 7 add nothing. For example "11011100"
            // gives "0,1,3,5,6". Any other length leaves the filter empty, so no status condition
            // is applied.
            List<int> fl = new List<int>();
            if (config.DocumentsFilter.Length == 8)
            {
                if (config.DocumentsFilter[0] == '1')
                    fl.Add(0);

                if (config.DocumentsFilter[1] == '1')
                    fl.Add(1);
                
                if (config.DocumentsFilter[3] == '1')
                    fl.Add(3);

                if (config.DocumentsFilter[4] == '1')
                    fl.Add(5);

                if (config.DocumentsFilter[5] == '1')
                    fl.Add(6);

                if (config.DocumentsFilter[6] == '1')
                    fl.Add(7);

            }

            documentsFilter = string.Join(",", fl);

            // Opens the shared connection right away. SqlConnection.Open throws when the server
            // cannot be reached, which ends Initialize with an exception. The builder made here
            // from the raw configured string is replaced from the decoded string before each
            // write.
            if (isDBopen())
            {
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = config.ConnectionString;
            }

            Logger.DefaultLogger.Log(string.Format("SubiektGT Initialize plugin: userLogin={0}", userLogin));

        }
                
        /// <summary>
        /// Only marks the plugin as not initialized; the static connection and settings stay as
        /// they are.
        /// </summary>
        public void Finalize()
        {
            PluginState = PluginStateEnum.NotInitialized;
        }

        public object GetProducts(string privovio)
        {
            // With no key the product query applies no search condition, returning every
            // non-blocked product that has a primary barcode; privovio selects which price is
            // shown.
            return getXmlProducts(privovio);
        }

        public object GetProductsByFromName(string privovio, string name)
        {
            // Contains match on the product name, with results whose name starts earlier with the
            // text listed first.
            return getXmlProducts(privovio, "FROMNAME", name);
        }

        public object GetProductsByLocation(string privovio, string name)
        {
            // Runs the same name search as GetProductsByFromName.
            return getXmlProducts(privovio, "FROMNAME", name);
        }

        public object GetProductsBySymbol(string privovio, string symbol)
        {
            // Contains match on the product symbol, ranked by where the text occurs in the symbol.
            return getXmlProducts(privovio, "SYMBOL", symbol);
        }

        public object GetProductsByFromEan(string privovio, string ean)
        {
            // Prefix match on the barcode: "590" finds every barcode starting with those
            // characters.
            return getXmlProducts(privovio, "FROMEAN", ean);
        }
        
        public object GetProductsByEan(string privovio, string ean)
        {
            // Exact barcode match; a 4- or 5-character code is compared with PLU numbers when PLU
            // mode is on.
            return getXmlProducts(privovio, "EAN", ean);
        }

        public object GetProductsByWarehouse(string privovio, string id)
        {
            // Lists the products with stock rows in one warehouse; id is compared with the
            // warehouse id column.
            return getXmlProducts(privovio, "WAREHOUSE", id);
        }

        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
            // Exact barcode within one warehouse, with the same PLU rule as GetProductsByEan
            // applied to ean.
            return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {
            // Name contains match limited to one warehouse; id goes to @mag and name to @name.
            return getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name);
        }

        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {
            // Symbol contains match limited to one warehouse.
            return getXmlProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol);
        }
        
        public object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr)
        {
            return getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name);
        }

        public object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr)
        {
            return getXmlProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol);
        }

        public object GetDocuments(string magazynId)
        {
            // Lists one warehouse's documents without a search term, still limited by the status
            // and category filters from Initialize.
            return getXmlDocuments("", "", magazynId);
        }
        
        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {
            // Fetches one document by its exact full number together with its positions.
            return getXmlDocuments("Number", number, magazynId);
        }

        public object GetDocumentsBySuperNumber(string number, string magazynId, string info)
        {
            // Same exact-number lookup as GetDocumentsByNumber.
            return getXmlDocuments("SuperNumber", number, magazynId);
        }
        
        public object GetDocumentsByShow(string number, string magazynId, string info)
        {
            // Keys are compared in upper case, so this behaves like GetDocumentsByShowIC.
            return getXmlDocuments("Show", number, magazynId);
        }

        public object GetDocumentsByShowIC(string number, string magazynId, string info)
        {
            return getXmlDocuments("SHOW", number, magazynId);
        }

        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            // Contains match on the full document number, newest documents first.
            return getXmlDocuments("AnyNumber", number, magazynId);
        }

        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            // Contains match on the document's original number (dok_NrPelnyOryg) instead of the
            // full number.
            return getXmlDocuments("AnyNumberOryg", number, magazynId);
        }

        public object GetDocumentsByDate(string number, string magazynId)
        {
            // number must be an eight-digit year-month-day string; documents issued on or after
            // that day are listed.
            return getXmlDocuments("Date", number, magazynId);
        }

        public object GetDocumentsByContractor(string number, string magazynId)
        {
            // Contains match on the contractor's full name.
            return getXmlDocuments("Contractor", number, magazynId);
        }

        public Dictionary<string, string> CompleteDocument(object ob)
        {
            // ZK and ZD documents get a follow-up document; other types only get a remark and the
            // configured category.
            return completeSubiektGTDocument(ob);
        }

        public Dictionary<string, string> SetDocument(object ob)
        {
            // Returns a one-entry dictionary: "OK" with a text naming the new document, or "ERROR"
            // with the reason.
            return setSubiektGTDocument(ob);
        }

        public Dictionary<string, string> EditDocument(object ob)
        {
            // Always answers with an ERROR entry; no worker is started.
            return editSubiektGTDocument(ob);
        }

        public object GetContractors
        {
            get
            {
                // Lists active, non-one-off contractors of every group, ordered by full name.
                return getXmlContractors();
            }
        }

        public object GetContractorsByName(string name, string typ)
        {
            // Contains match on the contractor's full name, optionally limited to the group named
            // by typ.
            return getXmlContractors("NAME", name, typ);
        }

        public object GetContractorsBySymbol(string symbol, string typ)
        {
            return getXmlContractors("NAME", symbol, typ);
        }

        public object GetContractorsByNip(string nip, string typ)
        {
            // Prefix match on the NIP with dashes and spaces removed from the stored value.
            return getXmlContractors("NIP", nip, typ);
        }

        public object GetWarehouses
        {
            get
            {
                // Lists every warehouse as Id and Name, ordered by id.
                return getXmlWarehouses();
            }
        }

        public byte[] GetProductImage(string ean)
        {
            // Returns the photo bytes, null when no photo matches, or an empty array after a query
            // error.
            return getProductImage(ean);
        }
        
        public Dictionary<string, string> GetInfo(string val1, string val2)
        {
            // Returns an empty dictionary for any input.
            Dictionary<string, string> rv = new Dictionary<string, string>();
            return rv;
        }

        public WorkSettings GetWorkSettings()
        {
            // Builds the contractor group list for the client together with the index of the
            // preselected group.
            lock (this.thisLock)
            {
                List<Tuple<string, string, string>> list = getKindOfContractors();
                // An empty list, which getKindOfContractors also returns after a query error, is
                // reported as an error instead of an empty selection.
                if (list == null || list.Count == 0)
                {
                    return new WorkSettings { isError = true, Error = "Błąd pobrania grup kontrahentów z GT.", FirstIdx = -1, isShowContractorsGroupOffline = false };
                }

                // With no preselected group the client gets an empty list and index -1.
                if (contractorGrupFirst == "")
                    return new WorkSettings { KindOfContractor = new List<Tuple<string, string, string>>(), FirstIdx = -1, isShowContractorsGroupOffline = false };

                // nr ends as the index of the last group whose name equals contractorGrupFirst, or
                // 0 when none matches; for groups [A, B, C] and "B" it is 1.
                int nr = 0;
                int c = 0;
                foreach(Tuple<string, string, string> item in list)
                {
                    if (item.Item2 == contractorGrupFirst)
                        nr = c;
                    c++;
                }

                return new WorkSettings { KindOfContractor = list, FirstIdx = nr, isShowContractorsGroupOffline = false };
            }

        }
        
        public object GetProductBatch(string prodId, string batchSignature)
        {
            // Batches are not handled; this and GetProductBatchAttr always return null.
            return null;
        }

        public object GetProductBatchAttr(string prodId)
        {
            return null;
        }

        public List<string> GetAllowedDocumentTypes
        {
            get
            {
                lock (this.thisLock)
                {
                    // Every DocumentTypes name except the eight removed below is reported as
                    // allowed.
                    List<string> docs = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();
                    docs.RemoveAll(d => d == "NONE");
                    docs.RemoveAll(d => d == "PC");
                    docs.RemoveAll(d => d == "MW");
                    docs.RemoveAll(d => d == "MP");
                    docs.RemoveAll(d => d == "MMW");
                    docs.RemoveAll(d => d == "MMP");
                    docs.RemoveAll(d => d == "PWP");
                    docs.RemoveAll(d => d == "PZksef");
                    Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}", docs.Count));

                    return docs;
                }
            }
        }
        
        private List<Tuple<string, string, string>> getKindOfContractors()
        {
            // Each tuple holds the group name in its first two items and an empty third;
            // GetWorkSettings matches on the second. It uses sqlConn without calling isDBopen, so
            // it relies on an earlier open; any failure, a missing connection included, is logged
            // and leaves the list empty or partly filled.
            List<Tuple<string, string, string>> items = new List<Tuple<string, string, string>>();

            try
            {
                SqlCommand command = new SqlCommand("select grk_Id, grk_Nazwa from sl_GrupaKh order by grk_Nazwa", sqlConn);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new Tuple<string, string, string>(reader["grk_Nazwa"].ToString(), reader["grk_Nazwa"].ToString(), ""));                        
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT: Pobranie grup kontrahentów.");
            }

            return items;
        }

        private bool isDBopen()
        {
            // Reuses the static connection while it is open. Otherwise it replaces it with a new
            // one built from sqlConnString and opens it; SqlConnection.Open throws on failure, so
            // callers then see an exception rather than false.
            if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                return true;

            sqlConn = new SqlConnection(sqlConnString);
            sqlConn.Open();
            return sqlConn.State == ConnectionState.Open;
        }

        List<Tuple<string, string, string>> listaMagazynow; // Id, Nazwa, Głowny

        /// <summary>
        /// Rebuilds listaMagazynow from sl_Magazyn on every call. After a query error the list
        /// keeps whatever rows were read before the failure, possibly none.
        /// </summary>
        private void refreshListaMagazynow()
        {
            listaMagazynow = new List<Tuple<string, string, string>>();
            try
            {
                SqlCommand command = new SqlCommand("select * from sl_Magazyn", sqlConn);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        listaMagazynow.Add(new Tuple<string, string, string>(reader["mag_Id"].ToString(), reader["mag_Nazwa"].ToString(), reader["mag_Glowny"].ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT: refreshListaMagazynow");
            }
        }

        /// <summary>
        /// Finds contractors whose NIP, after removing dashes and spaces, equals number. One match
        /// gives its id, no match gives 0 from FirstOrDefault, several give null. number itself is
        /// compared unchanged, so a stored "123-456-78-90" matches "1234567890" but not
        /// "123-456-78-90". The worker treats both 0 and null as failure.
        /// </summary>
        private int? getContractorId(string number)
        {
            List<int> items = new List<int>();

            try
            {                
                string s = @"select 
                                    k.kh_Id 
                               from kh__Kontrahent k 
                               left join adr__Ewid a ON k.kh_Id = a.adr_IdObiektu
                               where replace(replace(a.adr_NIP, '-', ''), ' ', '') = @number";

                SqlCommand command = new SqlCommand(s, sqlConn);
                command.Parameters.AddWithValue("@number", number);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(Convert.ToInt32(reader["kh_Id"].ToString()));
                    }
                }

                if (items.Count > 1)
                {
                    Logger.DefaultLogger.Log("SubiektGT: Błąd wyboru kontrahenta przy tworzeniu dokumentu. Występuje wiele kontrahentów o tym samym NIP:" + number);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT: getContractorId");
            }
            return items.Count <= 1 ? items.FirstOrDefault() : new Nullable<int>();
        }
       
        /// <summary>
        /// Same pattern for full document numbers: one match gives dok_Id, none gives 0 and
        /// duplicates give null after a log entry.
        /// </summary>
        private int? getDocId(string number)
        {
            List<int> items = new List<int>();

            try
            {
                SqlCommand command = new SqlCommand("select dok__Dokument.dok_Id from dok__Dokument where dok__Dokument.dok_NrPelny = @number", sqlConn);
                command.Parameters.AddWithValue("@number", number);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(Convert.ToInt32(reader["dok_Id"].ToString()));
                    }
                }

                if (items.Count > 1)
                {
                    Logger.DefaultLogger.Log("SubiektGT: Błąd przy edycji dokumentu. Występuje wiele dokumentów." + number);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT: getDocId");
            }

            return items.Count <= 1 ? items.FirstOrDefault() : new Nullable<int>();
        }

        /// <summary>
        /// Returns the id of the first category whose name is exactly name, or -1 for a blank name,
        /// no match or a query error; callers use -1 as "do not change the category".
        /// </summary>
        private int getKatId(string name)
        {
            if (String.IsNullOrEmpty(name))
                return -1;

            if (String.IsNullOrWhiteSpace(name))
                return -1;

            int id = -1;
            string s = "select kat_Id from sl_Kategoria where kat_Nazwa = @name";
            try
            {
                using (SqlCommand command = new SqlCommand(s, sqlConn))
                {
                    command.Parameters.AddWithValue("@name", name);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            id = (int)reader["kat_Id"];
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT: getKatId error:" + ex.Message);
            }
            return id;
        }

        private Dictionary<string, string> setSubiektGTDocument(object ob)
        {
            // The lock is held through the whole worker run. privovioDok, connectionBuilder,
            // ThreadProcResult and ThreadProcResultStr are instance fields shared with the worker
            // thread, so a second call must not overwrite them while a document is being built.
            lock (this.thisLock)
            {
                ThreadProcResult = false;

                Dictionary<string, string> result = new Dictionary<string, string>();

                // Checks run in this order: object present, database reachable, object is a
                // PrivovioDocument, content type NEW, at least one product, non-zero warehouse id.
                // The first failure returns a single ERROR entry and no thread is started.
                if (ob == null)
                {
                    Logger.DefaultLogger.Log("SubiektGT: null dokument.");
                    result.Add("ERROR", "subiektGT-null dokument");
                    return result;
                }

                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("SubiektGT: Brak dostępu do bazy danych.");
                    result.Add("ERROR", "subiektGT-brak dostępu do bazy");
                    return result;
                }


                try
                {
                    // An object of another type raises InvalidCastException here, which is
                    // reported as a wrong document schema.
                    privovioDok = (PrivovioDocument)ob;               
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex,"SubiektGT");
                    result.Add("ERROR", "PrivovioSerwis-zły schemat dokumentu");
                    return result;
                }

                if (privovioDok.ContentDocType != ContentDocumentType.NEW)
                {
                    Logger.DefaultLogger.Log("SubiektGT: zły typ dokumentu:" + privovioDok.ContentDocType.ToString() + "; Oczekiwano typu NEW.");
                    result.Add("ERROR", "subiektGT- zły typ dokumentu:" + privovioDok.ContentDocType.ToString());
                    return result;
                }

                Logger.DefaultLogger.Log(String.Format("SubiektGT: Tworzenie dokumentu ({0}):{1}", privovioDok.DocType, privovioDok.Number));

                if (privovioDok.PrivovioProducts == null || privovioDok.PrivovioProducts.Count == 0)
                {
                    Logger.DefaultLogger.Log("SubiektGT: Dokument nie zawiera pozycji.");
                    result.Add("ERROR", "subiektGT-dokument nie zawiera pozycji");
                    return result;
                }

                if (privovioDok.WarehouseId == 0)
                {
                    Logger.DefaultLogger.Log("SubiektGT: Brak id magazynu.");
                    result.Add("ERROR", "subiektGT-Brak id magazynu");
                    return result;
                }
                
                // The worker logs in with the server, database, user and password parsed from the
                // decoded connection string.
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = sqlConnString;                

                ThreadProcResult = false;
                ThreadProcResultStr = "";

                Thread t;
                // INW documents go through InwentaryzacjaManager in ThreadNewINWDocument; every
                // other type goes through the generic document path.
                if (privovioDok.DocType == DocumentTypes.INW)
                    t = new Thread(ThreadNewINWDocument);
                else
                    t = new Thread(ThreadNewSubiektDocument);

                // The COM objects are created and used on the worker, so its apartment is set to
                // STA; SetApartmentState has to come before Start.
                t.SetApartmentState(ApartmentState.STA);

                // Reset before Start so a signal left over from an earlier run cannot end this
                // wait at once.
                syncEvent.Reset();
                t.Start();

                // 3600000 ms is one hour. On timeout the worker is aborted and its result fields
                // are not read.
                if (!syncEvent.WaitOne(3600000))
                {
                    t.Abort();
                    Logger.DefaultLogger.Log(String.Format("Wątek utworzenia dokumentu w SubiektGT został przerwany ze względu na timeout.", new object[0]));
                    result.Add("ERROR", "timeOut");
                    return result;
                }

                // The worker's text becomes the value of either the OK or the ERROR entry.
                if (ThreadProcResult)
                    result.Add("OK", ThreadProcResultStr);
                else
                    result.Add("ERROR", ThreadProcResultStr);

                return result;
            }
        }

        /// <summary>
        /// Runs on the worker thread: logs into a hidden COM session, adds a document of
        /// privovioDok's type, adds its positions (creating product cards for unknown barcodes),
        /// saves it and ends the session. Each failure logs, stores a message in
        /// ThreadProcResultStr, tries to end the session and sets syncEvent; only the complete
        /// success path sets ThreadProcResult to true.
        /// </summary>
        private void ThreadNewSubiektDocument()
        {
            if (connectionBuilder == null)
            {
                Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                syncEvent.Set();
                return;
            }

            InsERT.Subiekt gt = null;
            InsERT.SuDokument sd = null;
            InsERT.GT gt_app = new InsERT.GT();

            if (gt_app != null)
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Utworzono obiekt COM.");
            else
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera Error - Nie utworzono obiektu COM.");


            // Login uses mixed authentication: the SQL user from the connection string plus the
            // operator login and password from configuration.
            gt_app.Produkt = InsERT.ProduktEnum.gtaProduktSubiekt;
            gt_app.Autentykacja = InsERT.AutentykacjaEnum.gtaAutentykacjaMieszana;
            gt_app.Baza = connectionBuilder.InitialCatalog;
            gt_app.Serwer = connectionBuilder.DataSource;
            gt_app.Uzytkownik = connectionBuilder.UserID;
            gt_app.UzytkownikHaslo = connectionBuilder.Password;
            gt_app.Operator = userLogin;
            gt_app.OperatorHaslo = userPass;
            
            Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Logowanie:" + userLogin);

            try
            {
                // A failed start ends the worker before any document work, with no session to
                // close; on success the session window is hidden at once.
                gt = (InsERT.Subiekt)gt_app.Uruchom(0, 4);
                gt.Okno.Widoczne = false;
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT Sfera:Uruchom error");
                ThreadProcResultStr = "SubiektGT Sfera:Uruchom error";
                syncEvent.Set();
                return;
            }
            
            try
            {
                // The session's warehouse is set from the document before the new document is
                // added.
                gt.MagazynId = privovioDok.WarehouseId;
                int? contractorId = null;
                int parsedContractorId = 0;
                bool isInt = false;

                // A numeric ContractorId is used as is and marks isInt. A non-numeric one stops
                // MM, whose ContractorId carries the target warehouse id; stays null for PW, PC,
                // RW and PA; and for every other type is resolved from ContractorNIP through
                // getContractorId.
                if (!Int32.TryParse(privovioDok.ContractorId, out parsedContractorId))
                {
                    if (privovioDok.DocType == DocumentTypes.MM)
                    {
                        Logger.DefaultLogger.Log("SubiektGT: Brak magazynu docelowego o Id: " + privovioDok.ContractorId + " dla dokumentu typu MM");
                        ThreadProcResultStr = "Błąd odczytu magazynu docelowego z SubiektGT dla dokumentu typu MM.";
                        try { gt.Zakoncz(); } catch { }
                        syncEvent.Set();
                        return;
                    }

                    if (privovioDok.DocType != DocumentTypes.PW && privovioDok.DocType != DocumentTypes.PC && privovioDok.DocType != DocumentTypes.RW && privovioDok.DocType != DocumentTypes.PA)
                    {
                        Logger.DefaultLogger.Log("SubiektGT: Id kontrahenta nie jest wartością numeryczną: " + privovioDok.ContractorId);
                        Logger.DefaultLogger.Log("SubiektGT: dlatego uruchomiono procedurę szukania kontrahenta przez NIP");                        
                        contractorId = getContractorId(privovioDok.ContractorNIP);

                        // 0 means no contractor has that NIP and null means several do; both stop
                        // the run.
                        if ((contractorId == null) || (contractorId == 0))
                        {
                            Logger.DefaultLogger.Log("SubiektGT: Brak kontrahenta lub inna niejednoznaczność NIP: " + privovioDok.ContractorNIP);
                            ThreadProcResultStr = "Błąd odczytu kontrahenta z SubiektGT";
                            try { gt.Zakoncz(); } catch { }
                            syncEvent.Set();
                            return;
                        }
                    }
                }
                else
                {
                    isInt = true;
                    contractorId = parsedContractorId;
                }

                // PZ, WZ, RW, ZK and ZD set OdbiorcaId; FZ and FS set KontrahentId; MM sets the
                // sending and receiving warehouses. Every case except MM stores privovioDok.Number
                // as the original number. A type without a case, PC among them, ends in the
                // default branch.
                switch (privovioDok.DocType)
                {
                    case DocumentTypes.MM:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentMM);
                        sd.MagazynNadawczyId = privovioDok.WarehouseId;
                        sd.MagazynOdbiorczyId = contractorId;
                        break;

                    case DocumentTypes.PZ:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentPZ);
                        sd.OdbiorcaId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;

                    case DocumentTypes.WZ:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentWZ);
                        sd.OdbiorcaId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;

                    case DocumentTypes.RW:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentRW);
                        sd.OdbiorcaId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;
                        
                    case DocumentTypes.FZ:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentFZ);
                        sd.KontrahentId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;

                    case DocumentTypes.FS:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentFS);
                        sd.KontrahentId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;

                    case DocumentTypes.PA:
                        InsERT.SuDokument dok = null;
                        // A PA without a numeric contractor is added with the plain PA kind and no
                        // contractor; with one, the PAi kind is used and the contractor is set.
                        if (!isInt)
                            dok = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentPA);
                        else
                            dok = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentPAi);

                        sd = dok;
                        if(isInt)
                            sd.KontrahentId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;

                    case DocumentTypes.PW:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentPW);
                        sd.NumerOryginalny = privovioDok.Number;
                        break;

                    case DocumentTypes.ZK:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentZK);
                        sd.OdbiorcaId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;

                    case DocumentTypes.ZD:
                        sd = (InsERT.SuDokument)gt.Dokumenty.Dodaj(InsERT.SubiektDokumentEnum.gtaSubiektDokumentZD);
                        sd.OdbiorcaId = contractorId;
                        sd.NumerOryginalny = privovioDok.Number;
                        break;


                    default:
                        Logger.DefaultLogger.Log("SubiektGT Sfera: Anulowanie operacji. Nieobsługiwany typ dokumentu.");
                        ThreadProcResultStr = "Nieobsługiwany typ dokumentu";
                        try { gt.Zakoncz(); } catch { }
                        syncEvent.Set();
                        return;
                }
                
                // The remark always carries the "op.mobilna" marker: empty notes give
                // "op.mobilna", "ABC" gives "op.mobilna: ABC", and notes already containing the
                // marker are kept as they are.
                if (!String.IsNullOrEmpty(privovioDok.Uwagi))
                {
                    if(privovioDok.Uwagi.Contains("op.mobilna"))
                        sd.Uwagi = privovioDok.Uwagi;                    
                    else
                        sd.Uwagi = String.Format("op.mobilna: {0}", privovioDok.Uwagi);
                }
                else
                    sd.Uwagi = "op.mobilna";

            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT Sfera:Dokumenty.Dodaj error." + ex.Message);
                ThreadProcResultStr = ex.Message;
                try { gt.Zakoncz(); } catch { }
                syncEvent.Set();
                return;
            }

            // barc holds the barcode being processed so the error log names the position that
            // failed.
            string barc = "";

            foreach (Product p in privovioDok.PrivovioProducts)
            {
                try
                {
                    barc = p.Barcode;
                    // An unknown barcode gets a product card built from the scanned data, with
                    // null text fields replaced by empty strings, saved before the position is
                    // added; the 100 ms sleep follows each new card.
                    if (!gt.TowaryManager.Istnieje(p.Barcode))
                    {
                        InsERT.Towar t = gt.TowaryManager.DodajTowar();
                        t.Symbol = p.Symbol != null? p.Symbol : "";
                        t.Nazwa = p.Name!= null? p.Name : "";
                        t.KodyKreskowe.Podstawowy = p.Barcode;
                        t.CenaKartotekowa = p.Price;
                        t.Opis = p.Description != null ? p.Description : "";
                        t.Zapisz();

                        Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera: Dodano nowy produkt {0}", p.Barcode));
                        Thread.Sleep(100);
                    }
                    // Positions are added by barcode with the scanned quantity; the first failing
                    // position ends the run before the document is saved.
                    sd.Pozycje.Dodaj(p.Barcode).IloscJm = p.Quantity;
                    Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera: Dopisano pozycję {0}", p.Barcode));
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera:Błąd dodania pozycji:{0}.{1}", barc, ex.Message));
                    ThreadProcResultStr = ex.Message;
                    try { gt.Zakoncz(); } catch { }
                    syncEvent.Set();
                    return;
                }
            }
            
            try
            {
                // The document is saved once, after all positions, and its full number is read
                // only after that save succeeds.
                sd.Zapisz();
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT Sfera: Nie zapisano dokumentu." + ex.Message);
                ThreadProcResultStr = ex.Message;
                try { gt.Zakoncz(); } catch { }
                syncEvent.Set();
                return;
            }
            
            string numer = sd.NumerPelny;
            Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Zapisano dokument nr:{0}", numer));

            // A failure to end the session is only logged; the document is already saved, so the
            // run still reports success.
            try
            {
                gt.Zakoncz();
            }
            catch(Exception ex)
            {
                Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Zakończ error:{0}", ex.Message));
            }

            ThreadProcResultStr = String.Format("Utworzono w GT dokument:{0}", numer);
            ThreadProcResult = true;

            syncEvent.Set();
        }

        private Dictionary<string, string> editSubiektGTDocument(object ob)
        {
            lock (this.thisLock)
            {
                // Resets ThreadProcResult and always returns the ERROR entry; no worker is started
                // here.
                ThreadProcResult = false;

                Dictionary<string, string> result = new Dictionary<string, string>();

                Logger.DefaultLogger.Log("SubiektGT: wywołanie edycji dokumetu. Operacja niedozwolona.");
                result.Add("ERROR", "subiektGT-Operacja edycji dokumentu jest niedozwolona.");
                return result;
            }
        }

        /// <summary>
        /// Loads the document named by privovioDok.Number and, for each position whose product name
        /// equals a scanned product's name, replaces its quantity with the scanned one, using the
        /// first product with that name. It saves only when at least one position changed, then
        /// closes the document and reports its number.
        /// </summary>
        private void ThreadEditSubiektDocument()
        {
            if (connectionBuilder == null)
            {
                Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";                
                syncEvent.Set();
                return;
            }

            InsERT.Subiekt gt = null;
            InsERT.SuDokument sd = null;
            int ilu = 0;

            InsERT.GT gt_app = new InsERT.GT();

            if (gt_app != null)
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Utworzono obiekt COM.");
            else
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera Error - Nie utworzono obiektu COM.");

            gt_app.Produkt = InsERT.ProduktEnum.gtaProduktSubiekt;
            gt_app.Autentykacja = InsERT.AutentykacjaEnum.gtaAutentykacjaMieszana;
            gt_app.Baza = connectionBuilder.InitialCatalog;
            gt_app.Serwer = connectionBuilder.DataSource;
            gt_app.Uzytkownik = connectionBuilder.UserID;
            gt_app.UzytkownikHaslo = connectionBuilder.Password;
            gt_app.Operator = userLogin;
            gt_app.OperatorHaslo = userPass;
    
            Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Logowanie:" + userLogin);

            try
            {
                gt = (InsERT.Subiekt)gt_app.Uruchom(0, 4);
                gt.Okno.Widoczne = false;
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT Sfera:Uruchom error");
                ThreadProcResultStr = "SubiektGT Sfera:Uruchom error";
                syncEvent.Set();
                return;
            }

            try
            {
                sd = (InsERT.SuDokument)gt.Dokumenty.Wczytaj(privovioDok.Number);

                foreach (InsERT.SuPozycja sp in sd.Pozycje)
                {
                    // For positions "Milk" 10 and "Bread" 5 and a scan of Milk 8, only Milk
                    // changes, ilu ends at 1 and the document is saved.
                    Product product = privovioDok.PrivovioProducts.Find(t => t.Name == sp.TowarNazwa);
                    if (product != null)
                    {
                        var oldQuantity = sp.IloscJm;
                        sp.IloscJm = product.Quantity;
                        Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: modyfikacja {0} ilosć {1} na {2}", sp.TowarNazwa, oldQuantity, product.Quantity));
                        ilu++;
                    }
                }

                if (ilu > 0)
                    sd.Zapisz();

                sd.Zamknij();
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT Sfera:Błąd edycji dokumentu." + ex.Message);
                ThreadProcResultStr = ex.Message;
                syncEvent.Set();
                return;
            }

            if (ilu == 0)
                Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Nie znaleziono w dokumencie {0} pozycji do edycji.", privovioDok.Number));
            else
                Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Nastąpiła korekta dokumentu nr:{0}", privovioDok.Number));

            ThreadProcResultStr = privovioDok.Number;
            ThreadProcResult = true;

            syncEvent.Set();
        }

        private Dictionary<string, string> completeSubiektGTDocument(object ob)
        {
            lock (this.thisLock)
            {
                // Uses the same validation and worker hand-off as setSubiektGTDocument, except
                // that the content type is not checked and only a negative warehouse id is
                // refused, so 0 passes.
                ThreadProcResult = false;

                Dictionary<string, string> result = new Dictionary<string, string>();

                if (ob == null)
                {
                    Logger.DefaultLogger.Log("SubiektGT: null dokument.");
                    result.Add("ERROR", "subiektGT-null dokument");
                    return result;
                }

                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("SubiektGT: Brak dostępu do bazy danych.");
                    result.Add("ERROR", "subiektGT-brak dostępu do bazy");
                    return result;
                }


                try
                {
                    privovioDok = (PrivovioDocument)ob;
                    // ZK and ZD are logged as Kompletacja, every other type as Potwierdzenie,
                    // matching the worker chosen below.
                    string typ = privovioDok.DocType == DocumentTypes.ZK || privovioDok.DocType == DocumentTypes.ZD ? "Kompletacja" : "Potwierdzenie";
                    Logger.DefaultLogger.Log(String.Format("SubiektGT: {0} dokumentu ({1}):{2}", typ, privovioDok.DocType, privovioDok.Number));
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex,"SubiektGT");
                    result.Add("ERROR", "PrivovioSerwis-niewłaściwy obiekt PrivovioDocument.");
                    return result;
                }

                

                if (privovioDok.PrivovioProducts == null || privovioDok.PrivovioProducts.Count == 0)
                {
                    Logger.DefaultLogger.Log("SubiektGT: Dokument nie zawiera pozycji.");
                    result.Add("ERROR", "subiektGT-dokument nie zawiera pozycji");
                    return result;
                }

                if (privovioDok.WarehouseId < 0)
                {
                    Logger.DefaultLogger.Log("SubiektGT: Brak id magazynu.");
                    result.Add("ERROR", "subiektGT-Brak id magazynu");
                    return result;
                }
                
                // The worker logs in with credentials parsed from the decoded connection string,
                // as in setSubiektGTDocument.
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = sqlConnString;

                ThreadProcResult = false;
                ThreadProcResultStr = "";
                // The category id is looked up on this thread, before the worker starts, using the
                // shared connection; -1 leaves the category unchanged.
                ThreadKatId = getKatId(nazwaKategorii2Filtr);

                Thread t;
                // ZK and ZD are completed by creating a follow-up document; every other type only
                // gets a remark and category.
                if (privovioDok.DocType == DocumentTypes.ZK || privovioDok.DocType == DocumentTypes.ZD)
                {
                    t = new Thread(ThreadKompSubiektDocument);
                }                
                else
                    t = new Thread(ThreadConfirmationSubiektDocument);

                // As in setSubiektGTDocument: STA apartment, event reset before Start, one-hour
                // wait and abort on timeout.
                t.SetApartmentState(ApartmentState.STA);

                syncEvent.Reset();
                t.Start();

                if (!syncEvent.WaitOne(3600000))
                {
                    t.Abort();
                    Logger.DefaultLogger.Log(String.Format("Wątek utworzenia dokumentu w SubiektGT został przerwany ze względu na timeout.", new object[0]));
                    result.Add("ERROR", "timeOut");
                    return result;
                }

                if (ThreadProcResult)
                    result.Add("OK", ThreadProcResultStr);
                else
                    result.Add("ERROR", ThreadProcResultStr);

                return result;
            }
        }

        /// <summary>
        /// Completes a ZK or ZD: loads it, creates a follow-up document based on it, sets the
        /// follow-up quantities from the scan in COMPLETE_MULTI mode, saves it, records history,
        /// then marks the source with a remark and category. In COMPLETE_MULTI mode it also creates
        /// a difference document of the source's own type, based on the reloaded source. docRes
        /// collects the document numbers that are reported back.
        /// </summary>
        private void ThreadKompSubiektDocument()
        {
            string docRes = "";

            if (connectionBuilder == null)
            {
                Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                syncEvent.Set();
                return;
            }

            InsERT.Subiekt gt = null;
            InsERT.SuDokument doc = null;
            InsERT.SuDokument doc2 = null;

            InsERT.GT gt_app = new InsERT.GT();

            if (gt_app != null)
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Utworzono obiekt COM.");
            else
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera Error - Nie utworzono obiektu COM.");

            gt_app.Produkt = InsERT.ProduktEnum.gtaProduktSubiekt;
            gt_app.Autentykacja = InsERT.AutentykacjaEnum.gtaAutentykacjaMieszana;
            gt_app.Baza = connectionBuilder.InitialCatalog;
            gt_app.Serwer = connectionBuilder.DataSource;
            gt_app.Uzytkownik = connectionBuilder.UserID;
            gt_app.UzytkownikHaslo = connectionBuilder.Password;
            gt_app.Operator = userLogin;
            gt_app.OperatorHaslo = userPass;

            Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Logowanie:" + userLogin);

            try
            {
                gt = (InsERT.Subiekt)gt_app.Uruchom(0, 4);                
                gt.Okno.Widoczne = false;                
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT Sfera:Uruchom error.");
                ThreadProcResultStr = "SubiektGT Sfera:Uruchom error";
                syncEvent.Set();
                return;
            }

            try
            {
                // The source is loaded by its full number. The fields read next only feed the log;
                // each read is guarded so a failing read leaves the default value.
                doc = gt.SuDokumentyManager.Wczytaj(privovioDok.Number);                

                string numWczyt = "";
                int kontrWczyt = 0;
                int odbiorcaWczyt = 0;
                try { numWczyt = doc.NumerPelny; }
                catch { }
                try { kontrWczyt = doc.KontrahentId; }
                catch { }
                try { odbiorcaWczyt = doc.OdbiorcaId; }
                catch { }
                try { int cat = doc.KategoriaId; }
                catch{}

                Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera:Wczytano dok:{0} kontrahent:{1} odbiorca:{2}", numWczyt, kontrWczyt, odbiorcaWczyt));                
                
                // A ZK gives an FS when customizationCode is "GT-ZK-FS", otherwise a WZ; the other
                // type reaching here, ZD, gives a PZ.
                doc2 = privovioDok.DocType == DocumentTypes.ZK
                    ? (customizationCode == "GT-ZK-FS" ? gt.SuDokumentyManager.DodajFS() : gt.SuDokumentyManager.DodajWZ())
                    : gt.SuDokumentyManager.DodajPZ();
                // The follow-up is tied to the source through its Identyfikator. Its remark gets
                // the current time and notes, e.g. "kompletacja 09:30 ABC", and the source number
                // is kept as its original number.
                doc2.NaPodstawie(doc.Identyfikator);
                string tn = DateTime.Now.ToString("HH:mm");
                string n = String.IsNullOrEmpty(privovioDok.Uwagi) ? "" : privovioDok.Uwagi;
                doc2.Uwagi = string.Format("kompletacja {0} {1}", tn, n);
                doc2.NumerOryginalny = privovioDok.Number;

                // With the FS customization the new FS takes the ZK's OdbiorcaId as its
                // KontrahentId.
                if (customizationCode == "GT-ZK-FS" && privovioDok.DocType == DocumentTypes.ZK)
                    doc2.KontrahentId = doc.OdbiorcaId;

                //przygotowanie do edycji
                if (privovioDok.ContentDocType == ContentDocumentType.COMPLETE_MULTI)
                {                    
                    // Positions that NaPodstawie placed on doc2 are matched to scanned products by
                    // symbol: a match gets the scanned quantity, a miss gets 0. With positions A
                    // and B and only A scanned as 7, A becomes 7 and B 0. Without COMPLETE_MULTI
                    // the positions are saved as NaPodstawie set them.
                    foreach (InsERT.SuPozycja sp in doc2.Pozycje)
                    {                        
                        Product product = privovioDok.PrivovioProducts.Find(i => i.Symbol == (string)sp.TowarSymbol);
                        if (product == null)
                            sp.IloscJm = 0;
                        else                            
                            sp.IloscJm = product.Quantity; 
                    }
                }

                // Saved before its number and contractor are read, because those are logged and
                // recorded in the history.
                doc2.Zapisz();

                string numZapis = "";
                int kontrZapis = 0;
                int odbiorcaZapis = 0;
                try { numZapis = doc2.NumerPelny; }
                catch { }
                try { kontrZapis = doc2.KontrahentId; }
                catch { }
                try { odbiorcaZapis = doc2.OdbiorcaId; }
                catch { }
                Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera:Utworzono dok:{0} kontrahent:{1} odbiorca:{2}", numZapis, kontrZapis, odbiorcaZapis));
                // The history record is written only when the service database is reachable, and
                // any failure there is swallowed so it cannot turn an already saved document into
                // an error.
                try
                {
                    if (PrivovioSerwisDBContext.IsConnectionAvail)
                    {
                        using (POCOScenario pocoScenario = new POCOScenario())
                        {
                            string s = privovioDok.ContentDocType == ContentDocumentType.COMPLETE_MULTI ? "wielostopniowa" : "jednostopniowa";
                            pocoScenario.AddDocumentsCompletionHistory(privovioDok.Number, numZapis, s, "", "");
                        }
                    }
                }
                catch { }

                // The follow-up is closed before the source is changed and saved.
                doc2.Zamknij();

                // The source gets the same time and notes in brackets, the configured category
                // when ThreadKatId is 0 or more, and is then saved and closed.
                docRes += numZapis;
                InsERT.SuDokument tdoc = doc;
                tdoc.Uwagi += string.Format(" (kompletacja {0} {1})", tn, n);                     
                if (ThreadKatId >= 0)
                    doc.KategoriaId = ThreadKatId;
                doc.Zapisz();
                doc.Zamknij();

                // After a partial completion the source is reloaded and a new document of its own
                // type (ZD or ZK) is created based on it and saved. Its number is returned between
                // "Powstał dokument różnicowy" and the "koniecRóżnicowy" marker and recorded as
                // "różnicowy" in the history.
                if (privovioDok.ContentDocType == ContentDocumentType.COMPLETE_MULTI)
                {
                    doc = gt.SuDokumentyManager.Wczytaj(privovioDok.Number);

                    doc2 = privovioDok.DocType == DocumentTypes.ZD ? gt.SuDokumentyManager.DodajZD() : gt.SuDokumentyManager.DodajZK();
                    doc2.NaPodstawie(doc.Identyfikator);
                    doc2.Zapisz();

                    try
                    {
                        docRes += string.Format("; Powstał dokument różnicowy {0}koniecRóżnicowy", (string)doc2.NumerPelny); 
                    }
                    catch{}
                    string numZapisRoznic = "";
                    try { numZapisRoznic = doc2.NumerPelny; }
                    catch { }
                    try
                    {
                        if (PrivovioSerwisDBContext.IsConnectionAvail)
                        {
                            using (POCOScenario pocoScenario = new POCOScenario())
                            {
                                pocoScenario.AddDocumentsCompletionHistory(privovioDok.Number, numZapisRoznic , "różnicowy", "", "");
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        doc2.Zamknij();
                        doc.Zamknij();  
                    }
                    catch { }
                }

                try
                {
                    // Ending the session is only logged on failure; the documents are already
                    // saved.
                    gt.Zakoncz();
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Zakończ error:{0}", ex.Message));
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT Sfera:Błąd realizacji dokumentu." + ex.Message);
                // On failure each open document and the session are closed, each step guarded. An
                // exception whose message contains both "Dane zosta" and "zmienione w tle" does
                // not stop the run: control falls through to the success report with whatever
                // docRes holds at that point.
                try { if (doc2 != null) doc2.Zamknij(); } catch { }
                try { if (doc != null) doc.Zamknij(); } catch { }
                try { gt.Zakoncz(); } catch { }
                if (!ex.Message.Contains("Dane zosta") || !ex.Message.Contains("zmienione w tle"))
                {
                    ThreadProcResultStr = ex.Message;
                    syncEvent.Set();
                    return;
                }
            }            
            
            // The reported text starts with "fromGT" and names the source number, the created
            // numbers and whether the category was changed.
            string ktype = ThreadKatId >= 0 ? "ze zmianą kategorii" : "bez zmiany kategorii";
            string val = String.Format("Nastąpiła realizacja dokumentu {0} do {1} ({2})", privovioDok.Number, docRes, ktype);
            Logger.DefaultLogger.Log(val);
            ThreadProcResultStr = String.Format("fromGT{0}", val);
            ThreadProcResult = true;

            syncEvent.Set();
        } //ThreadKompSubiektDocument

        /// <summary>
        /// Handles completion of types other than ZK and ZD without creating a document: loads the
        /// document, sets the category when ThreadKatId is 0 or more, appends a remark, saves,
        /// closes, ends the session and records "Skompletowano" in the history. Failures before the
        /// save report the exception message prefixed with "SubiektGT Sfera: ".
        /// </summary>
        private void ThreadConfirmationSubiektDocument()
        {
            if (connectionBuilder == null)
            {
                Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                syncEvent.Set();
                return;
            }

            InsERT.Subiekt gt = null;
            InsERT.SuDokument sd = null;

            InsERT.GT gt_app = new InsERT.GT();

            if (gt_app != null)
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Utworzono obiekt COM.");
            else
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera Error - Nie utworzono obiektu COM.");

            gt_app.Produkt = InsERT.ProduktEnum.gtaProduktSubiekt;
            gt_app.Autentykacja = InsERT.AutentykacjaEnum.gtaAutentykacjaMieszana;
            gt_app.Baza = connectionBuilder.InitialCatalog;
            gt_app.Serwer = connectionBuilder.DataSource;
            gt_app.Uzytkownik = connectionBuilder.UserID;
            gt_app.UzytkownikHaslo = connectionBuilder.Password;
            gt_app.Operator = userLogin;
            gt_app.OperatorHaslo = userPass;

            
            Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Logowanie:" + userLogin);

            try
            {
                gt = (InsERT.Subiekt)gt_app.Uruchom(0, 4);
                gt.Okno.Widoczne = false;
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT Sfera:Uruchom error.");
                ThreadProcResultStr = "SubiektGT Sfera:Uruchom error";
                syncEvent.Set();
                return;
            }

            try
            {
                sd = (InsERT.SuDokument)gt.Dokumenty.Wczytaj(privovioDok.Number);

                if (ThreadKatId >= 0)
                    sd.KategoriaId = ThreadKatId;

                // Empty notes append " (Zrealizowano na kolektorze.)"; notes "ABC" append "
                // (Zrealizował:ABC)".
                sd.Uwagi += String.IsNullOrEmpty(privovioDok.Uwagi) ? " (Zrealizowano na kolektorze.)" : String.Format(" (Zrealizował:{0})", privovioDok.Uwagi);

                sd.Zapisz();
                sd.Zamknij();
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT Sfera:Błąd realizacji dokumentu." + ex.Message);
                ThreadProcResultStr = "SubiektGT Sfera: " + ex.Message;
                try { gt.Zakoncz(); } catch { }
                syncEvent.Set();
                return;
            }

            try
            {
                gt.Zakoncz();
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Zakończ error:{0}", ex.Message));
            }

            string ktype = ThreadKatId >= 0 ? "ze zmianą kategorii" : "bez zmiany kategorii" ; 
            Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Nastąpiła realizacja dokumentu {0}", privovioDok.Number));

            // The history record is written after the session has ended and is skipped quietly
            // when the service database is unreachable or fails.
            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    using (POCOScenario pocoScenario = new POCOScenario())
                    {
                        pocoScenario.AddDocumentsCompletionHistory(privovioDok.Number, "Skompletowano", ktype, "", "");
                    }
                }
            }
            catch { }

            ThreadProcResultStr = String.Format("Wprowadzenie skompletowania w uwagach dokumentu {0} {1}", privovioDok.Number, ktype);
            ThreadProcResult = true;

            syncEvent.Set();
        }


        /// <summary>
        /// Creates a document through InwentaryzacjaManager in the session's warehouse, passing
        /// today's date as yyyy-MM-dd, and adds each scanned product with its quantity as
        /// StanFaktyczny. Unknown barcodes get product cards from the scan data first. The exit
        /// paths follow the same rule as the other workers: log, store a message, try to end the
        /// session, set syncEvent.
        /// </summary>
        private void ThreadNewINWDocument()
        {
            if (connectionBuilder == null)
            {
                Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                syncEvent.Set();
                return;
            }

            InsERT.Subiekt gt = null;
            InsERT.IWcDokument sd = null;

            InsERT.GT gt_app = new InsERT.GT();

            if (gt_app != null)
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Utworzono obiekt COM.");
            else
                Logger.DefaultLogger.Log("SubiektGTPlugin Sfera Error - Nie utworzono obiektu COM.");

            gt_app.Produkt = InsERT.ProduktEnum.gtaProduktSubiekt;
            gt_app.Autentykacja = InsERT.AutentykacjaEnum.gtaAutentykacjaMieszana;
            gt_app.Baza = connectionBuilder.InitialCatalog;
            gt_app.Serwer = connectionBuilder.DataSource;
            gt_app.Uzytkownik = connectionBuilder.UserID;
            gt_app.UzytkownikHaslo = connectionBuilder.Password;
            gt_app.Operator = userLogin;
            gt_app.OperatorHaslo = userPass;

            Logger.DefaultLogger.Log("SubiektGTPlugin Sfera - Logowanie:" + userLogin);

            try
            {
                gt = (InsERT.Subiekt)gt_app.Uruchom(0, 4);
                gt.Okno.Widoczne = false;
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "SubiektGT Sfera:Uruchom error");
                ThreadProcResultStr = "SubiektGT Sfera:Uruchom error";
                syncEvent.Set();
                return;
            }

            try
            {
                // The warehouse must be set on the session before Dodaj, since the new document is
                // added in that session.
                gt.MagazynId = privovioDok.WarehouseId;
                sd = gt.InwentaryzacjaManager.Dodaj(DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT Sfera: Dodaj IWc error." + ex.Message);
                ThreadProcResultStr = ex.Message;
                try { gt.Zakoncz(); } catch { }
                syncEvent.Set();
                return;
            }

            string barc = "";
            string index = "";
            string name = "";
            // nr only numbers the positions in the log, starting at 1.
            int nr = 1;
            foreach (Product p in privovioDok.PrivovioProducts)
            {
                try
                {
                    barc = p.Barcode;

                    if (!gt.TowaryManager.Istnieje(p.Barcode))
                    {
                        InsERT.Towar t = gt.TowaryManager.DodajTowar();
                        // Here Symbol, Name and Description are passed as they came, without the
                        // empty-string defaults of the generic path; index and name keep them for
                        // the error log.
                        t.Symbol = p.Symbol;
                        index = p.Symbol;
                        t.Nazwa = p.Name;
                        name = p.Name;
                        t.KodyKreskowe.Podstawowy = p.Barcode;
                        t.CenaKartotekowa = p.Price;
                        t.Opis = p.Description;
                        t.Zapisz();

                        Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera: Dodano nowy produkt {0}", p.Barcode));
                        Thread.Sleep(100);
                    }
                    // The scanned quantity is stored as StanFaktyczny on the position added for
                    // the barcode.
                    sd.Pozycje.Dodaj(p.Barcode).StanFaktyczny = p.Quantity;
                    Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera: {0} Dopisano pozycję {1}", nr++, p.Barcode));
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektGT Sfera:Błąd dodania pozycji:{0}.{1}.{2}.{3}", barc, name, index, ex.Message));
                    ThreadProcResultStr = ex.Message;
                    try { gt.Zakoncz(); } catch { }
                    syncEvent.Set();
                    return;
                }
            }

            try
            {
                sd.Zapisz();
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("SubiektGT Sfera: Nie zapisano dokumentu." + ex.Message);
                ThreadProcResultStr = ex.Message;
                try { gt.Zakoncz(); } catch { }
                syncEvent.Set();
                return;
            }

            // The number is read after the save and before the session ends.
            string numer = sd.NumerPelny;

            try
            {
                gt.Zakoncz();
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Zakończ error:{0}", ex.Message));
            }

            Logger.DefaultLogger.Log(String.Format("SubiektGT Sfera: Zapisano dokument IWc nr:{0}", numer));

            string docn = numer;
            // An empty or blank number is reported as " IWc", so the result text always ends with
            // something.
            if (String.IsNullOrEmpty(docn) || String.IsNullOrWhiteSpace(docn))
                docn = " IWc";
            ThreadProcResultStr = String.Format("Utworzono w GT dokument:{0}", docn);
            ThreadProcResult = true;

            syncEvent.Set();
        }

        /// <summary>
        /// Searches products whose primary barcode equals ean and products listing ean among their
        /// extra barcodes, and takes one photo of any of them. It uses the shared connection
        /// without calling isDBopen. A null ean is sent as an empty string; no matching photo gives
        /// null from ExecuteScalar, and a query error is logged and leaves the empty array.
        /// </summary>
        private byte[] getProductImage(string ean)
        {
            lock (this.thisLock)
            {
                byte[] rv = new byte[0];
                try
                {
                    string s = @"
select top 1 zd_Zdjecie from
(
  select t.tw_Id as Id from tw__Towar t where t.tw_PodstKodKresk = @ean
  union
  select k.kk_IdTowar as Id from tw_KodKreskowy k where kk_Kod= @ean
) s
join tw_ZdjecieTw z on z.zd_IdTowar = s.Id";

                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = sqlConn;
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@ean", ean ?? "");
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandText = s;

                        rv = (byte[])cmd.ExecuteScalar();
                    }
                }
                catch(Exception ex)
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektGT: błąd pobrania hex zdjęcia {0}", ex.Message));
                }

                return rv;
            }
        }

        /// <summary>
        /// FOR XML PATH returns all warehouse rows as one XML value under the root
        /// PrivovioWarehoses, read through ExecuteXmlReader. An empty table leaves the document
        /// empty and the logged count 0.
        /// </summary>
        private XmlDocument getXmlWarehouses(string name = "")
        {
            lock (thisLock)
            {
                XmlDocument xmlResp = new XmlDocument();
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("SubiektGTPlugin error: Błąd otwarcia bazy");
                    xmlResp.LoadXml(@"<error>Błąd otwarcia bazy</error>");
                    return xmlResp;
                }

                #region prepareGetWarehousesSql
                string cmdString = @"SELECT 
                                    mag_Id as Id,
                                    mag_Nazwa as Name
                                from sl_Magazyn ";

                string where = "";

                string orderby = @"ORDER BY mag_Id FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')";
                #endregion

                string cmdFull = cmdString + where + orderby;

                using (SqlCommand cmd = new SqlCommand(cmdFull, sqlConn))
                {
                    using (System.Xml.XmlReader reader = cmd.ExecuteXmlReader())
                    {
                        if (reader.Read())
                        {
                            xmlResp.Load(reader);
                        }
                    }
                }

                // The count is the number of elements under the root, or 0 when nothing was
                // loaded.
                int c = xmlResp.ChildNodes.Count > 0 ? xmlResp.ChildNodes[0].ChildNodes.Count : xmlResp.ChildNodes.Count;
                Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin(getWarehouses) ilość zwróconych pozycji:{0}", c));

                return xmlResp;
            }
        }

        /// <summary>
        /// Builds one query from two selects, one row per primary barcode and one per extra
        /// barcode, unions them, filters and groups the rows according to key, and returns the FOR
        /// XML result with root PrivovioProduct. The price column depends on the document type
        /// taken from privovio and on the sales price definition, which is looked up once and
        /// cached.
        /// </summary>
        private XmlDocument getXmlProducts(string privovio, string key = "", string val1 = "", string val2 = "")
        {
            lock (this.thisLock)
            {
                // PLU mode applies only when the PLU setting is on, the key is a barcode search and
                // the searched code has 4 or 5 characters. For WAREHOUSE keys the code is the
                // second value. In PLU mode the Barcode column comes from tw_PLU and IsImage is
                // always 'False'.
                string pluVal = key.ToUpper().StartsWith("WAREHOUSE") ? val2 : val1;
                bool isPlu = key.ToUpper().Contains("EAN") && (pluVal.Length == 4 || pluVal.Length == 5) && plu;

                DocumentTypes dokRodzaj = DocumentTypes.NONE;
                try
                {
                    // "PRIVOVIO" in any letter case means no document type. Otherwise the text
                    // before the first dot is parsed as a DocumentTypes name, case-sensitively. A
                    // failed parse silently leaves NONE.
                    if (privovio.ToUpper() != "PRIVOVIO")
                    {
                        // For example "FS.x" becomes "FS" and parses; "abc" fails and the type
                        // stays NONE.
                        privovio = privovio.Split('.')[0];
                        dokRodzaj = (DocumentTypes)Enum.Parse(typeof(DocumentTypes), privovio);
                    }
                }
                catch { }

                XmlDocument xmlResp = new XmlDocument();
                
                // The key is checked against the supported search names before the database is
                // touched; a rejected key returns an <error> document.
                if (!(new List<string> { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" }.Any(k => k.Contains(key.ToUpper()))))
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin error: Błędny argument /{0}", key));
                    xmlResp.LoadXml(@"<error>Błędny argument url</error>");
                    return xmlResp;
                }

                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("SubiektGTPlugin error: Błąd otwarcia bazy");
                    xmlResp.LoadXml(@"<error>Błąd otwarcia bazy</error>");
                    return xmlResp;
                }

                #region prepareGetWarehousesSql

                // On the first call after Initialize the configured price name is compared with
                // the ten price names in tw_Parametr; the lowest-numbered match wins and no match
                // keeps "1". If priceDef equals only twp_NazwaCeny3, priceNr becomes "3" and
                // prices come from tc_CenaBrutto3. The custom field's name is read from the same
                // row.
                string priceNr = isGetSalesPriceDefinition ? priceDefNr : "1";
                if (!isGetSalesPriceDefinition)
                {
                    // The custom field name column is added only when a field number is set, e.g.
                    // nrPolaWlasnegoDef 3 adds ", twp_Nazwa3 as pw".
                    string pwColumn = nrPolaWlasnegoDef == 0 ? "" : string.Format(", twp_Nazwa{0} as pw", nrPolaWlasnegoDef);
                    using (SqlCommand cmdd = new SqlCommand(string.Format(@"
select top 1
  case twp_NazwaCeny1 when @priceDef then 1 else 0 end as c1,
  case twp_NazwaCeny2 when @priceDef then 1 else 0 end as c2,
  case twp_NazwaCeny3 when @priceDef then 1 else 0 end as c3,
  case twp_NazwaCeny4 when @priceDef then 1 else 0 end as c4, 
  case twp_NazwaCeny5 when @priceDef then 1 else 0 end as c5, 
  case twp_NazwaCeny6 when @priceDef then 1 else 0 end as c6, 
  case twp_NazwaCeny7 when @priceDef then 1 else 0 end as c7, 
  case twp_NazwaCeny8 when @priceDef then 1 else 0 end as c8, 
  case twp_NazwaCeny9 when @priceDef then 1 else 0 end as c9, 
  case twp_NazwaCeny10 when @priceDef then 1 else 0 end  as c10
  {0}
from tw_Parametr", pwColumn), sqlConn))
                    {
                        // A null price name is sent as an empty string, because AddWithValue with
                        // null would leave the parameter without a value.
                        cmdd.Parameters.AddWithValue("@priceDef", priceDef ?? "");

                        using (SqlDataReader readerr = cmdd.ExecuteReader())
                        {
                            if (readerr.Read())
                            {
                                if (nrPolaWlasnegoDef != 0)                            
                                    poleWlasneNameDef = readerr["pw"].ToString();                            

                                for (int i = 1; i <= 10; i++)
                                {
                                    bool checkk = false;
                                    switch (i)
                                    {
                                        case 1:
                                            checkk = readerr["c1"].ToString() == "1";
                                            if (checkk) priceNr = "1";
                                            break;
                                        case 2:
                                            checkk = readerr["c2"].ToString() == "1";
                                            if (checkk) priceNr = "2";
                                            break;
                                        case 3:
                                            checkk = readerr["c3"].ToString() == "1";
                                            if (checkk) priceNr = "3";
                                            break;
                                        case 4:
                                            checkk = readerr["c4"].ToString() == "1";
                                            if (checkk) priceNr = "4";
                                            break;
                                        case 5:
                                            checkk = readerr["c5"].ToString() == "1";
                                            if (checkk) priceNr = "5";
                                            break;
                                        case 6:
                                            checkk = readerr["c6"].ToString() == "1";
                                            if (checkk) priceNr = "6";
                                            break;
                                        case 7:
                                            checkk = readerr["c7"].ToString() == "1";
                                            if (checkk) priceNr = "7";
                                            break;
                                        case 8:
                                            checkk = readerr["c8"].ToString() == "1";
                                            if (checkk) priceNr = "8";
                                            break;
                                        case 9:
                                            checkk = readerr["c9"].ToString() == "1";
                                            if (checkk) priceNr = "9";
                                            break;
                                        case 10:
                                            checkk = readerr["c10"].ToString() == "1";
                                            if (checkk) priceNr = "10";
                                            break;
                                    }
                                    if (checkk == true) break;
                                }
                            }
                        }
                    }
                    // Cached even when tw_Parametr has no row, so the lookup is not repeated until
                    // Initialize clears the flag.
                    isGetSalesPriceDefinition = true;
                    priceDefNr = priceNr;
                }

                #endregion

                #region prepareGenerateGroupingFieldsDefinition
                    // The default, used for NONE and any type not listed below, is gross price
                    // number priceNr with an empty WhatPrices label. PZ, FZ, PW, INW, ZD and MM
                    // show tc_CenaNetto0 labelled 'CenyZak.netto'; RW, WZ, FS, ZK, PC and PA show
                    // gross price priceNr labelled 'CenySprz.brutto'. With priceNr "2" the field
                    // reads CAST(CenaEwid.tc_CenaBrutto2 AS DECIMAL(8, 2)) as Price.
                    string priceField = string.Format("CAST(CenaEwid.tc_CenaBrutto{0} AS DECIMAL(8, 2)) as Price, ", priceNr);
                    priceField += "'' as WhatPrices, ";
                    switch (dokRodzaj)
                    {
                        case DocumentTypes.PZ: 
                        case DocumentTypes.FZ:
                        case DocumentTypes.PW: 
                        case DocumentTypes.INW:
                        case DocumentTypes.ZD:
                        case DocumentTypes.MM:
                            priceField = "CAST(CenaEwid.tc_CenaNetto0 AS DECIMAL(8, 2)) as Price, ";
                            priceField += "'CenyZak.netto' as WhatPrices, ";
                            break;

                        case DocumentTypes.RW:
                        case DocumentTypes.WZ:
                        case DocumentTypes.FS:
                        case DocumentTypes.ZK:
                        case DocumentTypes.PC:
                        case DocumentTypes.PA:
                            priceField = string.Format("CAST(CenaEwid.tc_CenaBrutto{0} AS DECIMAL(8, 2)) as Price, ", priceNr);
                            priceField += string.Format("'CenySprz.brutto' as WhatPrices, ");
                            break;
                    }

                    // Without a warehouse key each product also gets an Info element holding, for
                    // each warehouse, Note elements 'name|stock unit', 'Zarezerwowane:|reserved
                    // unit' and 'StanMin:...|StanMax:...'; str(x, 10, 2) formats the numbers with
                    // two decimals in a ten-character field.
                    string grouping = "";
                    string pom = "";
                    if (!key.ToUpper().Contains("WAREHOUSE"))
                        grouping += string.Format(@"(
select 
 (select mg.mag_Nazwa + '|' + str(isnull(mgSt.st_Stan, 0), 10, 2) + ' ' + isnull(twt.tw_JednMiary, '')
  from sl_Magazyn mg
  left join tw_Stan AS mgSt ON mg.mag_Id = mgSt.st_MagId 
  left join tw__Towar AS twt on twt.tw_Id = mgSt.st_TowId   
  where mgSt.st_MagId = magazyny.mag_Id and mgSt.st_TowId = s.tID
  FOR XML path('Note'), ELEMENTS, TYPE),

  (select 'Zarezerwowane:|' + str(isnull(mgSt.st_StanRez, 0), 10, 2) + ' ' + isnull(twt.tw_JednMiary, '')
  from tw_Stan mgSt  
  left join tw__Towar AS twt on twt.tw_Id = mgSt.st_TowId   
  where mgSt.st_MagId = magazyny.mag_Id and mgSt.st_TowId = s.tID
  FOR XML path('Note'), ELEMENTS, TYPE),

  (select 'StanMin:' + str(isnull(mgSt.st_StanMin, 0), 10, 2) + ' ' + isnull(twt.tw_JednMiary, '') + '|StanMax:' + str(isnull(mgSt.st_StanMax, 0), 10, 2) + ' ' + isnull(twt.tw_JednMiary, '')
  from tw_Stan mgSt  
  left join tw__Towar AS twt on twt.tw_Id = mgSt.st_TowId   
  where mgSt.st_MagId = magazyny.mag_Id and mgSt.st_TowId = s.tID
  FOR XML path('Note'), ELEMENTS, TYPE)
 from sl_Magazyn magazyny 
 FOR XML path('Info'), ELEMENTS, TYPE), ");

                    // The stored field name becomes a SQL literal with single quotes doubled: name
                    // O'K and field 3 give 'O''K: ' + tw_Pole3.
                    if (String.IsNullOrEmpty(poleWlasneNameDef))                    
                        pom = "'' as Additives, ";
                    else
                        pom = String.Format("'{0}: ' + tw_Pole{1} as Additives, ", poleWlasneNameDef.Replace("'", "''"), nrPolaWlasnegoDef);

                    // Primary-barcode rows: Barcode is tw_PodstKodKresk, or tw_PLU in PLU mode,
                    // where IsImage is fixed at 'False'. WarehouseState is stock minus reserved
                    // for each warehouse row, Description is the product group name, and only
                    // non-blocked products with a primary barcode appear.
                    string getSubiektGTPricesPart1 = String.Format(@"select 
                                      Tw.tw_Id as tID,
                                      {0} as Barcode,
                                      'False' as IsAdditionalBarcode,
                                      Tw.tw_Symbol as Symbol, 
	                                  Tw.tw_Nazwa as Name, 
                                      0 as QuantityTimes,
                                      {1},
	                                  Stany.st_Stan - Stany.st_StanRez as WarehouseState,					  
									  Tw.tw_JednMiary as Jm,                                       
									  vat.vat_Stawka as Vat, 
                                      sl_Magazyn.mag_Id as Mag, " + priceField + pom + @"CAST(CenaEwid.tc_CenaNetto0 AS DECIMAL(8, 2)) as PriceZak,
									  CAST(CenaEwid.tc_CenaBrutto" + priceNr + @" AS DECIMAL(8, 2)) as PriceSp, 
                                      ISNULL(CAST(CenaEwid.tc_CenaBrutto1 * jmm.jm_Przelicznik AS DECIMAL(10,2)), 0) AS PriceLitr,
	                                  sl_GrupaTw.grt_Nazwa as Description, 
	                                  Tw.tw_Zablokowany AS Zablokowany
                                   from tw_Cena AS CenaEwid 
                                   right outer join tw__Towar AS Tw 
                                   left outer join tw_ZdjecieTw jpg on Tw.tw_Id = jpg.zd_IdTowar
                                   left outer join sl_GrupaTw ON Tw.tw_IdGrupa = sl_GrupaTw.grt_Id ON CenaEwid.tc_IdTowar = Tw.tw_Id 
									left outer join sl_StawkaVAT vat on vat.vat_Id = Tw.tw_IdVatSp 
                                   left outer join sl_Magazyn				   
                                   left outer join tw_Stan AS Stany ON sl_Magazyn.mag_Id = Stany.st_MagId ON Tw.tw_Id = Stany.st_TowId
                                   left join tw_JednMiary jmm on jmm.jm_IdTowar = Tw.tw_Id AND jmm.jm_DlaNaklejek = 1
                                   where (Tw.tw_PodstKodKresk <> '') AND (Tw.tw_Zablokowany <> 1) 
                                ", isPlu ? "Tw.tw_PLU" : "Tw.tw_PodstKodKresk", isPlu ? "'False' as IsImage" : "case when isnull(jpg.zd_Id, 0) = 0 then 'False' else 'True' end as IsImage");

                    // Extra-barcode rows: one per tw_KodKreskowy entry, marked IsAdditionalBarcode
                    // 'True', with the product's primary barcode in Description instead of the
                    // group name. The product must still have a primary barcode and not be
                    // blocked.
                    string getSubiektGTPricesPart2 = @"select 
                                      Tw.tw_Id as tID,
                                      tw_KodKreskowy.kk_Kod as Barcode, 
                                      'True' as IsAdditionalBarcode,
                                      Tw.tw_Symbol as Symbol, 
	                                  Tw.tw_Nazwa as Name, 
                                      0 as QuantityTimes,
	                                  case when isnull(jpg.zd_Id, 0) = 0 then 'False' else 'True' end as IsImage,
	                                  Stany.st_Stan - Stany.st_StanRez as WarehouseState,
									  Tw.tw_JednMiary as Jm,
									  vat.vat_Stawka as Vat, 
                                      sl_Magazyn_1.mag_Id as Mag, " + priceField + pom + @"CAST(CenaEwid.tc_CenaNetto0 AS DECIMAL(8, 2)) as PriceZak,
									  CAST(CenaEwid.tc_CenaBrutto" + priceNr + @" AS DECIMAL(8, 2)) as PriceSp,
                                      ISNULL(CAST(CenaEwid.tc_CenaBrutto1 * jmm.jm_Przelicznik AS DECIMAL(10,2)), 0) AS PriceLitr,
	                                  Tw.tw_PodstKodKresk as Description, 
	                                  Tw.tw_Zablokowany as Zablokowany 
                                   from tw_KodKreskowy 
                                   inner join tw__Towar AS Tw 
                                   left outer join tw_ZdjecieTw jpg on Tw.tw_Id = jpg.zd_IdTowar
                                   left outer join sl_GrupaTw AS sl_GrupaTw_1 ON Tw.tw_IdGrupa = sl_GrupaTw_1.grt_Id ON tw_KodKreskowy.kk_IdTowar = Tw.tw_Id 
                                   left outer join tw_Cena AS CenaEwid ON Tw.tw_Id = CenaEwid.tc_IdTowar 
									left outer join sl_StawkaVAT vat on vat.vat_Id = Tw.tw_IdVatSp 
                                   left outer join sl_Magazyn AS sl_Magazyn_1 
                                   left outer join  tw_Stan AS Stany ON sl_Magazyn_1.mag_Id = Stany.st_MagId ON Tw.tw_Id = Stany.st_TowId 
                                   left join tw_JednMiary jmm on jmm.jm_IdTowar = Tw.tw_Id AND jmm.jm_DlaNaklejek = 1
                                   where (Tw.tw_PodstKodKresk <> '') AND (Tw.tw_Zablokowany <> 1) ";

                // Conditions apply to the union's columns (s.*). FROMNAME and SYMBOL use contains
                // matches, WAREHOUSE an exact warehouse id, FROMEAN a prefix match and the other
                // EAN keys an exact barcode; combined keys such as WAREHOUSE+EAN add both
                // conditions.
                string where = "where 1=1 ";

                if (key.ToUpper().Contains("FROMNAME"))
                    where += "and s.Name like @name ";

                if (key.ToUpper().Contains("SYMBOL"))
                    where += "and s.Symbol like @symbol ";

                if (key.ToUpper().Contains("WAREHOUSE"))
                    where += "and s.Mag = @mag ";

                if (key.ToUpper().Contains("EAN"))
                    if (key.ToUpper() == "FROMEAN")
                        where += "and s.Barcode like @ean ";
                    else
                        where += "and s.Barcode = @ean ";

                // For a non-empty name or symbol search idx is the position of the text in the
                // name or symbol, so earlier matches sort first: searching "AB" puts "ABX" (1)
                // before "XAB" (2). Other searches use 0 and sort by name.
                string idx = @"select 0 as idx, ";
                if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
                    idx = @"select CHARINDEX(@strname, s.Name) as idx, ";
                else if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
                    idx = @"select CHARINDEX(@strname, s.Symbol) as idx, ";

                string orderby = @"order by s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
                    orderby = @"order by idx, s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                else if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
                    orderby = @"order by idx, s.Symbol FOR XML path('PrivovioProducts'), root('PrivovioProduct')";

                // Rows are grouped by product, barcode and every output column except Mag, so
                // without a warehouse filter WarehouseState becomes the sum over all warehouses; 4
                // in one and 6 in another give 10.
                string grouping2 = "s.Barcode, s.Symbol, s.Name, isnull(sum(s.WarehouseState), 0) as WarehouseState, " +
                                   "s.Price, ISNULL(s.Description, '') as Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, " +
                                    "s.PriceZak, s.PriceSp, s.PriceLitr, s.WhatPrices, s.IsImage, s.Additives ";

                #endregion

                #region prepareGenerateProductDataForXML
                // The final statement is idx, optional Info and the grouped columns over the
                // union, then the filter, the grouping and the ordering with FOR XML.
                string getSubiektGTFullProductListForXML_CMD = idx + grouping + grouping2 + "from (" + getSubiektGTPricesPart1 + " union " + getSubiektGTPricesPart2 + ") as s " + where +
                                           "group by s.tID, s.Barcode, s.Symbol, s.Name, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, " +
                                           "s.PriceZak, s.PriceSp, s.PriceLitr, s.WhatPrices, s.IsImage, s.Additives " + orderby;

                #endregion


                using (SqlCommand cmd = new SqlCommand(getSubiektGTFullProductListForXML_CMD, sqlConn))
                {
                    // Allows 60 seconds for the query.
                    cmd.CommandTimeout = 60;

                    // @strname feeds the idx ranking and is added only when the select uses it,
                    // that is for non-empty name or symbol searches.
                    if (key.ToUpper() == "FROMNAME" || key.ToUpper() == "SYMBOL")
                    {
                        if (val1 != "")
                            cmd.Parameters.AddWithValue("@strname", val1);
                    }

                    if (key.ToUpper() == "WAREHOUSE+FROMNAME" || key.ToUpper() == "WAREHOUSE+SYMBOL")
                    {
                        if (val2 != "")
                            cmd.Parameters.AddWithValue("@strname", val2);
                    }

                    // Contains searches wrap the text in %, FROMEAN appends % for a prefix match,
                    // and exact searches pass the value unchanged. For WAREHOUSE keys val1 is the
                    // warehouse id and val2 the search text.
                    switch(key.ToUpper())
                    {
                        case "FROMNAME": 
                            cmd.Parameters.AddWithValue("@name", String.Format("%{0}%", val1));
                            break;
                        case "SYMBOL":
                            cmd.Parameters.AddWithValue("@symbol", String.Format("%{0}%", val1));
                            break;
                        case "WAREHOUSE":
                            cmd.Parameters.AddWithValue("@mag", val1);
                            break;
                        case "EAN":
                            cmd.Parameters.AddWithValue("@ean", val1);
                            break;
                        case "FROMEAN":
                            cmd.Parameters.AddWithValue("@ean", val1 + "%");
                            break;
                        case "WAREHOUSE+EAN":
                            cmd.Parameters.AddWithValue("@mag", val1);
                            cmd.Parameters.AddWithValue("@ean", val2);
                            break;
                        case "WAREHOUSE+FROMNAME":
                            cmd.Parameters.AddWithValue("@mag", val1);
                            cmd.Parameters.AddWithValue("@name", String.Format("%{0}%", val2));
                            break;
                        case "WAREHOUSE+SYMBOL":
                            cmd.Parameters.AddWithValue("@mag", val1);
                            cmd.Parameters.AddWithValue("@symbol", String.Format("%{0}%", val2));
                            break;
                    }

                    // FOR XML output read through ExecuteReader can arrive split over several
                    // rows, so the first column of each row is appended before parsing; no rows
                    // leave the document empty.
                    try
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader != null)
                            {
                                StringBuilder xml = new StringBuilder();
                                while (reader.Read())
                                {
                                    xml.Append(reader[0]);
                                }
                                string xmlResult = xml.ToString();

                                if (!String.IsNullOrEmpty(xmlResult))
                                    xmlResp.LoadXml(xmlResult);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A query or parse error is logged with the full command text and replaced
                        // by an <error> document, so callers get XML in every case.
                        Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                        Logger.DefaultLogger.Log(cmd.CommandText);
                        xmlResp.LoadXml("<error>Niedozwolony znak ASCII w produkcie - patrz logi</error>");
                    }
                }

                int c = xmlResp.ChildNodes.Count > 0 ? xmlResp.ChildNodes[0].ChildNodes.Count : xmlResp.ChildNodes.Count;
                Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin(getProducts) ilość zwróconych pozycji:{0}", c));

                return xmlResp;
            }
        }

        /// <summary>
        /// Lists contractors with their main address (type 1) or none, skipping one-off and blocked
        /// ones, optionally limited to one group name. NAME searches the full name with a contains
        /// match ranked by position; NIP searches the normalized NIP by prefix; other keys list
        /// everyone. Query errors are not caught here and reach the caller.
        /// </summary>
        private XmlDocument getXmlContractors(string key = "", string arg = "", string contrType = "")
        {
            lock (this.thisLock)
            {
                XmlDocument xmlResp = new XmlDocument();
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("SubiektGTPlugin error: Błąd otwarcia bazy");
                    xmlResp.LoadXml(@"<error>Błąd otwarcia bazy</error>");
                    return xmlResp;
                }

                #region prepareGetSubiektGTContractorsSql
                string contrTypeCondition = contrType == ""? "" : "grk_Nazwa = @contrType";
                string cmdString = @"select ";
                
                // For a non-empty name search Idx is the position of the text in the full name, so
                // "AB" ranks "ABC Sp." ahead of "XABC".
                if (key.ToUpper() == "NAME" && arg != "")
                    cmdString = "select CHARINDEX(@strname, A.adr_NazwaPelna) as Idx, ";
                
                cmdString += "K.kh_Id as ContractorIdInWarehouse, K.kh_Zablokowany, K.kh_Osoba, K.kh_Rodzaj, K.kh_Symbol as Symbol, A.adr_Id, A.adr_NazwaPelna as Name, replace(replace(A.adr_NIP, '-', ''), ' ', '') as NIP, (A.adr_Miejscowosc + ', ul.' + A.adr_Adres) as Address, A.adr_Nazwa as FName FROM kh__Kontrahent K LEFT JOIN adr__Ewid A ON K.kh_Id = A.adr_IdObiektu left join sl_GrupaKh gr on gr.grk_Id = K.kh_IdGrupa ";

                // The address condition keeps contractors without any address row as well as those
                // joined to their type-1 address.
                string where = contrType == "" ? "where K.kh_Jednorazowy = 0 and K.kh_Zablokowany = 0 and ((A.adr_Id is NULL) OR (A.adr_TypAdresu = 1)) " : 
                    string.Format("where K.kh_Jednorazowy = 0 and K.kh_Zablokowany = 0 and ((A.adr_Id is NULL) OR (A.adr_TypAdresu = 1)) and {0} ", contrTypeCondition); 

                string orderby = "";
                switch(key)
                {
                    case "NAME":
                        where += @"and A.adr_NazwaPelna like @name ";
                        orderby = arg == "" ? "order by A.adr_NazwaPelna FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" : 
                                              "order by Idx, A.adr_NazwaPelna FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                        break;

                    case "NIP":
                        where += @"and replace(replace(A.adr_NIP, '-', ''), ' ', '') like @nip ";
                        orderby = @"order by A.adr_NIP FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                        break;

                    default:
                        orderby = @"order by A.adr_NazwaPelna FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                        break;
                }
                #endregion

                using (SqlCommand cmd = new SqlCommand(cmdString + where + orderby, sqlConn))
                {
                    // The group condition and its parameter are added together, only when a group
                    // name is given.
                    if (contrType != "")
                        cmd.Parameters.AddWithValue("@contrType", contrType ?? "");

                    if (key.ToUpper() == "NAME" && arg != "")
                        cmd.Parameters.AddWithValue("@strname", arg);

                    switch (key)
                    {
                        case "NAME":
                            cmd.Parameters.AddWithValue("@name", String.Format("%{0}%", arg));
                            break;
                        case "NIP":
                            cmd.Parameters.AddWithValue("@nip", arg + "%");
                            break;
                    }

                    // Chunked FOR XML rows are joined before parsing, as in getXmlProducts.
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader != null)
                        {
                            StringBuilder xml = new StringBuilder();
                            while (reader.Read())
                            {
                                xml.Append(reader[0]);                                
                            }
                            string xmlResult = xml.ToString();

                            if (!String.IsNullOrEmpty(xmlResult))
                                xmlResp.LoadXml(xmlResult);
                        }
                    }
                }

                int c = xmlResp.ChildNodes.Count > 0 ? xmlResp.ChildNodes[0].ChildNodes.Count : xmlResp.ChildNodes.Count;
                Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin(getContractors) ilość zwróconych pozycji:{0}", c));

                return xmlResp;
            }
        }
        
        /// <summary>
        /// Has two query shapes. NUMBER, SHOW and SUPERNUMBER fetch one document by exact full
        /// number with its positions nested. The empty key, ANYNUMBER, ANYNUMBERORYG, CONTRACTOR
        /// and DATE list documents without positions, newest first, limited by the status and
        /// category filters. Both shapes are limited to one warehouse and to the contractor-address
        /// rule.
        /// </summary>
        private XmlDocument getXmlDocuments(string key = "", string val = "", string magazynId = "-1")
        {
            lock (this.thisLock)
            {
                XmlDocument xmlResp = new XmlDocument();
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("SubiektGTPlugin error: Błąd otwarcia bazy");
                    xmlResp.LoadXml(@"<error>Błąd otwarcia bazy</error>");
                    return xmlResp;
                }

                // The key is checked in upper case against the supported search names; a rejected
                // key returns an <error> document.
                if (!new List<string> { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR", "DATE", "ANYNUMBERORYG" }.Any(s => s.Contains(key.ToUpper())))
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin error: Błędny argument /{0}", key));
                    xmlResp.LoadXml(@"<error>Błędny argument url</error>");
                    return xmlResp;
                }

                int magazynNumerId = 0;

                // The warehouse id must parse as a non-negative integer, so the default "-1" is
                // refused.
                if (!Int32.TryParse(magazynId, out magazynNumerId) || magazynNumerId < 0)
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin error: Błędny argument: IdMagazyn= {0}", magazynId));
                    xmlResp.LoadXml(@"<error>Błędny argument url</error>");
                    return xmlResp;
                }

                string cmdString = "";
                string where = "";
                string orderby = "";
                string statusFilter = "";
                
                #region prepareGetSubiektGTCompleteDocListSql
                if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
                {
                    // The custom field name is loaded here only while the price definition has not
                    // been read and the name is still unknown, for a field number from 1 to 8.
                    // Errors are ignored and leave Additives empty.
                    if (!isGetSalesPriceDefinition && poleWlasneNameDef == "" && nrPolaWlasnegoDef > 0 && nrPolaWlasnegoDef < 9)
                    {
                        try
                        {
                            using (SqlCommand cmdPw = new SqlCommand(string.Format("select top 1 twp_Nazwa{0} as pw from tw_Parametr", nrPolaWlasnegoDef), sqlConn))
                            {
                                using (SqlDataReader readerPw = cmdPw.ExecuteReader())
                                {
                                    if (readerPw.Read())
                                        poleWlasneNameDef = readerPw["pw"].ToString();
                                }
                            }
                        }
                        catch { }
                    }

                    // The CASE turns dok_Typ codes into DocumentTypes names, unlisted codes giving
                    // 'NONE'. AllowIncomplete is 'True' for ZD and ZK; IsDocUpdateInWarehouse is
                    // 'True' for PZ, WZ, PW and ZK without a dok_DoDokId link. FZ, FS, ZD, ZK and
                    // PA take positions through ob_DokHanId with gross price, unit and Additives;
                    // the rest through ob_DokMagId with ob_CenaMag. Positions of products without
                    // a primary barcode are left out, and ProductsCount counts the same positions.
                    cmdString = @"SELECT
                                dok__Dokument.dok_MagId as WarehouseId, 
                                dok__Dokument.dok_Id, 
                                dok__Dokument.dok_NrPelny as number, 
                                case dok_Typ 
                                    when 1 then 'FZ'
                                    when 2 then 'FS'
                                    when 9 then 'MM'
                                    when 10 then 'PZ'
                                    when 11 then 'WZ'
                                    when 12 then 'PW'
                                    when 13 then 'RW'
                                    when 15 then 'ZD'
                                    when 16 then 'ZK'
                                    when 21 then 'PA'
                                    when 52 then 'INW'
                                    --when 122 then 'WZv'
                                    else 'NONE'
                                end as DocType,
                                case
                                    when dok_Typ in (15, 16) then 'True'
                                    else 'False'
                                end as AllowIncomplete,
                                case
                                    when dok_DoDokId is null and dok_Typ in (10, 11, 12, 16) then 'True'
                                    else 'False'
                                end as IsDocUpdateInWarehouse, 
                                dok__Dokument.dok_DataWyst as [Date], 
                                case 
                                    when dok_Typ in (1, 2, 15, 16, 21) then (SELECT COUNT(*) from dok_Pozycja 
                                                                                         inner JOIN tw__Towar ON dok_Pozycja.ob_TowId = tw__Towar.tw_Id 
                                                                                         where dok_Pozycja.ob_DokHanId = dok__Dokument.dok_Id
                                                                                         and tw__Towar.tw_PodstKodKresk <> '')
                                    else (SELECT COUNT(*) from dok_Pozycja 
                                                          inner JOIN tw__Towar ON dok_Pozycja.ob_TowId = tw__Towar.tw_Id 
                                                          where dok_Pozycja.ob_DokMagId = dok__Dokument.dok_Id
                                                          and tw__Towar.tw_PodstKodKresk <> '')
                                end as ProductsCount,  
                                adr__Ewid.adr_NazwaPelna as ContractorName, 
                                adr__Ewid.adr_NIP as ContractorNIP, 
                                adr__Ewid.adr_Miejscowosc as ContractorCity, 
                                case
                                    when dok_Typ in (1, 2, 15, 16, 21) then
                                    ( 
                                        select 
                                            dok_Pozycja.ob_DokMagLp as Id, 
                                            dok_Pozycja.ob_Ilosc as Quantity, 
                                            dok_Pozycja.ob_CenaBrutto as Price, 
                                            tw__Towar.tw_Symbol as Symbol, 
                                            tw__Towar.tw_Nazwa as Name, 
                                            tw__Towar.tw_JednMiary as Jm, " +
                                            (
                                             String.IsNullOrEmpty(poleWlasneNameDef) ? "'' as Additives, " : String.Format("'{0}: ' + tw__Towar.tw_Pole{1} as Additives, ", poleWlasneNameDef.Replace("'", "''"), nrPolaWlasnegoDef)
                                            ) + @"
                                            tw__Towar.tw_PodstKodKresk as Barcode 
                                        from dok_Pozycja 
                                        inner JOIN tw__Towar ON dok_Pozycja.ob_TowId = tw__Towar.tw_Id                                     
                                        where dok_Pozycja.ob_DokHanId = dok__Dokument.dok_Id
                                        and tw__Towar.tw_PodstKodKresk <> ''
                                        FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
                                    ) 
                                    else
                                    ( 
                                        select 
                                            dok_Pozycja.ob_DokMagLp as Id, 
                                            dok_Pozycja.ob_Ilosc as Quantity, 
                                            dok_Pozycja.ob_CenaMag as Price, 
                                            tw__Towar.tw_Symbol as Symbol, 
                                            tw__Towar.tw_Nazwa as Name, 
                                            tw__Towar.tw_PodstKodKresk as Barcode 
                                        from dok_Pozycja 
                                        inner JOIN tw__Towar ON dok_Pozycja.ob_TowId = tw__Towar.tw_Id 
                                        where dok_Pozycja.ob_DokMagId = dok__Dokument.dok_Id 
                                        and tw__Towar.tw_PodstKodKresk <> ''
                                        FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
                                    )
                                end
                           FROM dok__Dokument 
                           left JOIN kh__Kontrahent ON dok__Dokument.dok_PlatnikId = kh__Kontrahent.kh_Id 
							   left JOIN adr__Ewid on adr__Ewid.adr_IdObiektu = kh__Kontrahent.kh_Id
                           WHERE ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) 
                                 and dok__Dokument.dok_NrPelny = @number and dok__Dokument.dok_MagId = @magazyn ";

                    // The WHERE above requires a type-1 contractor address for FZ, FS, PZ, WZ, ZD
                    // and ZK and no address type for MM, PW and PA, so other codes are never
                    // found. Without a root element the single document becomes the XML root.
                    orderby = "ORDER BY dok__Dokument.dok_Id FOR XML path('PrivovioDocument')";
                }
                #endregion

                if (key.ToUpper() == "" || key.ToUpper() == "ANYNUMBER" || key.ToUpper() == "CONTRACTOR" || key.ToUpper() == "DATE" || key.ToUpper() == "ANYNUMBERORYG")
                { 
                    // Same type mapping and counts as the single-document query but without
                    // positions; sl_Kategoria is joined only for the category-name filter.
                    cmdString = @"SELECT
                              dok__Dokument.dok_MagId as WarehouseId,
                              dok__Dokument.dok_Id,                               
                              dok__Dokument.dok_NrPelny as Number, 
                              case dok_Typ 
                                when 1 then 'FZ'
                                when 2 then 'FS'
                                when 9 then 'MM'
                                when 10 then 'PZ'
                                when 11 then 'WZ'
                                when 12 then 'PW'
                                when 13 then 'RW'
                                when 15 then 'ZD'
                                when 16 then 'ZK'
                                when 21 then 'PA'
                                when 52 then 'INW'
                                --when 122 then 'WZv'
                                else 'NONE'
                              end as DocType,
                              case
                                when dok_DoDokId is null and dok_Typ in (10, 11, 12, 16) then 'True'
                                else 'False'
                              end as IsDocUpdateInWarehouse, 
                              dok__Dokument.dok_DataWyst as [Date], 
                              case 
                                when dok_Typ in (1, 2, 15, 16, 21) then (SELECT COUNT(*) from dok_Pozycja 
                                                                                     inner JOIN tw__Towar ON dok_Pozycja.ob_TowId = tw__Towar.tw_Id 
                                                                                     where dok_Pozycja.ob_DokHanId = dok__Dokument.dok_Id
                                                                                     and tw__Towar.tw_PodstKodKresk <> '')
                                else (SELECT COUNT(*) from dok_Pozycja 
                                                      inner JOIN tw__Towar ON dok_Pozycja.ob_TowId = tw__Towar.tw_Id 
                                                      where dok_Pozycja.ob_DokMagId = dok__Dokument.dok_Id
                                                      and tw__Towar.tw_PodstKodKresk <> '')
                              end as ProductsCount,                               
                               
                              adr__Ewid.adr_NazwaPelna as ContractorName, 
                              adr__Ewid.adr_NIP as ContractorNIP, 
                              adr__Ewid.adr_Miejscowosc as ContractorCity
                             
                           FROM dok__Dokument
                           left join sl_Kategoria kat on kat.kat_Id = dok_KatId
                           left JOIN kh__Kontrahent ON dok__Dokument.dok_PlatnikId = kh__Kontrahent.kh_Id 
						   left JOIN adr__Ewid on adr__Ewid.adr_IdObiektu = kh__Kontrahent.kh_Id ";

                    orderby = @"ORDER BY dok__Dokument.dok_Id desc FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments')";

                    // The status filter applies only to list keys.
                    if (documentsFilter != "")
                        statusFilter = String.Format("and dok_Status in ({0}) ", documentsFilter);
                }

                // Lists cover the codes the CASE names FZ, FS, MM, PZ, WZ, PW, ZD, ZK and PA.
                string doctypes = "dok_Typ in (1, 2, 9, 10, 11, 12, 15, 16, 21) ";
                doctypes += statusFilter;
                
                // With no category name configured the condition and its parameter are both left
                // out.
                string kategoriaNazwaFilter = nazwaKategorii1Filtr == "" ? "" : "and kat.kat_Nazwa=@katName ";

                // Each list key reuses the address rule and type list and adds one condition:
                // CONTRACTOR a contains match on the full name, ANYNUMBER and ANYNUMBERORYG a
                // contains match on the full or original number, DATE an issue date on or after
                // val. Single-document keys leave where empty because their condition is inside
                // cmdString.
                switch (key.ToUpper())
                {
                    case "":
                        where = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and " + doctypes +
                            kategoriaNazwaFilter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;

                    case "CONTRACTOR":
                        where = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and adr__Ewid.adr_NazwaPelna like @name and " + doctypes +
                            kategoriaNazwaFilter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;

                    case "ANYNUMBER":
                        where = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and dok__Dokument.dok_NrPelny like @number and " + doctypes +
                            kategoriaNazwaFilter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;

                    case "ANYNUMBERORYG":
                        where = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and dok__Dokument.dok_NrPelnyOryg like @number and " + doctypes +
                            kategoriaNazwaFilter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;

                    // Convert style 126 starts with yyyy-mm-dd; the first ten characters without
                    // dashes give yyyymmdd, compared as text with val, so val must use the same
                    // eight-digit form.
                    case "DATE":
                        where = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and replace(convert(varchar(10),  dok__Dokument.dok_DataWyst, 126), '-', '') >= @date and " + doctypes +
                            kategoriaNazwaFilter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;
                }

                string getSubiektGTCompleteDocListSql_CMD = String.Format(@"{0} {1} {2}", cmdString, where, orderby);
                using (SqlCommand cmd = new SqlCommand(getSubiektGTCompleteDocListSql_CMD, sqlConn))
                {
                    // The parsed warehouse id is sent for every key, since both query shapes
                    // filter on dok_MagId.
                    cmd.Parameters.AddWithValue("@magazyn", magazynNumerId);

                    if (kategoriaNazwaFilter != "")
                        cmd.Parameters.AddWithValue("@katName", nazwaKategorii1Filtr ?? "");

                    switch (key.ToUpper())
                    {
                        case "SHOW":
                        case "NUMBER":
                        case "SUPERNUMBER":
                            cmd.Parameters.AddWithValue("@number", val);
                            break;

                        case "ANYNUMBER":
                        case "ANYNUMBERORYG":
                            cmd.Parameters.AddWithValue("@number", String.Format("%{0}%", val));
                            break;

                        case "CONTRACTOR":
                            cmd.Parameters.AddWithValue("@name", String.Format("%{0}%", val));
                            break;

                        case "DATE":
                            cmd.Parameters.AddWithValue("@date", val);
                            break;
                    }

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader != null)
                        {
                            StringBuilder xml = new StringBuilder();
                            while (reader.Read())
                            {
                                xml.Append(reader[0]);
                            }
                            string xmlResult = xml.ToString();

                            if (!String.IsNullOrEmpty(xmlResult))
                                xmlResp.LoadXml(xmlResult);
                        }
                    }
                }
                // A single-document result has the document itself as root, so the count is the
                // number of top-level nodes, 1 when found; lists count the elements under the
                // root.
                int c = 0;
                if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
                    c = xmlResp.ChildNodes.Count;
                else
                    c = xmlResp.ChildNodes.Count > 0 ? xmlResp.ChildNodes[0].ChildNodes.Count : xmlResp.ChildNodes.Count;

                Logger.DefaultLogger.Log(string.Format("SubiektGTPlugin(getDocuments) ilość zwróconych pozycji:{0}", c));

                return xmlResp;
            }
        }
    }
}
