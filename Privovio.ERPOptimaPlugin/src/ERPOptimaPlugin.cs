/*
 * Links a warehouse client to an ERP database on SQL Server. Read calls build FOR XML queries
 * against CDN tables and return the result as an XmlDocument. Document writes go through
 * ModuleD.UseDModule on a separate STA thread. Initialize must run first, because it fills the
 * static settings, the connection string and the document class filter that the queries use. Reads
 * share one thread-static SqlConnection that isDBopen opens on demand, and most of them return an
 * <error> document when it cannot be opened. SetDocument and CompleteDocument validate the input,
 * hand it to a worker thread, wait on an AutoResetEvent for the result and return a one-entry
 * dictionary keyed OK or ERROR.
 */
using System;
using System.Xml;
using Privovio.Model;
using System.Collections.Generic;
using System.Data.SqlClient;
using Privovio.CommonLib;
using System.Threading;
using System.Data;
using System.Linq;
using System.Text;
using Unity.Resolution;
using static Privovio.CommonLib.ContainerFactory;
using Unity;
using System.Globalization;

namespace Privovio.ERPOptimaPlugin
{
    /// <summary>
    /// The class is COM-visible and tagged with the plugin name ERPOptima. It implements both the
    /// base plugin interface and the warehouse plugin interface.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [PluginName("ERPOptima")]   
    public class ERPOptimaPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Plugin instance: Singleton
        /// </summary>
        public static ERPOptimaPlugin Instance
        {
            get
            {
                // Resolves the class from the shared container with no overrides. The static
                // constructor registers it with a container-controlled lifetime, so repeated reads
                // of Instance return the same object.
                return DIContainer.Resolve<ERPOptimaPlugin>( new ResolverOverride[] { });
            }
        }

        /// <summary>
        /// Plugin instance: Singleton
        /// </summary>
        static ERPOptimaPlugin()
        {
            // A static constructor runs before the first access to Instance, so the registration
            // is always in place before Instance resolves the type.
            DIContainer.RegisterType<ERPOptimaPlugin>(new Unity.Lifetime.ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// This is instance state only; the static settings below are not reset when the state
        /// changes.
        /// </summary>
        public PluginStateEnum PluginState { get; private set; }

        /// <summary>
        /// Taken by SetDocument and CompleteDocument so that only one document write runs at a
        /// time.
        /// </summary>
        private object thisLock = new object();

        /// <summary>
        /// Starts unsignalled. newDocument resets it before starting the worker and then blocks on
        /// it, and ThreadNewDocument sets it once on each exit. Being an AutoResetEvent, it drops
        /// back to unsignalled after it releases the waiter.
        /// </summary>
        private AutoResetEvent syncEventNewDocument = new AutoResetEvent(false);
        /// <summary>
        /// Written by the worker thread and read by newDocument only after the wait succeeds; false
        /// is mapped to an ERROR entry.
        /// </summary>
        private bool ThreadNewDocumentResult = false; //wynik poprawności utworzenia dokumentu
        /// <summary>
        /// The text that newDocument places in the returned dictionary under OK or ERROR.
        /// </summary>
        private string ThreadNewDocumentResultStr = "";
        /// <summary>
        /// Hands the validated document from newDocument to the worker thread. The worker also
        /// replaces its product list with the products that were kept.
        /// </summary>
        private PrivovioDocument newPrivovioDok = null;
        /// <summary>
        /// Same handshake as syncEventNewDocument, but between completeDocument and
        /// ThreadCompleteDocument.
        /// </summary>
        private AutoResetEvent syncEventCompleteDocument = new AutoResetEvent(false);
        private bool ThreadCompleteDocumentResult = false; //wynik poprawności utworzenia dokumentu
        private string ThreadCompleteDocumentResultStr = "";
        /// <summary>
        /// Document handed from completeDocument to ThreadCompleteDocument after its barcodes have
        /// been cleaned.
        /// </summary>
        private PrivovioDocument completePrivovioDok = null;

        /// <summary>
        /// One per thread, shared by every instance and every call on that thread. isDBopen reopens
        /// it when it is not open.
        /// </summary>
        [ThreadStatic]
        private static SqlConnection sqlConn;

        /// <summary>
        /// Built by Initialize through PassDecode. Being static, it is shared by every instance and
        /// thread. isDBopen and the inventory lookup in the worker open connections from it.
        /// </summary>
        private static string sqlConnString
        {
            get; set;
        }

        /// <summary>
        /// Set by Initialize only when the database opens, and set again before each worker starts.
        /// The workers check only that it is non-null before they proceed.
        /// </summary>
        private SqlConnectionStringBuilder connectionBuilder = null;

        /// <summary>
        /// These settings are copied from ConfigSettings by Initialize. They are static, so a later
        /// Initialize on any instance replaces them for all instances and threads.
        /// </summary>
        private static string userLogin { get; set; }
        private static string userPass { get; set; }
        private static string purchasePriceDefinition { get; set; }
        private static string salesPriceDefinition { get; set; }
        private static string company { get; set; }
        private static string comPath { get; set; }
        private static string documentsFilter { get; set; }
        private static string optimaVer { get; set; }
        private static bool isManyBarcodeForCompletion { get; set; }
        private static bool isSalesPriceForCompletion { get; set; }
        /// <summary>
        /// Holds 1, 2 or 3 after Initialize. Values above 1 make RI documents look up an existing
        /// inventory document before the write.
        /// </summary>
        private static int InwMethod { get; set; }
        /// <summary>
        /// Compared with a fixed code in getXmlProducts to decide whether per-warehouse info notes
        /// are added to warehouse-filtered product searches.
        /// </summary>
        private static string customizationCode { get; set; }
        /// <summary>
        /// When true, product stock figures subtract today's reservations, and the info notes
        /// switch the wording of their reservation line.
        /// </summary>
        private static bool isStockReservation { get; set; }

        public ERPOptimaPlugin()
        {
            // A newly built instance starts in Registered unless it is already Working. Only
            // Initialize moves it to Working.
            if (PluginState != PluginStateEnum.Working)
                PluginState = PluginStateEnum.Registered;
        }

        public void Initialize(ConfigSettings config)
        {
            // The state is set before any setting is read, so an exception later in Initialize
            // leaves the plugin in Working with the settings only partly filled.
            PluginState = PluginStateEnum.Working;
            userLogin = config.UserLoginFromDBStore;
            userPass = config.UserPassFromDBStore;
            purchasePriceDefinition = config.PurchasePriceDefinition;
            salesPriceDefinition = config.SalesPriceDefinition;
            company = config.Company;
            comPath = config.expPath;
            customizationCode = config.CustomizationCode;
            
            isManyBarcodeForCompletion = config.IsManyBarcodeForCompletion;
            isSalesPriceForCompletion = config.IsSalesPriceForCompletion;
            isStockReservation = config.IsStockReservation;

            // Parses the inventory method and forces it into 1..3. "2" gives 2. "0", "4" and "abc"
            // all give 1, because a failed TryParse leaves 0, which the range check then replaces.
            int inwMetod = 1;
            int.TryParse(config.InwMethod, out inwMetod);
            if(inwMetod <=0 || inwMetod >3)
            {
                inwMetod = 1;
            }
            InwMethod = inwMetod;

            // The SQL connection string comes from PassDecode using the public number and the
            // configured connection string; PassDecode is disposed right after.
            using (PassDecode pass = new PassDecode())
            {
                sqlConnString = pass.GetSqlConnString(config.PublicNumber, config.ConnectionString);
            }
            // Stores the version with its dots removed, for example "a.b.c" becomes "abc".
            optimaVer = config.OptimaVer.Replace(".", "");

            List<int> desiredDocuments = new List<int>();

            // Flags are read only when exactly five characters are given; position i selects the
            // i-th class 301, 302, 305, 306, 307. Classes 308 and 309 are always added, so with any
            // other length the list is "308,309". Example: "10100" gives "301,305,308,309".
            if (config.DocumentsFilter.Length == 5)
            {
                if (config.DocumentsFilter[0] == '1')
                {
                    desiredDocuments.Add(301);
                    
                }
                if (config.DocumentsFilter[1] == '1')
                {
                    desiredDocuments.Add(302);
                }
                if (config.DocumentsFilter[2] == '1')
                {
                    desiredDocuments.Add(305);
                }
                if (config.DocumentsFilter[3] == '1')
                {
                    desiredDocuments.Add(306);
                }
                if (config.DocumentsFilter[4] == '1')
                {
                    desiredDocuments.Add(307);
                }
            }
            desiredDocuments.Add(308);
            desiredDocuments.Add(309);

            // The joined list is placed verbatim inside an IN (...) clause of the document list
            // query, so it must stay a comma-separated list of integers.
            documentsFilter = String.Join(",", desiredDocuments); ;

            // This opens the thread-static connection on the calling thread. If Open throws,
            // Initialize throws and connectionBuilder stays null. The builder is given
            // config.ConnectionString as it is, not the string that PassDecode returned.
            if (isDBopen())
            {
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = config.ConnectionString;
            }
            // Only the login, company and path are logged; the password is not written to the log.
            Logger.DefaultLogger.Log(String.Format("ERPOptima Initialize plugin: userLogin={0} company={1} COMpath={2}", 
                userLogin, company, comPath));
        }

        public void Finalize()
        {
            // Only the state changes. The static settings and any open thread-static connection
            // are left in place.
            PluginState = PluginStateEnum.NotInitialized;
        }

        public object GetProducts(string privovio)
        {
            // The privovio argument is either "PRIVOVIO" or starts with a document type name,
            // which decides whether purchase or sales prices are returned.
            return getXmlProducts(privovio);
        }

        public object GetProductsByFromName(string privovio, string name)
        {
            // Name search matches on any substring. Results are ordered by the position of the
            // first match, then by name.
            return getXmlProducts(privovio, "FROMNAME", name);
        }

        public object GetProductsByLocation(string privovio, string name)
        {
            // Runs the same name search as GetProductsByFromName.
            return getXmlProducts(privovio, "FROMNAME", name);
        }        

        public object GetProductsBySymbol(string privovio, string symbol)
        {
            // Symbol search matches on any substring. Results are ordered by match position, then
            // by symbol.
            return getXmlProducts(privovio, "SYMBOL", symbol);
        }

        public object GetProductsByFromEan(string privovio, string ean)
        {
            // FROMEAN matches barcodes that start with the given text.
            return getXmlProducts(privovio, "FROMEAN", ean);
        }

        public object GetProductsByEan(string privovio, string ean)
        {
            // EAN requires an exact barcode match.
            return getXmlProducts(privovio, "EAN", ean);
        }

        public object GetProductsByWarehouse(string privovio, string id)
        {
            // The id is bound as @mag. It limits the stock to that warehouse and adds that
            // warehouse's info notes only in the cases getXmlProducts allows.
            return getXmlProducts(privovio, "WAREHOUSE", id);
        }

        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
            // isFromEan switches between a barcode-prefix match and an exact barcode match, both
            // within the given warehouse.
            return getXmlProducts(privovio, isFromEan ? "WAREHOUSE+FROMEAN" : "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {
            return getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name);
        }

        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {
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
            // An empty key selects the list query with no extra filter, limited to the document
            // classes chosen in Initialize.
            return getXmlDocuments("", "", magazynId);
        }

        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {            
            // Exact full-number lookup that returns one document with its positions and remaining
            // quantities.
            return getXmlDocuments("Number", number, magazynId);
        }

        public object GetDocumentsBySuperNumber(string number, string magazynId, string info)
        {
            return getXmlDocuments("SuperNumber", number, magazynId);
        }

        public object GetDocumentsByShow(string number, string magazynId, string info)
        {
            return getXmlDocuments("Show", number, magazynId);
        }

        public object GetDocumentsByShowIC(string number, string magazynId, string info)
        {
            // SHOWIC is turned into SHOW inside getXmlDocuments, so it runs the same
            // single-document query.
            return getXmlDocuments("SHOWIC", number, magazynId);
        }

        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            // AnyNumber matches list documents whose full number starts with the given text.
            return getXmlDocuments("AnyNumber", number, magazynId);
        }

        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            return getXmlDocuments("AnyNumber", number,  magazynId);
        }

        public object GetDocumentsByDate(string number, string magazynId)
        {
            // The value is compared as text with the document date in yyyyMMdd form, keeping
            // documents on or after it.
            return getXmlDocuments("Date", number, magazynId);
        }

        public object GetDocumentsByContractor(string number, string magazynId)
        {
            // Matches the contractor name on any substring within the list query.
            return getXmlDocuments("Contractor", number, magazynId);
        }

        public Dictionary<string, string> CompleteDocument(object ob)
        {
            // Both writes take thisLock, so creation and completion never overlap on one instance.
            // Callers that go through Instance share a single instance and therefore a single
            // lock.
            lock (thisLock)
            {
                return completeDocument(ob);
            }
        }

        public Dictionary<string, string> SetDocument(object ob)
        {
            lock (thisLock)
            {
                // The lock is held for the whole wait on the worker thread, up to its one-hour
                // timeout.
                return newDocument(ob);
            }
        }

        public Dictionary<string, string> EditDocument(object ob)
        {
            return null;
        }       
        
        public object GetContractors
        {
            get 
            {
                // Lists every active contractor, ordered by name.
                return getXmlContractors();
            }
        }
        public object GetContractorsByName(string name, string typ)
        {
            // Name search on the joined Knt_Nazwa1 + Knt_Nazwa2, with results ordered by the
            // position of the match.
            return getXmlContractors("NAME", name);
        }        
        public object GetContractorsBySymbol(string symbol, string typ)
        {
            return getXmlContractors("SYMBOL", symbol);
        }
        public object GetContractorsByNip(string nip, string typ)
        {
            // NIP search matches numbers that start with the given text.
            return getXmlContractors("NIP", nip);
        }

        public Byte[] GetProductImage(string ean)
        {
            return null;
        }      

        public object GetWarehouses
        {
            get 
            {
                // Lists active warehouses of the two types selected in the query, ordered by id.
                return getXmlWarehouses();
            }
        }

        public Dictionary<string, string> GetInfo(string val1, string val2)
        {
            return new Dictionary<string, string>();
        }

        public object GetProductBatchAttr(string prodId)
        {            
            // Returns the attribute codes defined directly on the product, which the client can
            // use to build a batch signature.
            return getProductBatchAttr(prodId);
        }

        public object GetProductBatch(string prodId, string batchSignature)
        {            
            // batchSignature has the form "attributeId;warehouseId", and the warehouse part is
            // optional.
            return getProductBatch(prodId, batchSignature);
        }      
        
        public WorkSettings GetWorkSettings()
        {            
            // Always returns an error setting; no work context is provided for this ERP.
            return new WorkSettings { isError = true, Error = "Brak dla ERP Optima kontekstu pracy" };
        }

        public List<string> GetAllowedDocumentTypes
        {
            get
            {
                // Starts from every DocumentTypes name and removes NONE, PC, MW, MP, MMW and MMP,
                // so all other enum names are reported as allowed.
                List<string> ret = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();
                ret.RemoveAll(d => d == "NONE");
                ret.RemoveAll(d => d == "PC");
                ret.RemoveAll(d => d == "MW");
                ret.RemoveAll(d => d == "MP");
                ret.RemoveAll(d => d == "MMW");
                ret.RemoveAll(d => d == "MMP");
                Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}", ret.Count));
                return ret;
            }
        }

        /// <summary>
        /// Reuses the connection of the current thread when it is open. Otherwise it creates and
        /// opens a new one from sqlConnString. If Open throws, the exception goes to the caller
        /// instead of producing false.
        /// </summary>
        private bool isDBopen()
        {
            if (sqlConn != null && sqlConn.State == ConnectionState.Open)
            {
                return true;
            }

            sqlConn = new SqlConnection(sqlConnString);
            sqlConn.Open();
            return sqlConn.State == ConnectionState.Open;
        }

        /// <summary>
        /// Selects the attribute codes linked to the product whose three source-id columns are
        /// null. The result is a PrivovioBatch root with one BatchItems element per code; no rows
        /// leaves the document empty.
        /// </summary>
        private XmlDocument getProductBatchAttr(string prodId)
        {
            XmlDocument xmlDoc = new XmlDocument();
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd otwarcia bazy");
                xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDoc;
            }
            using (SqlCommand cmd = new SqlCommand(
              @"SELECT da.DeA_Kod as val1 from CDN.TwrAtrybuty ta 
  left join CDN.DefAtrybuty da on da.DeA_DeAId = ta.TwA_DeAId
  where ta.TwA_SrUId IS NULL AND ta.TwA_SrRId IS NULL AND ta.TwA_SrZId IS NULL AND ta.TwA_TwrID = @prodId
  FOR XML path('BatchItems'), root('PrivovioBatch')",
                    sqlConn))
            {
                // A null product id is sent as an empty string rather than DBNull.
                cmd.Parameters.AddWithValue("@prodId", prodId ?? "");
                try
                {
                    // SQL Server can split a FOR XML result across several rows, so every row's
                    // first column is appended before the text is parsed.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (dr.Read())
                            {
                                sb.Append(dr[0]);
                            }

                            string xml = sb.ToString();
                            if (!String.IsNullOrEmpty(xml))
                            {
                                xmlDoc.LoadXml(xml);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Query errors are only logged together with the SQL text, and the empty
                    // document is returned to the caller.
                    Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                    Logger.DefaultLogger.Log(cmd.CommandText);
                }
            }
            
            // Counts the children of the first top-level node. An <error> document counts its text
            // node as 1, and an empty document gives 0.
            int cnt = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getAttrBatches) ilość zwróconych pozycji:{0}", cnt));
            return xmlDoc;

        }

        public XmlDocument getProductBatch(string prodId, string batchSignature)
        {
            XmlDocument xmlDoc = new XmlDocument();
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd otwarcia bazy");
                xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDoc;
            }

            // Example: "3;2" gives attribute 3 in warehouse 2. "3" and "3;0" give attribute 3
            // across all warehouses. "x;2" fails the integer parse and returns an error document.
            int atrId = 0;
            string[] parms = batchSignature.Split(new char[] { ';' });
            if (batchSignature == "" || parms.Count() == 0)
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd wyszukania atrybutu w bazie danych:" + batchSignature);
                xmlDoc.LoadXml("<error>Błąd wyszukania atrybutu w bazie danych</error>");
                return xmlDoc;
            }

            // The attribute id is placed in the column names TsC_Cecha{n}_..., so parsing it as an
            // int means only an integer reaches the SQL text.
            if (!int.TryParse(parms[0], out atrId))
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd konwersji atrybutu:" + parms[0]);
                xmlDoc.LoadXml("<error>Błąd konwersji atrybutu</error>");
                return xmlDoc;
            }

            string idMagStr = "";
            // An empty warehouse part, a single space or "0" leaves the query across all
            // warehouses.
            if (parms.Count()>1 && parms[1] != "" && parms[1] != " " && parms[1] != "0")
            {
                idMagStr = "and Mag_MagId = @magId ";
            }

            // Sums the remaining stock per warehouse and per value of the chosen feature, skipping
            // correction documents. Values with format 4 are rendered as dates in style 104
            // (dd.mm.yyyy), and a missing value appears as " bez cechy".
            using (SqlCommand cmd = new SqlCommand(
              $@"SELECT 
  case
    when TsC_Cecha{atrId}_Format = 4 then isnull(convert(varchar(10), cast(TsC_Cecha{atrId}_Wartosc - 36163 as datetime), 104), ' bez cechy')
    else isnull(TsC_Cecha{atrId}_Wartosc, ' bez cechy') 
  end as Val1,   
  str(sum(TwZ_Ilosc), 10, 2) as Val2,
  'szt' as Val2b,
  Mag_Symbol as Val3
FROM cdn.TwrZasoby
JOIN cdn.TraSElem ON TwZ_TrSIdDost = TrS_TrSIdDost AND TrS_Typ=1
LEFT JOIN cdn.TraSElemCechy ON TsC_TrSId = TrS_TrSId
LEFT JOIN cdn.TraElem ON TrE_TrEId = TrS_TrEId
LEFT JOIN cdn.TraNag ON TrN_TrNId =TrE_TrNId
LEFT JOIN cdn.Magazyny ON Mag_MagId = TwZ_MagId
LEFT JOIN cdn.PodmiotyView ON Pod_PodId = TrN_PodId AND TrN_PodmiotTyp = Pod_PodmiotTyp
WHERE Twz_TwrId = @prodId AND (TrN_Korekta=0 or TrN_Korekta is null) {idMagStr}
group by Mag_MagId, Mag_Symbol, TsC_Cecha{atrId}_Wartosc, TsC_Cecha{atrId}_Format  
order by Mag_MagId, TsC_Cecha{atrId}_Wartosc 
FOR XML path('BatchItems'), root('PrivovioBatch')",
                  sqlConn))
            {
                cmd.Parameters.AddWithValue("@prodId", prodId ?? "");
                if (idMagStr != "")
                {
                    // The warehouse id is bound as the raw string from the signature.
                    cmd.Parameters.AddWithValue("@magId", parms[1]);
                }
                try
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (dr.Read())
                            {
                                sb.Append(dr[0]);
                            }

                            string xml = sb.ToString();
                            if (!String.IsNullOrEmpty(xml))
                            {
                                xmlDoc.LoadXml(xml);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                    Logger.DefaultLogger.Log(cmd.CommandText);
                }
            }
            
            int cnt = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getBatches) ilość zwróconych pozycji:{0}", cnt));
            return xmlDoc;
        }

        /// <summary>
        /// Runs on its own STA thread started by newDocument. Every exit path must call
        /// syncEventNewDocument.Set(); a missing Set leaves the caller waiting for the full
        /// one-hour timeout. Reads the document from newPrivovioDok, so only one creation can be in
        /// flight per instance.
        /// </summary>
        private void ThreadNewDocument()
        {
            // The result flag keeps the false set by newDocument, so this message comes back to
            // the caller as ERROR.
            if (connectionBuilder == null)
            {
                Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                ThreadNewDocumentResultStr = "Błąd konfiguracji PrivovioSerwis.";
                syncEventNewDocument.Set();
                return;
            }
            

            try
            {
            // Logs in to the ERP module with the static credentials, company and path. The using
            // block disposes the module on every path that leaves it.
            using (ModuleD.UseDModule opt = new ModuleD.UseDModule(userLogin, userPass, company, comPath))
            {
                // On a failed login the module's own message is only logged, and the caller
                // receives a general login error text.
                if (!opt.IsLogin)
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin: Logowanie error:{opt.LoginErrorMessage}");
                    ThreadNewDocumentResult = false;
                    ThreadNewDocumentResultStr = "ERP Optima: Błąd logowania. Patrz logi szczegółowe.";
                    syncEventNewDocument.Set();
                    return;
                }

                Logger.DefaultLogger.Log("ERPOptimaPlugin: Początek procesu dodawania nowych towarów.");
                List<Product> proddAdded = new List<Product>();
                // A product with a null Symbol is first created in the ERP, using its barcode as
                // the symbol and "SZT" as the unit. Example: three products, one without a symbol
                // whose creation returns something other than "OK", leave two products on the
                // document.
                foreach (Product p in newPrivovioDok.PrivovioProducts)
                {
                    if (p.Symbol == null)
                    {
                        Product pNew = new Product
                        {
                            Name = p.Name,
                            Barcode = p.Barcode,
                            Symbol = p.Barcode,
                            Jm = "SZT",
                            PriceZak = p.PriceZak,
                            Quantity = p.Quantity,
                        };

                        // Only the exact return value "OK" counts as success. Any other text is
                        // logged as it is, and that product is dropped from the document.
                        string success = opt.DodajNowyTowar(pNew);
                        if(success == "OK")
                        {
                            success = $"ERPOptimaPlugin: Zapisano nowy towar: {pNew.Name} ({pNew.Symbol})";
                            proddAdded.Add(pNew);
                        }
                        Logger.DefaultLogger.Log(success);
                    }
                    else
                    {
                        proddAdded.Add(p);
                    }
                }
                Logger.DefaultLogger.Log("ERPOptimaPlugin: Koniec procesu dodawania nowych towarów.");
                // When no product survives, DodajDokument is not called and the message becomes
                // "brak pozycji"; the outcome is then read from IsDocumentAdded below.
                if (proddAdded.Count > 0)
                {
                    newPrivovioDok.PrivovioProducts = proddAdded;

                    bool isAI = false;
                    int inwId = 0;
                    // Only RI documents with inventory method 2 or 3 need an existing inventory
                    // document. A separate connection is opened because sqlConn is thread-static
                    // and this worker thread has none of its own.
                    if (newPrivovioDok.DocType == DocumentTypes.RI && InwMethod > 1)
                    {
                        using (SqlConnection aiConn = new SqlConnection(sqlConnString))
                        using (SqlCommand cmdGetAI = new SqlCommand())
                        {
                            aiConn.Open();
                            cmdGetAI.Connection = aiConn;
                            cmdGetAI.Parameters.Clear();
                            cmdGetAI.CommandType = CommandType.Text;
                            // Takes the document with the highest full number among those matching
                            // the fixed type, kind, buffer and status values.
                            cmdGetAI.CommandText =
                                @"select top 1 TrN_TrNID from CDN.TraNag where TrN_TypDokumentu = 311 and TrN_Rodzaj = 311000 and TrN_Bufor = 0 and TrN_StatusInt = 0 order by TrN_NumerPelny desc";

                            object o = cmdGetAI.ExecuteScalar();
                            if (o != null)
                            {
                                // ExecuteScalar gives the first column of the first row, or null
                                // when no row matches; the id is cast straight to int.
                                inwId = (int)o;
                                isAI = inwId > 0;

                                if (inwId == 0)
                                {
                                    Logger.DefaultLogger.Log("ERPOptimaPlugin: Błąd: Oczekiwano TrN_TrNID > 0 dla torzenia AIP.");
                                    ThreadNewDocumentResult = false;
                                    ThreadNewDocumentResultStr = "ERP Optima: Błąd: Brak utorzonego AI dla wybranej metody inwentaryzacji.";
                                    // The module logs out before the event is set and the method
                                    // returns from inside the using block.
                                    opt.Wyloguj();
                                    syncEventNewDocument.Set();
                                    return;
                                }
                            }
                            else
                            {
                                Logger.DefaultLogger.Log("ERPOptimaPlugin: Błąd: Metoda inwentaryzacji uwzględnia tworzenie AIP ale brak jest utorzonego AI");
                                ThreadNewDocumentResult = false;
                                ThreadNewDocumentResultStr = "ERP Optima: Błąd: Brak utorzonego AI dla wybranej metody inwentaryzacji.";
                                opt.Wyloguj();
                                syncEventNewDocument.Set();
                                return;
                            }
                        }
                    }

                    // The inventory flag, its document id and the method are passed through; for
                    // non-RI documents they stay false, 0 and the configured method.
                    opt.DodajDokument(newPrivovioDok, isAI, inwId, InwMethod);
                }
                else
                {
                    opt.DocumentAddedMessage = "brak pozycji";
                }

                // Success is taken only from the module's IsDocumentAdded flag; its message
                // becomes the document number on success and the error text otherwise.
                if (opt.IsDocumentAdded)
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin: Zapisano dokument nr:{opt.DocumentAddedMessage}");
                    ThreadNewDocumentResult = true;
                    ThreadNewDocumentResultStr = "Utworzono dokument w ERP Optima:" + opt.DocumentAddedMessage;
                }
                else
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin: Nie zapisano dokumentu. Error: {opt.DocumentAddedMessage}");
                    ThreadNewDocumentResult = false;
                    ThreadNewDocumentResultStr = opt.DocumentAddedMessage;
                }
                opt.Wyloguj();
            }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "ERPOptimaPlugin");
                ThreadNewDocumentResult = false;
                ThreadNewDocumentResultStr = "ERP Optima: " + ex.Message;
            }

            syncEventNewDocument.Set();
        }

        /// <summary>
        /// Worker for document completion, mirroring ThreadNewDocument. It reads completePrivovioDok
        /// and must signal syncEventCompleteDocument on every path.
        /// </summary>
        private void ThreadCompleteDocument()
        {
            if (connectionBuilder == null)
            {
                Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                ThreadCompleteDocumentResultStr = "Błąd konfiguracji PrivovioSerwis.";
                syncEventCompleteDocument.Set();
                return;
            }

            try
            {
            using (ModuleD.UseDModule opt = new ModuleD.UseDModule(userLogin, userPass, company, comPath))
            {
                if (!opt.IsLogin)
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin: Logowanie error:{opt.LoginErrorMessage}");
                    ThreadCompleteDocumentResult = false;
                    ThreadCompleteDocumentResultStr = "ERP Optima: Błąd logowania. Patrz logi szczegółowe.";
                    syncEventCompleteDocument.Set();
                    return;
                }

                // Logs whether the module reference is set before the completion call.
                string t = opt == null ? "null" : "not null";
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: opt = {t}");

                // Passes the document, with barcodes already stripped of the ", *" marker, to the
                // module's completion routine.
                opt.Kompletuj (completePrivovioDok);                

                if (opt.IsDocumentAdded)
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin: Zapisano dokument nr:{opt.DocumentAddedMessage}");
                    ThreadCompleteDocumentResult = true;
                    ThreadCompleteDocumentResultStr = "Utworzono dokument w ERP Optima:" + opt.DocumentAddedMessage;
                }
                else
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin: Nie zapisano dokumentu. Error: {opt.DocumentAddedMessage}");
                    ThreadCompleteDocumentResult = false;
                    ThreadCompleteDocumentResultStr = opt.DocumentAddedMessage;
                }
                opt.Wyloguj();
            }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "ERPOptimaPlugin");
                ThreadCompleteDocumentResult = false;
                ThreadCompleteDocumentResultStr = "ERP Optima: " + ex.Message;
            }

            syncEventCompleteDocument.Set();
        }                

        private Dictionary<string,string> newDocument(object ob)
        {
            // Clears any result left by an earlier call before the validation steps return early.
            ThreadNewDocumentResult = false;
            Dictionary<string, string> retValue = new Dictionary<string, string>();
            if (ob == null)
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin: null dokument.");
                retValue.Add("ERROR", "ERPOptima-null dokument");
                return retValue;
            }

            // Opens or reuses the caller's thread-static connection. Failure stops here, before
            // the worker thread is started.
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: Brak dostępu do bazy danych.");
                retValue.Add("ERROR", "ERPOptima-brak dostępu do bazy");
                return retValue;
            }

            try
            {
                // Any object that is not a PrivovioDocument throws on the cast and is reported as
                // a wrong document schema.
                newPrivovioDok = (PrivovioDocument)ob;
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "ERPOptimaPlugin");
                retValue.Add("ERROR", "PrivovioSerwis-zły schemat dokumentu");
                return retValue; 
            }

            // Only NEW content is accepted here; COMPLETE and COMPLETE_UNIT belong to
            // CompleteDocument.
            if(newPrivovioDok.ContentDocType != ContentDocumentType.NEW)
            { 
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: zły typ dokumentu:" + newPrivovioDok.ContentDocType.ToString() + "; Oczekiwano typu NEW.");
                retValue.Add("ERROR", "ERPOptima- zły typ dokumentu:" + newPrivovioDok.ContentDocType.ToString());
                return retValue;
            }

            // For MM the ContractorId field carries the target warehouse id, so it must parse as
            // an integer other than -1.
            if (newPrivovioDok.DocType == DocumentTypes.MM)
            {
                int mag = -1;
                if (!Int32.TryParse(newPrivovioDok.ContractorId, out mag) || mag == -1)
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin: Dokument {newPrivovioDok.Number} nie zawiera magazynu docelowego.");
                    retValue.Add("ERROR", $"ERPOptimaPlugin: Dokument {newPrivovioDok.Number} nie zawiera magazynu docelowego."
                    );
                    return retValue;
                }
            }
            // A contractor is required for every type except MM, RI, PZ, MP and PW.
            if (newPrivovioDok.DocType != DocumentTypes.MM && String.IsNullOrEmpty(newPrivovioDok.ContractorId) &&
                newPrivovioDok.DocType != DocumentTypes.RI && newPrivovioDok.DocType != DocumentTypes.PZ && newPrivovioDok.DocType != DocumentTypes.MP && newPrivovioDok.DocType != DocumentTypes.PW)
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: Dokument {newPrivovioDok.Number} nie zawiera kontrahenta.");
                retValue.Add("ERROR", $"ERPOptimaPlugin: Dokument {newPrivovioDok.Number} nie zawiera kontrahenta.");
                return retValue;
            }
            Logger.DefaultLogger.Log($"ERPOptimaPlugin: Tworzenie dokumentu ({newPrivovioDok.DocType}):{newPrivovioDok.Number}");

            // A null or empty product list is rejected before the worker thread is started.
            if (newPrivovioDok.PrivovioProducts == null || newPrivovioDok.PrivovioProducts.Count == 0)
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: Dokument nie zawiera pozycji.");
                retValue.Add("ERROR", "ERPOptima-dokument nie zawiera pozycji");
                return retValue;
            }

            // A warehouse id of 0 is treated as missing.
            if (newPrivovioDok.WarehouseId == 0)
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: Brak id magazynu.");
                retValue.Add("ERROR", "ERPOptima-Brak id magazynu");
                return retValue;
            }

            // The builder is rebuilt from the decoded connection string, which also satisfies the
            // worker's non-null check when Initialize could not open the database.
            connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.ConnectionString = sqlConnString; //to connection with your database

            ThreadNewDocumentResult = false;
            ThreadNewDocumentResultStr = "";
            // The worker runs in a single-threaded apartment, as required by the ERP module it
            // creates.
            var thread = new Thread(new ThreadStart(ThreadNewDocument));
            thread.SetApartmentState(ApartmentState.STA);
            // Resetting before Start ensures that a signal left over from an earlier run cannot
            // release this wait early.
            syncEventNewDocument.Reset();
            thread.Start();
            // The timeout is 1000 * 60 * 60 * 1 = 3,600,000 ms, which is one hour.
            if (!syncEventNewDocument.WaitOne(1000 * 60 * 60 * 1))
            {
                // On timeout the worker is aborted, and the caller gets ERROR with the text
                // "timeOut" whatever the worker may already have done.
                thread.Abort();
                Logger.DefaultLogger.Log($"Wątek utworzenia dokumentu w ERPOptimaPlugin został przerwany ze względu na timeout.");
                retValue.Add("ERROR", "timeOut");
                return retValue;
            }

            // Exactly one entry is returned: OK with the worker's message on success, or ERROR
            // otherwise.
            if (ThreadNewDocumentResult)
            {
                retValue.Add("OK", ThreadNewDocumentResultStr);
            }
            else
            {
                retValue.Add("ERROR", ThreadNewDocumentResultStr);
            }

            return retValue;
        }

        private Dictionary<string,string> completeDocument(object ob)
        {
            ThreadCompleteDocumentResult = false;
            Dictionary<string, string> retValue = new Dictionary<string, string>();
            if (ob == null)
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin: null dokument.");
                retValue.Add("ERROR", "ERPOptima-null dokument");
                return retValue;
            }

            if (!isDBopen())
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: Brak dostępu do bazy danych.");
                retValue.Add("ERROR", "ERPOptima-brak dostępu do bazy");
                return retValue;
            }
            
            try
            {
                // Strips the ", *" marker that getXmlDocuments appends to the barcode of products
                // with several EANs, for example "123, *" becomes "123". A null product list or
                // null barcode throws here and is reported as a wrong schema.
                completePrivovioDok = (PrivovioDocument)ob;

                foreach (var p in completePrivovioDok.PrivovioProducts)
                {
                    p.Barcode = p.Barcode.Replace(", *", "");
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "ERPOptimaPlugin");
                retValue.Add("ERROR", "PrivovioSerwis-zły schemat dokumentu");
                return retValue;
            }

            // Both COMPLETE and COMPLETE_UNIT pass; unlike newDocument, no contractor or target
            // warehouse is checked.
            if (completePrivovioDok.ContentDocType != ContentDocumentType.COMPLETE 
                && completePrivovioDok.ContentDocType != ContentDocumentType.COMPLETE_UNIT)
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: zły typ dokumentu:" + completePrivovioDok.ContentDocType.ToString() + "; Oczekiwano typu COMPLETE.");
                retValue.Add("ERROR", "ERPOptima- zły typ dokumentu:" + completePrivovioDok.ContentDocType.ToString());
                return retValue;
            }

            
            Logger.DefaultLogger.Log($"ERPOptimaPlugin: Kompletacja dokumentu ({completePrivovioDok.DocType}):{completePrivovioDok.Number}");

            if (completePrivovioDok.PrivovioProducts == null || completePrivovioDok.PrivovioProducts.Count == 0)
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: Dokument nie zawiera pozycji.");
                retValue.Add("ERROR", "ERPOptima-dokument nie zawiera pozycji");
                return retValue;
            }

            if (completePrivovioDok.WarehouseId == 0)
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin: Brak id magazynu.");
                retValue.Add("ERROR", "ERPOptima-Brak id magazynu");
                return retValue;
            }

            connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.ConnectionString = sqlConnString; //to connection with your database

            ThreadCompleteDocumentResult = false;
            ThreadCompleteDocumentResultStr = "";
            var thread = new Thread(new ThreadStart(ThreadCompleteDocument));
            thread.SetApartmentState(ApartmentState.STA);
            syncEventCompleteDocument.Reset();
            thread.Start();
            // Same one-hour wait as for new documents; on timeout the worker is aborted and
            // "timeOut" is returned.
            if (!syncEventCompleteDocument.WaitOne(1000 * 60 * 60 * 1))
            {
                thread.Abort();
                Logger.DefaultLogger.Log($"Wątek utworzenia dokumentu w ERPOptimaPlugin został przerwany ze względu na timeout.");
                retValue.Add("ERROR", "timeOut");
                return retValue;
            }

            if (ThreadCompleteDocumentResult)
            {
                retValue.Add("OK", ThreadCompleteDocumentResultStr);
            }
            else
            {
                retValue.Add("ERROR", ThreadCompleteDocumentResultStr);
            }

            return retValue;
        }

        /// <summary>
        /// The warehouse id defaults to "-1", which fails the non-negative check below, so every
        /// caller must pass a real one.
        /// </summary>
        private XmlDocument getXmlDocuments(string key = "", string val = "", string magazynId = "-1")
        {
            XmlDocument xmlDoc = new XmlDocument();
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd otwarcia bazy");
                xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDoc;
            }

            // After this mapping, SHOWIC and SHOW behave identically in every branch below.
            if (key?.ToUpper() == "SHOWIC")
            {
                key = "SHOW";
            }

            var keys = new List<string>() { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR" , "DATE" };
            // The check passes when the upper-cased key occurs inside at least one listed entry;
            // the empty entry admits the empty key used by GetDocuments.
            if (!keys.Any(s => s.Contains(key.ToUpper())))
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin error: Błędny argument /{key}");
                xmlDoc.LoadXml("<error>Błędny argument url</error>");
                return xmlDoc;
            }

            int magId = 0;
            // The warehouse id must parse as an integer of 0 or more; "-1" and non-numeric text
            // return an error document.
            if (!Int32.TryParse(magazynId, out magId) || magId < 0)
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin error: Błędny argument: IdMagazyn= {magazynId}");
                xmlDoc.LoadXml("<error>Błędny argument url</error>");
                return xmlDoc;
            }

            string sqlFrom = "";
            string sqlWhere = "";
            string sqlOrderBy = "";
            bool isMany = false;


            // The single-document query selects one document by exact full number and source
            // warehouse, skipping buffered and cancelled ones. It nests its positions as
            // PrivovioProducts elements.
            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                // With several barcodes per product, joining TwrEan gives one row per EAN for each
                // position and adds an EAN column. isMany records that the merge passes below must
                // run.
                string multiEan = isManyBarcodeForCompletion ? "join CDN.TwrEan e on e.TwE_TwrId = poz.TrE_TwrId " : "";
                string eanAdditionalBarcode = isManyBarcodeForCompletion ? "e.TwE_EAN as EAN, " : "";
                isMany = isManyBarcodeForCompletion;
                // Gross position price: when TrE_TypNB is 1, VAT is added to TrE_CenaT. For
                // example, 100 at rate 23 gives 100 + 2300/100 = 123; otherwise TrE_CenaT is used
                // unchanged.
                string priceNetto = "case when poz.TrE_TypNB = 1 then poz.TrE_CenaT + (poz.TrE_Stawka * poz.TrE_CenaT)/100 else poz.TrE_CenaT end as Price, ";

                string priceJoinForCompletion = "";
                string priceCondForCompletion = "";
                if (isSalesPriceForCompletion)
                {
                    // With sales prices selected, the price comes from the named sales price list,
                    // grossed up unless TwC_Typ is 2. The extra join and the @salesPrice filter
                    // are added to the positions subquery.
                    priceNetto = "case when c.TwC_Typ <> 2 then c.TwC_Wartosc + (c.TwC_Wartosc * poz.TrE_Stawka / 100) else c.TwC_Wartosc end as Price, ";
                    priceJoinForCompletion = "left join CDN.TwrCeny c on c.TwC_TwrID = poz.TrE_TwrId left join CDN.DefCeny dc on dc.DfC_DfCId = c.TwC_TwCNumer ";
                    priceCondForCompletion = "and dc.DfC_Nazwa = @salesPrice ";
                }

                sqlFrom = $@"
select
  case d.TrN_TypDokumentu
     when 301 then 'FZ'
	 when 302 then 'FS'  --FA	
	 when 305 then 'PA'
	 when 306 then 'WZ'
	 when 307 then 'PZ'     
     when 308 then 'ZK'  --RO
	 when 309 then 'ZD'
     else 'NONE'
  end as DocType, 
  case 
    when d.TrN_TypDokumentu in (308, 309) and d.TrN_ZwroconoCalaIlosc = 2 then 'INCOMPLETE'
    else 'NONE'
  end as ContentDocType,
  d.TrN_Bufor,   
  d.TrN_TrNID,      
  d.TrN_DDfId,
  d.TrN_TypDokumentu,     
  d.TrN_Anulowany,
  case
    when d.TrN_TypDokumentu in (308, 309) then 'True'
    else 'False'
  end as AllowIncomplete,
  d.TrN_DataDok as [Date], 
  d.TrN_RazemBrutto as Brutto,         
  d.TrN_MagZrdId as WarehouseId, 
  'False' as IsDocUpdateInWarehouse,
  d.TrN_NumerPelny as number,       
  d.TrN_PodNazwa1 as ContractorName,
  d.TrN_PodMiasto + ' ul.' + TrN_PodUlica + ' ' + TrN_PodNrDomu as ContractorCity,
  d.TrN_PodNipE as ContractorNIP,
  (SELECT COUNT(*) from CDN.TraElem el where el.TrE_TrNId = d.TrN_TrNID) as ProductsCount,
  ( 
    select
      poz.TrE_TwrId as Id,
      case
        when (select count(ta.TwA_TwAId) from CDN.TwrAtrybuty ta where ta.TwA_SrUId IS NULL AND ta.TwA_SrRId IS NULL AND ta.TwA_SrZId IS NULL AND ta.TwA_TwrID = poz.TrE_TwrId) > 0 then 'True'
        else 'False'
      end as IsProductBatch,
      poz.TrE_TwrNazwa as Name, 
      poz.TrE_Jm as Jm,
      poz.TrE_TwrKod as Symbol, 
      poz.TrE_TwrEAN as Barcode, {eanAdditionalBarcode}'many' as [Description], {priceNetto}poz.TrE_IloscJM as Quantity
    from CDN.TraElem poz {priceJoinForCompletion}{multiEan}where poz.TrE_TrNId = d.TrN_TrNID {priceCondForCompletion}FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
  ) 
from CDN.TraNag d
left join CDN.DokDefinicje def on def.DDf_DDfID = d.TrN_DDfId  
where d.TrN_NumerPelny=@number and d.TrN_MagZrdId=@magazyn and d.TrN_Bufor=0 and d.TrN_Anulowany=0 ";
                // The single-document path has no root element. Its top node is PrivovioDocument,
                // which the post-processing below relies on.
                sqlOrderBy = "order by d.TrN_TrNID FOR XML path('PrivovioDocument')";
            }
            // The list query returns document headers only. ContentDocType is INCOMPLETE for types
            // 308 and 309 when TrN_ZwroconoCalaIlosc is 2, and NONE otherwise.
            if (key.ToUpper() == "" || key.ToUpper() == "ANYNUMBER" || key.ToUpper() == "CONTRACTOR" || key.ToUpper() == "DATE")
            {
                sqlFrom = $@"
select
  case d.TrN_TypDokumentu
     when 301 then 'FZ'
	 when 302 then 'FS'  --FA	
	 when 305 then 'PA'
	 when 306 then 'WZ'
	 when 307 then 'PZ'     
     when 308 then 'ZK'  --RO
	 when 309 then 'ZD'
     else 'NONE'
  end as DocType,    
  case 
    when d.TrN_TypDokumentu in (308, 309) and d.TrN_ZwroconoCalaIlosc = 2 then 'INCOMPLETE'
    else 'NONE'
  end as ContentDocType,
--  case
--     when d.TrN_TypDokumentu in (308) then TrN_StatusInt -- RO
--     when d.TrN_TypDokumentu in (307, 309) then isnull(d.TrN_FaId, 0) -- PZ ZD
--     else 1
--  end as ok,
  d.TrN_Bufor,   
  d.TrN_TrNID,      
  d.TrN_DDfId,
  d.TrN_TypDokumentu,     
  d.TrN_Anulowany,
  d.TrN_DataDok as [Date], 
  d.TrN_RazemBrutto as Brutto,         
  d.TrN_MagZrdId as WarehouseId, 
  'False' as IsDocUpdateInWarehouse,
  d.TrN_NumerPelny as number,       
  d.TrN_PodNazwa1 as ContractorName,
  d.TrN_PodMiasto + ' ul.' + TrN_PodUlica + ' ' + TrN_PodNrDomu as ContractorCity,
  d.TrN_PodNipE as ContractorNIP,
  (SELECT COUNT(*) from CDN.TraElem el where el.TrE_TrNId = d.TrN_TrNID) as ProductsCount  
from CDN.TraNag d
left join CDN.DokDefinicje def on def.DDf_DDfID = d.TrN_DDfId ";
                // List results come newest first by id under a PrivovioDocuments root, with one
                // PrivovioDocumentItems element each.
                sqlOrderBy = "order by d.TrN_TrNID desc FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments') ";
                // Limits the list to active definitions of the classes chosen in Initialize, the
                // given warehouse, non-buffered and non-cancelled documents, and the listed kinds.
                // It also applies status and linked-document conditions.
                sqlWhere = $@"
where def.DDf_Klasa in ({documentsFilter})  
and def.DDf_Nieaktywna = 0   
and d.TrN_MagZrdId=@magazyn
and d.TrN_Bufor=0
and d.TrN_Anulowany=0 
and (d.TrN_StatusInt=0 or d.TrN_ZwroconoCalaIlosc in (1,2))
and (isnull(d.TrN_FaId, 0)=0 or (d.TrN_TypDokumentu = 309 and d.TrN_ZwroconoCalaIlosc in (1,2))) 
and d.TrN_Rodzaj in (301000, 302000, 302008, 302100, 305000, 305008, 306000, 306008, 307000, 307010, 308000, 309000) ";
            }     

            switch (key.ToUpper())
            {
                case "CONTRACTOR":
                    sqlWhere += "and d.TrN_PodNazwa1 like @name ";
                    break;
                case "ANYNUMBER":
                    sqlWhere += "and d.TrN_NumerPelny like @number ";
                    break;
                case "DATE":
                    // The date becomes yyyy-mm-dd through style 126 and then loses its dashes. The
                    // string comparison therefore needs the argument in yyyyMMdd form.
                    sqlWhere += "and replace(convert(varchar(10),  d.TrN_DataDok, 126), '-', '') >= @date ";
                    break;
            }

            using (SqlCommand cmd = new SqlCommand(sqlFrom + sqlWhere + sqlOrderBy, sqlConn))
            {
                // The warehouse is bound as the parsed integer, not the original string.
                cmd.Parameters.AddWithValue("@magazyn", magId);
                if (isSalesPriceForCompletion)
                {
                    cmd.Parameters.AddWithValue("@salesPrice", salesPriceDefinition ?? "");
                }
                switch (key.ToUpper())
                {
                    case "SHOW":
                        cmd.Parameters.AddWithValue("@number", val);
                        break;
                    case "NUMBER":
                        cmd.Parameters.AddWithValue("@number", val);
                        break;
                    case "SUPERNUMBER":
                        cmd.Parameters.AddWithValue("@number", val);
                        break;
                    case "ANYNUMBER":
                        // AnyNumber is a prefix match; for example, "FS/1" becomes "FS/1%".
                        cmd.Parameters.AddWithValue("@number", val + "%");
                        break;
                    case "CONTRACTOR":
                        cmd.Parameters.AddWithValue("@name", "%" + val + "%");
                        break;
                    case "DATE":
                        cmd.Parameters.AddWithValue("@date", val);
                        break;
                }
                // Unlike the other readers, this query has no try block, so SQL errors reach the
                // caller of GetDocuments.
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        while (dr.Read())
                        {
                            sb.Append(dr[0]);
                        }

                        string xml = sb.ToString();
                        if (!string.IsNullOrEmpty(xml))
                        {
                            xmlDoc.LoadXml(xml);
                        }
                    }
                }
            }
            
            int cnt = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getDocuments) ilość zwróconych pozycji:{0}", cnt));

            // Numbers are normalised before parsing by removing spaces and turning commas into
            // dots; for example, "1 234,50" parses as 1234.50.
            var info = new NumberFormatInfo()
            {
                NumberDecimalSeparator = "."
            };

            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                // Positions sharing a product id and EAN are merged, with quantities summed and
                // the highest price kept. Example: two rows of 7;A with quantities 2 and 3 and
                // prices 10 and 12 become one row with 5.00 and 12.00.
                if (isMany)
                {
                    // sumowanie ilości, wybranie najwyższej ceny
                    XmlElement descNode = xmlDoc["PrivovioDocument"];
                    XmlNodeList nodeList = descNode.SelectNodes("PrivovioProducts");
                    Dictionary<string, Temp1> prodDict = new Dictionary<string, Temp1>();
                    foreach (XmlNode chNode in nodeList)
                    {
                        string chId = chNode["Id"].FirstChild.Value;
                        string chEan = chNode["EAN"].FirstChild.Value;
                        XmlNode chQnt = chNode["Quantity"].FirstChild;
                        decimal quantityDecimal = default(decimal);
                        XmlNode chPrice = chNode["Price"].FirstChild;
                        decimal priceDecimal = default(decimal);

                        // A node whose quantity or price fails to parse adds nothing to the
                        // totals; only the quantity text is logged.
                        if (decimal.TryParse(chQnt.Value.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, info, out quantityDecimal) &&
                            decimal.TryParse(chPrice.Value.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, info, out priceDecimal))
                        {
                            // katalizator id_ean
                            string cata = $"{chId};{chEan}";
                            if (prodDict.ContainsKey(cata))
                            {
                                prodDict[cata].quantity += quantityDecimal;

                                if (prodDict[cata].price < priceDecimal)
                                {
                                    prodDict[cata].price = priceDecimal;
                                }
                            }
                            else
                            {
                                prodDict.Add(cata, new Temp1() { quantity = quantityDecimal, price = priceDecimal });
                            }
                        }
                        else
                        {
                            Logger.DefaultLogger.Log($"błąd quantity decimal parse {chQnt.Value}");
                        }
                    }

                    // The totals are written back to every node with that key, formatted with two
                    // decimals and a dot.
                    foreach (XmlNode chNode in nodeList)
                    {
                        string chId = chNode["Id"].FirstChild.Value;
                        string chEan = chNode["EAN"].FirstChild.Value;
                        string cata = $"{chId};{chEan}";
                        if (prodDict.ContainsKey(cata))
                        {
                            chNode["Quantity"].FirstChild.Value = prodDict[cata].quantity.ToString("0.00").Replace(',', '.');
                            chNode["Price"].FirstChild.Value = prodDict[cata].price.ToString("0.00").Replace(',', '.');
                        }
                    }

                    List<string> idsAdded = new List<string>();
                    // Walking backwards keeps the last node of each Id;EAN key in document order
                    // and removes the earlier duplicates.
                    for (int i = nodeList.Count-1; i >=0; i--)
                    {
                        string chId = nodeList[i]["Id"].FirstChild.Value;
                        string chEan = nodeList[i]["EAN"].FirstChild.Value;
                        string cata = $"{chId};{chEan}";
                        if (!idsAdded.Contains(cata))
                        {
                            idsAdded.Add(cata);
                        }
                        else
                        {
                            nodeList[i].ParentNode.RemoveChild(nodeList[i]);
                        }
                    }

                    // This count of distinct Id;EAN keys is replaced later by the final node
                    // count.
                    descNode["ProductsCount"].FirstChild.Value = idsAdded.Count().ToString();
                }
            }
            
            // isMany can only be true after the NUMBER, SHOW or SUPERNUMBER branch. It assumes a
            // single PrivovioDocument root with EID and EAN children.
            if (isMany)
            {
                // The second pass collapses the remaining rows to one per product id. It records
                // that product's EANs so they can be joined in Description.
                XmlNodeList nodeList = xmlDoc["PrivovioDocument"].SelectNodes("PrivovioProducts");
                Dictionary<string, string> eanadd = new Dictionary<string, string>();
                foreach (XmlNode chNode in nodeList)
                {
                    string chId = chNode["Id"].FirstChild.Value;
                    string chEan = chNode["EAN"].FirstChild.Value;
                    if (eanadd.ContainsKey(chId))
                    {
                        eanadd[chId] += "|" + chEan;
                    }
                    else
                    {
                        eanadd.Add(chId, chEan);
                    }
                }
                foreach (XmlNode chNode in nodeList)
                {
                    string chId = chNode["Id"].FirstChild.Value;
                    // Example: product 7 with EANs A and B gets Description "A|B", and its Barcode
                    // gets the ", *" marker. completeDocument strips that marker again.
                    chNode["Description"].FirstChild.Value = eanadd[chId];
                    if(eanadd[chId].Split(new char[] { '|' }).Count() > 1)
                    {
                        chNode["Barcode"].FirstChild.Value += ", *";
                    }
                }

                List<string> idsAdded = new List<string>();
                // As before, the last node for each product id is kept and earlier ones are
                // removed.
                for (int i = nodeList.Count-1; i >=0; i--)
                {
                    string chId = nodeList[i]["Id"].FirstChild.Value;
                    if (!idsAdded.Contains(chId))
                    {
                        idsAdded.Add(chId);
                    }
                    else
                    {
                        nodeList[i].ParentNode.RemoveChild(nodeList[i]);
                    }
                }
            }
            
            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                XmlElement _descNode = xmlDoc["PrivovioDocument"];
                XmlNodeList _nodeList = _descNode.SelectNodes("PrivovioProducts");
                // ProductsCount is set to the number of position nodes left after any merging.
                _descNode["ProductsCount"].FirstChild.Value = _nodeList.Count.ToString();

                // Lowers each position's quantity by the amount already issued against this
                // document. Any exception is only logged, and the document is returned with the
                // changes made so far.
                try
                {
                    XmlElement descNode = xmlDoc["PrivovioDocument"];
                    XmlNode optimaIdNode = descNode["TrN_TrNID"].FirstChild;
                    int optimaId = 0;
                    if (int.TryParse(optimaIdNode.Value, out optimaId))
                    {
                        // Holds the quantity already issued per product id, read from the stored
                        // procedure for this document. A repeated product id adds its issued
                        // quantity to the one already stored.
                        Dictionary<string, string> defPositionDictionary = new Dictionary<string, string>();

                        using (SqlCommand cmdGetDefinePositions = new SqlCommand())
                        {
                            cmdGetDefinePositions.Connection = sqlConn;
                            cmdGetDefinePositions.CommandType = CommandType.StoredProcedure;
                            cmdGetDefinePositions.CommandText = "CDN.PobierzTraElem";
                            // The stored procedure is called with the document's own id and
                            // returns rows with product ids and issued quantities.
                            cmdGetDefinePositions.Parameters.AddWithValue("@TrnOrgId", optimaId);
                            using (SqlDataReader dr = cmdGetDefinePositions.ExecuteReader())
                            {
                                if (dr != null)
                                {
                                    while (dr.Read())
                                    {
                                        string TrE_Twrid = dr["TrE_Twrid"].ToString();
                                        string Tre_IloscWydana = dr["Tre_IloscWydana"].ToString().Replace(" ", "").Replace(',', '.');

                                        if (defPositionDictionary.ContainsKey(TrE_Twrid))
                                        {
                                            // Issued quantities are summed per product id; for
                                            // example, rows of 2 and 3 for the same id store "5".
                                            // If either value fails to parse, the new raw text
                                            // replaces the stored one.
                                            decimal prevIlosc, curIlosc;
                                            if (decimal.TryParse(defPositionDictionary[TrE_Twrid], NumberStyles.Any, info, out prevIlosc) &&
                                                decimal.TryParse(Tre_IloscWydana, NumberStyles.Any, info, out curIlosc))
                                            {
                                                Tre_IloscWydana = (prevIlosc + curIlosc).ToString(info);
                                            }
                                            defPositionDictionary[TrE_Twrid] = Tre_IloscWydana;
                                        }
                                        else
                                        {
                                            defPositionDictionary.Add(TrE_Twrid, Tre_IloscWydana);
                                        }

                                        Logger.DefaultLogger.Log($"dokument powiązany: TrN_TrNID={optimaId}, TrE_TwrId={TrE_Twrid}, Tre_iloscW={Tre_IloscWydana}");
                                    }
                                }
                            }
                        }

                        if (defPositionDictionary.Count > 0)
                        {
                            foreach (XmlNode docPos in descNode.SelectNodes("PrivovioProducts"))
                            {
                                string docPosId = docPos["Id"].FirstChild.Value;

                                if (defPositionDictionary.Keys.Contains(docPosId))
                                {
                                    string posValUsing = defPositionDictionary[docPosId];
                                    decimal posValUsingDecimal = default(decimal);
                                    if (decimal.TryParse(posValUsing.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, info, out posValUsingDecimal))
                                    {
                                        // Only a positive issued amount changes the quantity. For
                                        // example, a Quantity of 10.00 with 4 issued becomes 6.00.
                                        if (posValUsingDecimal > 0)
                                        {
                                            XmlNode chQnt = docPos["Quantity"].FirstChild;
                                            decimal quantityDecimal = default(decimal);
                                            if (decimal.TryParse(chQnt.Value.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, info, out quantityDecimal))
                                            {
                                                decimal toComplete = quantityDecimal - posValUsingDecimal;
                                                chQnt.Value = toComplete.ToString("0.00").Replace(',', '.');
                                            }
                                            else
                                            {
                                                Logger.DefaultLogger.Log($"błąd quantity decimal parse {chQnt.Value}");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.DefaultLogger.Log($"błąd wydano decimal parse {posValUsing}");
                                    }
                                }
                                else
                                {
                                    // Positions with no issued rows keep their full quantity; only
                                    // the product id is logged.
                                    Logger.DefaultLogger.Log($"nie znaleziono TrE_TwrId={docPosId}");
                                }
                            }
                        }
                        else
                        {
                            Logger.DefaultLogger.Log("brak pozycji");
                        }
                    }
                    else
                    {
                        Logger.DefaultLogger.Log("błąd konwersji TrN_TrNID");
                    }
                }
                catch(Exception ex)
                {
                    Logger.DefaultLogger.Log($"ERPOptimaPlugin Error: {ex.Message}");
                }
            }            

            return xmlDoc;
        }

        /// <summary>
        /// Key and arg default to empty, which lists every active contractor ordered by name.
        /// </summary>
        private XmlDocument getXmlContractors(string key = "", string arg = "")
        {
            XmlDocument xmlDoc = new XmlDocument();
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd otwarcia bazy");
                xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDoc;
            }       

            string sqlWhat;
            string sqlWhere;
            string sqlOrderBy;

            sqlWhat = "select ";
            // With a non-empty argument, Idx holds the position of the first match and is used as
            // the first sort key. For example, "ab" gives 1 for "abc" and 2 for "xab", so "abc"
            // comes first.
            if (key.ToUpper() == "NAME" && arg != "")
            {
                sqlWhat = "select CHARINDEX(@strname, K.Knt_Nazwa1 + K.Knt_Nazwa2) as Idx, ";
            }
            if (key.ToUpper() == "SYMBOL" && arg != "")
            {
                sqlWhat = "select CHARINDEX(@strname, K.Knt_Kod) as Idx, ";
            }
            sqlWhat += "K.Knt_Kod as ContractorIdInWarehouse, K.Knt_Nazwa1 + K.Knt_Nazwa2 as Name, K.Knt_Kod as Symbol, K.Knt_Nip as NIP, K.Knt_Miasto + ' ul.' + K.Knt_Ulica + ' ' + K.Knt_NrDomu as Address from CDN.Kontrahenci K ";
            // Only contractors not marked inactive are returned.
            sqlWhere = "where K.Knt_Nieaktywny = 0 ";

            switch (key)
            {
                case "NAME":
                    sqlWhere += "and K.Knt_Nazwa1 + K.Knt_Nazwa2 like @name ";
                    // An empty argument sorts by name alone, because the Idx column is not
                    // selected in that case.
                    sqlOrderBy = arg == "" ? "order by K.Knt_Nazwa1 FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" : "order by Idx, K.Knt_Nazwa1 FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                case "SYMBOL":
                    sqlWhere += "and K.Knt_Kod like @symbol ";
                    sqlOrderBy = arg == "" ? "order by K.Knt_Kod FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" : "order by Idx, K.Knt_Kod FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                case "NIP":
                    sqlWhere += "and K.Knt_Nip like @nip ";
                    sqlOrderBy = "order by K.Knt_Nip FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                default:
                    sqlOrderBy = "order by K.Knt_Nazwa1 FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
            }

            using (SqlCommand cmd = new SqlCommand(sqlWhat + sqlWhere + sqlOrderBy, sqlConn))
            {
                if (key.ToUpper() == "NAME" && arg != "")
                {
                    cmd.Parameters.AddWithValue("@strname", arg);
                }
                if (key.ToUpper() == "SYMBOL" && arg != "")
                {
                    cmd.Parameters.AddWithValue("@strname", arg);
                }
                switch (key)
                {                    
                    case "NAME":
                        cmd.Parameters.AddWithValue("@name", "%" + arg + "%");
                        break;
                    case "SYMBOL":
                        cmd.Parameters.AddWithValue("@symbol", "%" + arg + "%");
                        break;
                    case "NIP":
                        // NIP is a prefix match, while name and symbol match any substring.
                        cmd.Parameters.AddWithValue("@nip", arg + "%");
                        break;
                }   
                
                try
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (dr.Read())
                            {
                                sb.Append(dr[0]);
                            }

                            string xml = sb.ToString();
                            if (!string.IsNullOrEmpty(xml))
                            {
                                xmlDoc.LoadXml(xml);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Query errors are logged with the SQL text, and the document that is returned
                    // stays empty.
                    Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                    Logger.DefaultLogger.Log(cmd.CommandText);
                }
            }
                       
            int cnt = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getContractors) ilość zwróconych pozycji:{0}", cnt));

            return xmlDoc;
        }

        private XmlDocument getXmlWarehouses(string name = "")
        {
            XmlDocument xmlDoc = new XmlDocument();
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd otwarcia bazy");
                xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDoc;
            }
            
            // Only active warehouses of types 1 and 4 are listed, each with its id and name.
            using (SqlCommand cmd = new SqlCommand(
                $@"SELECT 
                                    Mag_MagId as Id,
                                    Mag_Nazwa as Name
                                from CDN.Magazyny where Mag_NieAktywny = 0 and (Mag_Typ = 1 or Mag_Typ = 4)  
                                ORDER BY Mag_MagId FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')",
                    sqlConn))
            {
                // ExecuteXmlReader streams the FOR XML result. Read moves to the first node, and
                // Load builds the document from there; no result leaves the document empty.
                using (XmlReader r = cmd.ExecuteXmlReader())
                {
                    if (r.Read())
                    {
                        // This reader has no try block, so SQL errors reach the caller of
                        // GetWarehouses.
                        xmlDoc.Load(r);
                    }
                }
            }
            
            int cnt = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getWarehouses) ilość zwróconych pozycji:{0}", cnt));
            return xmlDoc;
        }
        
        /// <summary>
        /// privovio is either "PRIVOVIO" or starts with a document type name before the first dot,
        /// for example "FZ.x" gives FZ. A name that cannot be parsed leaves NONE without any error.
        /// </summary>
        private XmlDocument getXmlProducts(string privovio, string key = "", string val1 = "", string val2 = "")
        {
            DocumentTypes docType = DocumentTypes.NONE;
            try
            {
                if (privovio.ToUpper() != "PRIVOVIO")
                {
                    privovio = privovio.Split(new char[] { '.' })[0];
                    // Enum.Parse is case-sensitive here, so "fz.x" fails and docType stays NONE. A
                    // null privovio also throws inside the try and ends as NONE.
                    docType = (DocumentTypes)System.Enum.Parse(typeof(Privovio.Model.DocumentTypes), privovio);
                }
            }
            catch
            {

            }

            XmlDocument xmlDoc = new XmlDocument();

            var keys = new List<string>() { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMEAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" };
            // The check passes when the upper-cased key occurs inside at least one listed entry;
            // the empty key used by GetProducts matches the empty entry.
            if (!keys.Any(k => k.Contains(key.ToUpper())))
            {
                Logger.DefaultLogger.Log($"ERPOptimaPlugin error: Błędny argument /{key}");
                xmlDoc.LoadXml("<error>Błędny argument url</error>");
                return xmlDoc;
            }

            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("ERPOptimaPlugin error: Błąd otwarcia bazy");
                xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDoc;
            }

            // By default, Price is the gross sales price: VAT is added unless PriceType is 2. For
            // example, 100 at 23 gives 100 + 100 * 23 / 100 = 123.
            string sellPriceHeader =
                "max(case " +
                "               when cc.ListPriceName = @salesPrice then " +
                "               case " +
                "                 when cc.PriceType <> 2 then cc.Amount + (cc.Amount * p.vat/100) " +
                "		                 else cc.Amount " +
                "               end " +
                "	                   else 0 " +
                "                 end) as Price, ";

            string descPriceHeader = "'CenySprz.brutto' as WhatPrices, ";
            // For FZ, FC, PA, PZ and RI documents, Price is instead the net purchase price. VAT is
            // removed unless PriceType is 1, so 123 at 23 gives 123 / 1.23 = 100, and WhatPrices
            // labels which price was chosen.
            switch (docType)
            {
                case DocumentTypes.FZ:
                case DocumentTypes.FC:
                case DocumentTypes.PA:
                case DocumentTypes.PZ:
                case DocumentTypes.RI:
                    sellPriceHeader =
                                "max(case " +
                                "        when cc.ListPriceName = @purchasePrice then " +
                                "        case " +
                                "          when cc.PriceType <> 1 then cc.Amount / (1 + p.vat / 100) " +
                                "		                  else cc.Amount " +
                                "        end " +
                                "	                    else 0 " +
                                "      end) as Price, ";
                    descPriceHeader = "'CenyZak.netto' as WhatPrices, ";
                    break;
            }

            // With a warehouse key, stock and reservations are restricted to @mag. Without one,
            // stock covers all warehouses and reservations count rows with any warehouse id.
            string whC = key.ToUpper().Contains("WAREHOUSE") ? "and TwZ_MagId = @mag " : "";
            string whCp2 = key.ToUpper().Contains("WAREHOUSE") ? "and TwI_MagId = @mag " : "and boo.TwI_MagId is not null ";

            // Builds one Note for each warehouse in the form "warehouse name|quantity unit". With
            // reservations enabled, the quantity is the stock minus today's reservations in that
            // warehouse.
            string cond = isStockReservation ?
                    $@"
(select mg.Mag_Nazwa + '|' + Str(isnull(sum(z2.TwZ_Ilosc), 0) - 
	(select isnull(sum(boo.TwI_Rezerwacje), 0) from CDN.TwrIlosci boo where boo.TwI_TwrId = p.Id and convert(varchar, boo.TwI_Data, 23) = convert(varchar, GETDATE(), 23) and boo.TwI_MagId = mgg.Mag_MagId), 10, 2) + ' ' + p.Jm 
 from CDN.TwrZasoby z2 
 left join CDN.Magazyny mg on mg.Mag_MagId = z2.TwZ_MagId 
 where z2.TwZ_TwrId = p.Id and mg.Mag_MagId = mgg.Mag_MagId 
 group by mg.Mag_Nazwa 
 FOR XML path('Note'), ELEMENTS, TYPE)," :
                    @"
(select mg.Mag_Nazwa + '|' + Str(isnull(sum(z2.TwZ_Ilosc), 0), 10, 2) + ' ' + p.Jm 
 from CDN.TwrZasoby z2 
 left join CDN.Magazyny mg on mg.Mag_MagId = z2.TwZ_MagId 
 where z2.TwZ_TwrId = p.Id and mg.Mag_MagId = mgg.Mag_MagId 
 group by mg.Mag_Nazwa 
 FOR XML path('Note'), ELEMENTS, TYPE),";

            // The Info block for warehouse @mag lists stock, today's reservations, this year's and
            // the last twelve months' sales value and quantity, and the three stock lots with
            // their days in stock. Sales count only non-buffered positions of types 302 and 305.
            string anyInfo = $@"
(select {cond}
  
  (select 
    '{(isStockReservation ? "plus" : "w tym")} rezerwacje|' + str(sum(TwI_Rezerwacje), 10, 2) + ' ' + p.Jm
  FROM CDN.TwrIlosci where TwI_TwrId = p.Id and TwI_MagId = mgg.Mag_MagId and convert(varchar, TwI_Data, 23) = convert(varchar, GETDATE(), 23)
  FOR XML path('Note'), ELEMENTS, TYPE),

  (select 
     'Sprzedaż ' + Str(YEAR(GETDATE()), 4) + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5
   join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and YEAR(GETDATE()) = YEAR(TrE_DataDok)
   FOR XML path('Note'), ELEMENTS, TYPE),

  (select 
     'Sprzedaż 12m:' + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5
   join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and dateadd(year, -1, getdate()) <= TrE_DataDok
   FOR XML path('Note'), ELEMENTS, TYPE),

  (select top 3 
     Str(datediff(day, h.TwZ_Data, getdate()), 4) + ' dni zalegania od:' + convert(varchar, h.TwZ_Data, 104) + '|' + Str(h.TwZ_Ilosc, 10, 2) + ' ' + p.Jm 
   from CDN.TwrZasoby h 
   where h.TwZ_TwrId = p.Id and h.TwZ_MagId = mgg.Mag_MagId 
   FOR XML path('Note'), ELEMENTS, TYPE)

from CDN.Magazyny mgg where mgg.Mag_MagId = @mag 
FOR XML path('Info'), ELEMENTS, TYPE), ";

            string anyInfoGlobal = "";

            // Without a warehouse key, the same notes are produced for every warehouse, because
            // the outer select drops the @mag filter. With a warehouse key, the @mag block is used
            // only when @mag is bound.
            if (!key.ToUpper().Contains("WAREHOUSE"))
            {
                anyInfoGlobal = $@"
(select {cond}
 
  (select 
    '{(isStockReservation ? "plus" : "w tym")} rezerwacje|' + str(sum(TwI_Rezerwacje), 10, 2) + ' ' + p.Jm
  FROM CDN.TwrIlosci where TwI_TwrId = p.Id and TwI_MagId = mgg.Mag_MagId and convert(varchar, TwI_Data, 23) = convert(varchar, GETDATE(), 23)
  FOR XML path('Note'), ELEMENTS, TYPE),

  (select 
     'Sprzedaż ' + Str(YEAR(GETDATE()), 4) + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5
   join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and YEAR(GETDATE()) = YEAR(TrE_DataDok)
   FOR XML path('Note'), ELEMENTS, TYPE),

  (select 
     'Sprzedaż 12m:' + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5
   join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and dateadd(year, -1, getdate()) <= TrE_DataDok
   FOR XML path('Note'), ELEMENTS, TYPE),

  (select top 3 
     Str(datediff(day, h.TwZ_Data, getdate()), 4) + ' dni zalegania od:' + convert(varchar, h.TwZ_Data, 104) + '|' + Str(h.TwZ_Ilosc, 10, 2) + ' ' + p.Jm 
   from CDN.TwrZasoby h 
   where h.TwZ_TwrId = p.Id and h.TwZ_MagId = mgg.Mag_MagId 
   FOR XML path('Note'), ELEMENTS, TYPE)

 from CDN.Magazyny mgg 
 FOR XML path('Info'), ELEMENTS, TYPE), ";
             }
            else if(customizationCode == "8711658146")
            {
                // For this customization code, warehouse-filtered searches include the
                // single-warehouse info notes whatever the document type.
                anyInfoGlobal = anyInfo;
            }
            else if (docType == DocumentTypes.NONE)
            {
                // With a warehouse key and no parsed document type, the single-warehouse info
                // notes are also included.
                anyInfoGlobal = anyInfo; // dla urządzenia web
            }
            else
            {
                anyInfoGlobal = "";
            }            

            // idx is 0 by default; it turns into a match position only for name or symbol searches
            // with a non-empty value.
            string sqlWhat = @"select 0 as idx, ";
            string sqlWhere = "where 1=1 ";

            // Filters are chosen by substring, so combined keys such as WAREHOUSE+FROMNAME pick up
            // the name filter as well.
            if (key.ToUpper().Contains("FROMNAME"))
            {
                sqlWhere += "and t.Twr_Nazwa like @name ";
            }
            if (key.ToUpper().Contains("SYMBOL"))
            {
                sqlWhere += "and t.Twr_Kod like @symbol ";
            }
            if (key.ToUpper().Contains("EAN"))
            {
                // FROMEAN keys use LIKE with a trailing %, for a prefix match. EAN keys need the
                // barcode to match exactly.
                if (key.ToUpper() == "FROMEAN" || key.ToUpper() == "WAREHOUSE+FROMEAN")
                {
                    sqlWhere += "and k.TwE_EAN like @ean ";
                }
                else
                {
                    sqlWhere += "and k.TwE_EAN = @ean ";
                }
            }

            if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
            {
                sqlWhat = @"select CHARINDEX(@strname, p.Name) as idx, ";
            }
            else
            {
                if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
                {
                    sqlWhat = @"select CHARINDEX(@strname, p.Symbol) as idx, ";
                }
            }

            // WarehouseState is the summed stock of the product. With reservations enabled,
            // today's reservations are subtracted, each part filtered by warehouse as chosen
            // above.
            string condPrepare = isStockReservation ? 
                $@"
((select sum(z.TwZ_Ilosc) from CDN.TwrZasoby z where z.TwZ_TwrId = t.Twr_TwrId {whC}) -
 (select isnull(sum(boo.TwI_Rezerwacje), 0) from CDN.TwrIlosci boo where boo.TwI_TwrId = t.Twr_TwrId and convert(varchar, boo.TwI_Data, 23) = convert(varchar, GETDATE(), 23) {whCp2})
) as WarehouseState " : 
                $@"
(select sum(z.TwZ_Ilosc) from CDN.TwrZasoby z where z.TwZ_TwrId = t.Twr_TwrId {whC}) as WarehouseState ";

            // The inner query p gives one row per barcode in TwrEan. The outer query joins the
            // purchase and sales price lists and takes max per group, so each barcode row carries
            // both prices. IsAdditionalBarcode is False only for the default EAN.
            string sqlGroups = sqlWhat + anyInfoGlobal + @"
	p.Name, 
    p.Id,
	p.Barcode,
	p.Description,
	case p.MainEan 
      when 1 then 'False'
      else 'True'
    end as IsAdditionalBarcode,
	p.Jm,
	p.QuantityTimes,
    case
      when (select count(ta.TwA_TwAId) from CDN.TwrAtrybuty ta where ta.TwA_SrUId IS NULL AND ta.TwA_SrRId IS NULL AND ta.TwA_SrZId IS NULL AND ta.TwA_TwrID = p.Id) > 0 then 'True'
      else 'False'
    end as IsProductBatch,
	p.Symbol,
	p.Vat,
	isnull(p.WarehouseState, 0) as WarehouseState, " + 
        sellPriceHeader + 
        descPriceHeader + 
        $@"	
    
	max(
	case 
	  when cc.ListPriceName = @purchasePrice then 
	  case
	    when cc.PriceType <> 1 then cc.Amount / (1 + p.vat/100)
		else cc.Amount
	  end	  
	  else 0
	end) as PriceZak,

	max(	
	case 
	  when cc.ListPriceName = @salesPrice then
	  case
	    when cc.PriceType <> 2 then cc.Amount + (cc.Amount * p.vat/100)
		else cc.Amount
	  end
	  else 0
	end) as PriceSp	
from

(select
  t.Twr_TwrId as Id,
  t.Twr_Nazwa as [Name],
  t.Twr_Kod as Symbol,
  case k.TwE_Domyslny
    when 1 then gr.TwG_Kod
    else t.Twr_EAN
  end as [Description],
  k.TwE_EAN as Barcode,
  k.TwE_Domyslny as MainEan,
  k.TwE_JM as Jm,
  (select isnull(j.TwJZ_JMPrzelicznikL, 0) from CDN.TwrJMZ j where t.Twr_TwrId = j.TwJZ_TwrId and j.TwJZ_JM = k.TwE_JM) as QuantityTimes,
  t.Twr_Stawka as Vat, {condPrepare} 
from CDN.TwrEan k
left join CDN.Towary t on t.Twr_TwrId = k.TwE_TwrId  
left join CDN.TwrGrupy gr on gr.TwG_TwGID = t.Twr_TwGGIDNumer {sqlWhere}) p
left join 
(
   select 
     dc.DfC_Nazwa as ListPriceName,
	 c.TwC_Wartosc as Amount, 
	 c.TwC_Typ as PriceType, 
	 c.TwC_TwrID 
   from CDN.TwrCeny c
   left join CDN.DefCeny dc on dc.DfC_DfCId = c.TwC_TwCNumer 
   where  dc.DfC_Nazwa = @purchasePrice or dc.DfC_Nazwa = @salesPrice
) cc on cc.TwC_TwrID = p.Id 
group by
    p.Id,
    p.Name, 
	p.Barcode,
	p.Description,
	p.MainEan,
	p.Jm,
	p.QuantityTimes,
	p.Symbol,
	p.Vat,
	p.WarehouseState
";
            // Without a non-empty name or symbol search, products are ordered by name under a
            // PrivovioProduct root.
            string sqlOrderBy = "order by p.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";

            if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
            {
                sqlOrderBy = "order by idx, p.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            }
            else
            {
                if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
                {
                    sqlOrderBy = "order by idx, p.Symbol FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                }
            }
            
            using (SqlCommand cmd = new SqlCommand(sqlGroups + sqlOrderBy, sqlConn))
            {
                // The command timeout is raised to 120 seconds, because the info subqueries run
                // for every product row.
                cmd.CommandTimeout = 120;
                cmd.Parameters.AddWithValue("@purchasePrice", purchasePriceDefinition ?? "");
                cmd.Parameters.AddWithValue("@salesPrice", salesPriceDefinition ?? "");
                // @strname is bound under the same non-empty conditions that add CHARINDEX to the
                // select list, so the parameter and its use always appear together.
                if (key.ToUpper() == "FROMNAME" || key.ToUpper() == "SYMBOL")
                {
                    if(val1 != "")
                        cmd.Parameters.AddWithValue("@strname", val1);
                }
                if (key.ToUpper() == "WAREHOUSE+FROMNAME" || key.ToUpper() == "WAREHOUSE+SYMBOL")
                {
                    if (val2 != "")
                        cmd.Parameters.AddWithValue("@strname", val2);
                }

                // Each key binds only the parameters its filters reference; the empty key binds
                // only the two price list names.
                switch (key.ToUpper())
                {
                    case "FROMNAME":
                        cmd.Parameters.AddWithValue("@name", "%" + val1 + "%");
                        break;
                    case "SYMBOL":
                        cmd.Parameters.AddWithValue("@symbol", "%" + val1 + "%");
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
                    case "WAREHOUSE+FROMEAN":
                        cmd.Parameters.AddWithValue("@mag", val1);
                        cmd.Parameters.AddWithValue("@ean", val2 + "%");
                        break;
                    case "WAREHOUSE+FROMNAME":
                        cmd.Parameters.AddWithValue("@mag", val1);
                        cmd.Parameters.AddWithValue("@name", "%" + val2 + "%");
                        break;
                    case "WAREHOUSE+SYMBOL":
                        cmd.Parameters.AddWithValue("@mag", val1);
                        cmd.Parameters.AddWithValue("@symbol", "%" + val2 + "%");
                        break;
                    default:                        
                        break;
                }
                
                try
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (dr.Read())
                            {
                                sb.Append(dr[0]);
                            }

                            string xml = sb.ToString();
                            if (!string.IsNullOrEmpty(xml))
                            {
                                xmlDoc.LoadXml(xml);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                    Logger.DefaultLogger.Log(cmd.CommandText);
                    // On any query or parse error, the result is replaced with an error document,
                    // so the caller never gets a partly built product list.
                    xmlDoc.LoadXml("<error>Niedozwolony znak ASCII w produkcie - patrz logi</error>");
                }
            }

            // Counts the PrivovioProducts items under the root; an empty or error document gives 0
            // or 1.
            int cnt = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(String.Format("ERPOptimaPlugin(getProducts) ilość zwróconych pozycji:{0}", cnt));
            return xmlDoc;
        }
    }
}
