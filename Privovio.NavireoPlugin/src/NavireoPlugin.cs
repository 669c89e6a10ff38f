/*
 * Serves a warehouse-scanner service from an ERP's SQL database and COM objects. Product,
 * warehouse, contractor and document requests become SQL that returns FOR XML text, which is
 * loaded into an XmlDocument, or into an error element when a check or query fails. Creating,
 * completing or confirming a document stores the request in privovioDok, starts an STA worker
 * thread that drives the COM objects, and waits on syncEvent for it to report through
 * ThreadProcResult and ThreadProcResultStr. Initialize must run first, because it fills the static
 * connection, moniker file and settings that every later call shares, and each query and document
 * operation holds the instance lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privovio.CommonLib;
using Privovio.Model;
using System.Runtime.InteropServices;
using InsERT;
using System.Data.SqlClient;
using System.Xml;
using System.Data;
using System.Threading;
using Unity;
using Unity.Lifetime;
namespace Privovio.NavireoPlugin
{
    #region NavireoPlugin
    /// <summary>
    /// Implements the base and warehouse plugin interfaces. Most public members are one-line
    /// wrappers: they pick a search key and pass their arguments to getXmlProducts,
    /// getXmlDocuments, getXmlContractors or getXmlWarehouses, which build and run the SQL. The
    /// class is COM-visible, and the PluginName attribute carries the name Navireo. The connection
    /// and settings are static and shared by every instance. The lock, the wait event and the
    /// document being processed belong to each instance.
    /// </summary>
    [ComVisible(true)]
    [PluginName("Navireo")]
    public class NavireoPlugin : IBasePlugin, IWarehousePlugin
    {
        #region constructor
        /// <summary>
        /// The static constructor registers the plugin as a container-controlled singleton, so
        /// Instance always resolves the same object.
        /// </summary>
        static NavireoPlugin()
        {
            ContainerFactory.DIContainer.RegisterType<NavireoPlugin>(new ContainerControlledLifetimeManager());
        }
        /// <summary>
        /// Resolves through the container, which hands back the one instance it manages. An object
        /// made with new instead shares the static connection and settings, but it has its own lock
        /// and event, so its calls are not serialized with those of the container's instance.
        /// </summary>
        public static NavireoPlugin Instance
        {
            get
            {
                return ContainerFactory.DIContainer.Resolve<NavireoPlugin>();
            }
        }

        public NavireoPlugin()
        {
            // A fresh instance starts in Registered, since the state cannot yet be Working when the
            // constructor runs.
            if(PluginState!= PluginStateEnum.Working) PluginState = PluginStateEnum.Registered;
        }
        #endregion
        #region Interface IBasePlugin
        #region properties

        /// <summary>
        /// Moves from Registered (constructor) to Working (Initialize) to NotInitialized
        /// (Finalize). Because the setter is private, only these three places change it. None of
        /// the query or document methods check it before they run.
        /// </summary>
        public PluginStateEnum PluginState { get; private set; }
        #endregion
        #region Interface methods
        /// <summary>
        /// Has to run before any query or document call, because the connection string, moniker
        /// file, price definition, custom field number and status filter it stores are static and
        /// read by every later method. Calling it again overwrites them for every instance and
        /// clears the cached price column. If the current connection is still open, isDBopen keeps
        /// that connection and does not apply the new string.
        /// </summary>
        public void Initialize(ConfigSettings config)
        {
            // The state stays Working after this method returns; it is not set to Registered here.
            PluginState = PluginStateEnum.Working;
            //dane do połączenia z bazą Sfery
            customizationCode = config.CustomizationCode;

            // The decoded string, built from the public number and the configured connection
            // string, is what isDBopen uses to open sqlConn. The PassDecode object is disposed as
            // soon as the string is obtained.
            using (PassDecode passDecode = new PassDecode())
            {
                sqlConnString = passDecode.GetSqlConnString(config.PublicNumber,config.ConnectionString);
            }
            // Each worker thread reads this path and binds the ERP's main COM object from it with
            // Marshal.BindToMoniker.
            iqaFile = config.IqaFile;
            // The sales price definition is a price name. On its first run, getXmlProducts
            // compares it with the ten price names in tw_Parametr to choose which gross price
            // column Price and PriceSp read.
            priceDef = config.SalesPriceDefinition;
            // Cleared so that the custom field name is read from the database again. That happens
            // either during the price lookup in getXmlProducts or before a single-document query
            // in getXmlDocuments.
            poleWlasneNameDef = "";
            int nrPolaWlasnegoInt = 0;
            Int32.TryParse(config.NrPW, out nrPolaWlasnegoInt);
            // Custom field numbers outside 0–8 fall back to 0, meaning no field. A value that
            // fails to parse also ends up as 0.
            if ((nrPolaWlasnegoInt < 0) || (nrPolaWlasnegoInt > 8))
            {
                nrPolaWlasnegoInt = 0;
            }
            nrPolaWlasnegoDef = nrPolaWlasnegoInt;
            // Resetting these statics forces the price column and custom field name to be looked
            // up again on the next product query.
            priceDefNr = "1";
            isGetSalesPriceDefinition = false;

            List<int> docFilters = new List<int>();

            // Each of the 8 positions enables one document status. Positions 0–3 map to statuses
            // 0–3, and positions 4–7 map to 5–8, so status 4 is never included. For example,
            // "10011000" gives "0,3,5". A string of any other length leaves the filter empty, and
            // document lists are then not limited by status.
            if (config.DocumentsFilter.Length == 8)
            {
                if (config.DocumentsFilter[0] == '1') docFilters.Add(0);
                if (config.DocumentsFilter[1] == '1') docFilters.Add(1);
                if (config.DocumentsFilter[2] == '1') docFilters.Add(2);
                if (config.DocumentsFilter[3] == '1') docFilters.Add(3);
                if (config.DocumentsFilter[4] == '1') docFilters.Add(5);
                if (config.DocumentsFilter[5] == '1') docFilters.Add(6);
                if (config.DocumentsFilter[6] == '1') docFilters.Add(7);
                if (config.DocumentsFilter[7] == '1') docFilters.Add(8);
            }
            // Joining an empty list gives an empty string, which getXmlDocuments treats as no
            // status filter. A null DocumentsFilter would already have thrown at the Length check
            // above.
            documentsFilter = string.Join(",", docFilters);
            // The connection opened here is stored in the static sqlConn, which all later queries
            // share. An open failure throws out of Initialize.
            if (isDBopen())
            {
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = config.ConnectionString;
            }
            Logger.DefaultLogger.Log(String.Format("Navireo Initialize plugin: {0}",iqaFile));
        }
        /// <summary>
        /// Only marks the plugin as not initialized. The static connection, the cached price column
        /// and the other settings stay in place, so later queries still run with them.
        /// </summary>
        public void Finalize()
        {
            PluginState = PluginStateEnum.NotInitialized;
        }
        /// <summary>
        /// The privovio argument names a document type such as PZ or FS, or is PRIVOVIO.
        /// getXmlProducts uses it only to choose which price goes into Price and WhatPrices. With
        /// no key, every product that has a primary barcode and is not blocked is listed.
        /// </summary>
        public object GetProducts(string privovio)
        {
            return this.getXmlProducts(privovio);
        }
        public object GetProductsByFromName(string privovio, string name)
        {
            return this.getXmlProducts(privovio,"FROMNAME",name);
        }
        /// <summary>
        /// Sends the same FROMNAME key as GetProductsByFromName, so the name argument is matched
        /// anywhere in product names.
        /// </summary>
        public object GetProductsByLocation(string privovio, string name)
        {
            return getXmlProducts(privovio, "FROMNAME", name);
        }
        public object GetProductsBySymbol(string privovio, string symbol)
        {
            return this.getXmlProducts(privovio, "SYMBOL", symbol);
        }
        /// <summary>
        /// FROMEAN matches barcodes that start with the given text, while EAN below must equal the
        /// whole barcode.
        /// </summary>
        public object GetProductsByFromEan(string privovio, string ean)
        {
            return this.getXmlProducts(privovio, "FROMEAN", ean);
        }
        public object GetProductsByEan(string privovio, string ean)
        {
            return this.getXmlProducts(privovio, "EAN", ean);
        }
        /// <summary>
        /// The id is compared with the warehouse column Mag. Because the key contains WAREHOUSE,
        /// the per-warehouse Info block is left out of each product.
        /// </summary>
        public object GetProductsByWarehouse(string privovio, string id)
        {
            return this.getXmlProducts(privovio, "WAREHOUSE", id);
        }
        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
            return this.getXmlProducts(privovio,"WAREHOUSE+EAN", id,ean);
        }
        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            // The contractor argument is not used, so this returns the same result as the overload
            // without it.
            return this.getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }
        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {
            return this.getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id,name);
        }
        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {
            return this.getXmlProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol);
        }
        public object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr)
        {
            // The contractor argument is not used here either.
            return this.getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name);
        }
        public object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr)
        {
            return this.getXmlProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol);
        }
        /// <summary>
        /// The empty key lists one warehouse's documents, limited to the handled types and the
        /// configured status filter. A magazynId that does not parse as an integer of 0 or more
        /// returns the URL argument error instead.
        /// </summary>
        public object GetDocuments(string magazynId)
        {
            return this.getXmlDocuments("", "", magazynId);
        }
        /// <summary>
        /// Number, SuperNumber, Show and ShowIC all become exact lookups of the full document
        /// number within the warehouse, and each returns the document with its positions embedded.
        /// The info argument is not passed on.
        /// </summary>
        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {
            return this.getXmlDocuments("Number",number, magazynId);
        }
        public object GetDocumentsBySuperNumber(string number, string magazynId, string info)
        {
            return this.getXmlDocuments("SuperNumber", number, magazynId);
        }
        public object GetDocumentsByShow(string number, string magazynId, string info)
        {
            return this.getXmlDocuments("Show", number, magazynId);
        }
        public object GetDocumentsByShowIC(string number, string magazynId, string info)
        {
            return this.getXmlDocuments("SHOW", number, magazynId);
        }
        /// <summary>
        /// AnyNumber looks for the text anywhere in the full number, and AnyNumberOryg does the
        /// same on the original-number column. Both return a list without positions.
        /// </summary>
        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            return this.getXmlDocuments("AnyNumber", number, magazynId);
        }
        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            return this.getXmlDocuments("AnyNumberOryg", number, magazynId);
        }
        /// <summary>
        /// The number argument carries a date as eight digits in yyyymmdd order. Documents issued
        /// on or after that day are listed.
        /// </summary>
        public object GetDocumentsByDate(string number, string magazynId)
        {
            return this.getXmlDocuments("Date", number, magazynId);
        }
        /// <summary>
        /// Contractor matches the text anywhere in the payer's full name, taken from the main
        /// address row.
        /// </summary>
        public object GetDocumentsByContractor(string number, string magazynId)
        {
            return this.getXmlDocuments("Contractor", number, magazynId);
        }
        /// <summary>
        /// The returned dictionary has exactly one entry. It is keyed OK, holding the result text,
        /// or ERROR, holding a message or timeOut.
        /// </summary>
        public Dictionary<string, string> CompleteDocument(object ob)
        {
            return this.completeSubiektGTDocument(ob);
        }

        /// <summary>
        /// Only documents whose ContentDocType is NEW are accepted. The result is a one-entry
        /// dictionary keyed OK, holding the new full number, or ERROR.
        /// </summary>
        public Dictionary<string,string> SetDocument(object ob)
        {
            return this.setSubiektGTDocument(ob);
        }
        public Dictionary<string, string> EditDocument(object ob)
        {
            return null;
        }
        /// <summary>
        /// Each read of this property runs a new query that lists all contractors except one-off
        /// ones.
        /// </summary>
        public object GetContractors
        {
            get
            {
                return this.getXmlContractors();
            }
        }
        /// <summary>
        /// The name search matches the text anywhere in the full name. Rows where the text appears
        /// earlier sort first.
        /// </summary>
        public object GetContractorsByName(string name, string typ)
        {
            return this.getXmlContractors("NAME", name);
        }
        public object GetContractorsBySymbol(string symbol, string typ)
        {
            // The symbol is searched against the contractor name, as with the name search.
            return this.getXmlContractors("NAME", symbol);
        }
        /// <summary>
        /// The NIP search is a prefix match against the NIP with dashes and spaces removed.
        /// </summary>
        public object GetContractorsByNip(string nip, string typ)
        {
            return this.getXmlContractors("NIP", nip);
        }
        public object GetWarehouses
        {
            get
            {
                return this.getXmlWarehouses();
            }
        }

        /// <summary>
        /// Looks the barcode up both as a primary barcode and as an additional barcode.
        /// </summary>
        public Byte[] GetProductImage(string ean)
        {
            return this.getProductImage(ean);            
        }
        public Dictionary<string,string> GetInfo(string val1, string val2)
        {
            return new Dictionary<string, string>();
        }
        public WorkSettings GetWorkSettings()
        {
            lock (thisLock)
            {
                // This plugin returns no work context; callers always receive an error result.
                return new WorkSettings() { isError = true, Error = "Brak dla Navireo kontekstu pracy" };
            }
        }
        public object GetProductBatch(string prodId, string batchSignature)
        {
            return null;
        }
        public object GetProductBatchAttr(string prodId)
        {
            return null;
        }
        /// <summary>
        /// The names come from the DocumentTypes enum, so a value added to the enum appears here
        /// unless it is removed below. The list is built fresh on each read.
        /// </summary>
        public List<string> GetAllowedDocumentTypes
        {
            get
            {
                lock (thisLock)
                {
                    // All DocumentTypes values are allowed except NONE and the types removed
                    // below.
                    var possibleDocumentTypes = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();
                    possibleDocumentTypes.RemoveAll(d => d == DocumentTypes.NONE.ToString());
                    possibleDocumentTypes.RemoveAll(d => d == DocumentTypes.PC.ToString());
                    possibleDocumentTypes.RemoveAll(d => d == DocumentTypes.MW.ToString());
                    possibleDocumentTypes.RemoveAll(d => d == DocumentTypes.MP.ToString());
                    possibleDocumentTypes.RemoveAll(d => d == DocumentTypes.MMW.ToString());
                    possibleDocumentTypes.RemoveAll(d => d == DocumentTypes.MMP.ToString());
                    possibleDocumentTypes.RemoveAll(d => d == DocumentTypes.PWP.ToString());
                    Logger.DefaultLogger.Log(String.Format("NavireoPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}",possibleDocumentTypes.Count));
                    return possibleDocumentTypes;

                }
            }
        }

        #endregion
        #endregion

        #region privates
        #region fields
        /// <summary>
        /// Holds the text a worker reports back: the document number or success text when it
        /// succeeds, the error message otherwise. It is reset to empty before each worker starts.
        /// </summary>
        private string ThreadProcResultStr = "";
        /// <summary>
        /// A worker sets this to true only at the end of a successful run. The waiting method reads
        /// it after syncEvent has been signalled.
        /// </summary>
        private bool ThreadProcResult = false;
        /// <summary>
        /// Serializes every database query and document operation on this instance. The worker
        /// threads do not take the lock themselves; they run while the starting method holds it.
        /// </summary>
        private object thisLock = new object();
        /// <summary>
        /// Starts unsignalled. A worker sets it when it finishes, and the successful WaitOne in the
        /// waiting method consumes that signal, which resets the event automatically.
        /// </summary>
        private AutoResetEvent syncEvent = new AutoResetEvent(false);
        private SqlConnectionStringBuilder connectionBuilder;
        #endregion
        #region properties
        /// <summary>
        /// Static, so every instance shares one connection. isDBopen opens it or replaces it, while
        /// getProductImage and getContractorId use it as it stands.
        /// </summary>
        private static SqlConnection sqlConn { get; set; }
        private static string sqlConnString { get; set; }
        /// <summary>
        /// Comma-separated status numbers, for example 1,2, or empty for no status filter. The text
        /// is placed directly into an IN list in the document queries.
        /// </summary>
        private static string documentsFilter { get; set; }
        private static string priceDef { get; set; }
        /// <summary>
        /// Custom field number from 1 to 8, or 0 when no field is configured. It selects
        /// twp_Nazwa&lt;n&gt; for the field name and tw_Pole&lt;n&gt; for the value.
        /// </summary>
        private static int nrPolaWlasnegoDef { get; set; }
        /// <summary>
        /// Price column suffix from 1 to 10. The first product query chooses it, and later calls
        /// reuse it.
        /// </summary>
        private static string priceDefNr { get; set; }
        /// <summary>
        /// True once the price lookup has run. It also tells getXmlDocuments that the custom field
        /// name has already been read and cached.
        /// </summary>
        private static bool isGetSalesPriceDefinition { get; set; }
        private static string iqaFile { get; set; }
        private static string poleWlasneNameDef { get; set; }
        private static string customizationCode { get; set; }
        /// <summary>
        /// The document being created or completed. It is set under the lock just before a worker
        /// starts, and the worker thread reads it while the calling thread waits.
        /// </summary>
        private PrivovioDocument privovioDok;
        #endregion
        #region getData
        /// <summary>
        /// Returns true at once when the shared connection is open. Otherwise it creates and opens
        /// a new one. Open throws when it fails, so the exception reaches the caller rather than a
        /// false result.
        /// </summary>
        private bool isDBopen()
        {
            // The existing connection is reused while it is open. Otherwise a new one replaces it,
            // using the connection string decoded in Initialize.
            if (sqlConn != null)
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    return true;
                }
            }
            sqlConn = new SqlConnection(sqlConnString);
            sqlConn.Open();
            return (sqlConn.State == ConnectionState.Open);
        }
        /// <summary>
        /// The name argument is not used, so every warehouse is returned, ordered by id.
        /// </summary>
        private XmlDocument getXmlWarehouses(string name = "")
        {
            lock (thisLock)
            {
                XmlDocument xDoc = new XmlDocument();
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("NavireoPlugin error: Błąd otwarcia bazy");
                    xDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return xDoc;
                }
                // Lists every row of sl_Magazyn. FOR XML PATH turns each warehouse into a
                // PrivovioWarehouseItems element with Id and Name children, all under the single
                // root named in the query.
                string baseSQL = @"SELECT 
                                    mag_Id as Id,
                                    mag_Nazwa as Name
                                from sl_Magazyn ";
                string wherePart = "";

               
                //to na koniec kwerendy        
                string suffixSQL = @"ORDER BY mag_Id FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')";
                using (SqlCommand command = new SqlCommand(baseSQL + wherePart + suffixSQL, sqlConn))
                {
                    // An empty result leaves xDoc with no nodes, and the count logged below is
                    // then 0.
                    using (XmlReader xmlReader = command.ExecuteXmlReader())
                    {
                        // Read moves the reader onto the first node. When the query returns
                        // nothing, Read returns false and Load is skipped, leaving xDoc empty.
                        if (xmlReader.Read())
                        {
                            xDoc.Load(xmlReader);
                        }
                    }
                }
                // The count is the number of children under the root element, or 0 for an empty
                // document.
                int elements = xDoc.ChildNodes.Count > 0 ? xDoc.ChildNodes[0].ChildNodes.Count : xDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("NavireoPlugin: ilość zwróconych pozycji:{0}", elements));
                return xDoc;
            }
        }  
        /// <summary>
        /// Builds and runs the product query. The key chooses the filter. For single keys, val1 is
        /// the search text; for WAREHOUSE+ keys, val1 is the warehouse id and val2 is the search
        /// text. The result has one PrivovioProducts element per product and barcode, or an error
        /// element when the key is rejected, the database cannot be opened or the query fails.
        /// </summary>
        private XmlDocument getXmlProducts(string privovio, string key = "", string val1 = "", string val2 = "")
        {
            lock (thisLock)
            {
                // Enum.Parse is case-sensitive. A type name in the wrong case, an unknown name or
                // a null argument throws, is caught, and leaves NONE, which keeps the default
                // price. PRIVOVIO in any case skips parsing altogether.
                DocumentTypes privovioType = DocumentTypes.NONE;
                try
                {
                    if (privovio.ToUpper() != "PRIVOVIO")
                    {
                        privovioType = (DocumentTypes)Enum.Parse(typeof(DocumentTypes), privovio);
                    }
                }
                catch
                {

                }
                XmlDocument xDoc = new XmlDocument();

                // A key passes when it appears inside any listed entry, not only when it equals
                // one, so a fragment such as "WARE" or an empty key is also accepted here; the
                // empty key leaves the query with no filter and lists every product.
                if (!new List<string>() { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" }.Any(k => k.Contains(key.ToUpper())))
                {
                    Logger.DefaultLogger.Log(String.Format("NavireoPlugin error: Błędny argument /{0}", key));
                    xDoc.LoadXml("<error>Błędny argument url</error>");
                    return xDoc;
                }

                // The key is checked before the database, so an invalid key is reported even when
                // the connection cannot be opened.
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("NavireoPlugin error: Błąd otwarcia bazy");
                    xDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return xDoc;
                }



                // On the first call, nrPW starts at 1 and the block below may replace it. Later
                // calls reuse the cached column number and skip the lookup query.
                string nrPW = isGetSalesPriceDefinition ? priceDefNr : "1";
                if (!isGetSalesPriceDefinition)
                {
                    // A custom field number of 0 means none is configured, so the pw column is not
                    // selected and not read.
                    string additiveString = nrPolaWlasnegoDef == 0 ? "" : String.Format(", twp_Nazwa{0} as pw", nrPolaWlasnegoDef);
                    // Reads the one row of tw_Parametr. Each cN column is 1 when the Nth price
                    // name equals the configured definition. For example, when only the third name
                    // matches, c3 is 1 and the others are 0, so nrPW becomes 3.
                    using (SqlCommand sqlCommand = new SqlCommand(
                        String.Format(@"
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
from tw_Parametr", additiveString), sqlConn))
                    {
                        // The definition is passed as a parameter. A null definition becomes an
                        // empty string, which matches only empty price names.
                        sqlCommand.Parameters.AddWithValue("@priceDef", priceDef ?? "");
                        using (SqlDataReader reader = sqlCommand.ExecuteReader())
                        {

                            if (reader.Read())
                            {
                                // The pw column exists in the query only when a custom field
                                // number is set, so it is read under the same condition.
                                if (nrPolaWlasnegoDef != 0)
                                {
                                    poleWlasneNameDef = reader["pw"].ToString();

                                }
                                // The first price column whose name equals the configured sales
                                // price definition wins, and the loop stops there. If no column
                                // matches, nrPW keeps its starting value "1", so the first gross
                                // price is used.
                                for (int index = 1; index <= 10; index++)
                                {
                                    bool mark = false;
                                    switch (index)
                                    {
                                        case 1:
                                            mark = reader["c1"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "1";
                                            }
                                            break;
                                        case 2:
                                            mark = reader["c2"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "2";
                                            }
                                            break;
                                        case 3:
                                            mark = reader["c3"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "3";
                                            }
                                            break;
                                        case 4:
                                            mark = reader["c4"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "4";
                                            }
                                            break;
                                        case 5:
                                            mark = reader["c5"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "5";
                                            }
                                            break;
                                        case 6:
                                            mark = reader["c6"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "6";
                                            }
                                            break;
                                        case 7:
                                            mark = reader["c7"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "7";
                                            }
                                            break;
                                        case 8:
                                            mark = reader["c8"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "8";
                                            }
                                            break;
                                        case 9:
                                            mark = reader["c9"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "9";
                                            }
                                            break;
                                        case 10:
                                            mark = reader["c10"].ToString() == "1";
                                            if (mark)
                                            {
                                                nrPW = "10";
                                            }
                                            break;
                                    }
                                    if (mark)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                // From here on the chosen price column and custom field name are cached in static
                // properties for every later call. The lookup above runs only once per process,
                // even if the lookup found no match.
                isGetSalesPriceDefinition = true;
                priceDefNr = nrPW;
                // nrPW selects the gross price column by number; for example, nrPW "3" reads
                // CenaEwid.tc_CenaBrutto3.
                string price = String.Format(@"CAST(CenaEwid.tc_CenaBrutto{0} AS DECIMAL(8, 2)) as Price, ", nrPW);
                // WhatPrices is a literal column that tells the client which price Price holds. It
                // stays an empty string unless one of the document types below sets it.
                string whatPrices = "'' as WhatPrices, ";
                // Purchase-side and stock documents show the net purchase price (tc_CenaNetto0),
                // and sales-side documents show the selected gross sales price. Any other type,
                // including NONE, keeps the default gross price with an empty WhatPrices.
                switch (privovioType)
                {
                    // For these types Price reads tc_CenaNetto0, which is the same column as
                    // PriceZak.
                    case DocumentTypes.PZ:
                    case DocumentTypes.FZ:
                    case DocumentTypes.PW:
                    case DocumentTypes.INW:
                    case DocumentTypes.ZD:
                    case DocumentTypes.MM:
                        price = @"CAST(CenaEwid.tc_CenaNetto0 AS DECIMAL(8, 2)) as Price, ";
                        whatPrices = "'CenyZak.netto' as WhatPrices, ";
                        break;
                    // For these types Price equals PriceSp, since both read the selected gross
                    // column.
                    case DocumentTypes.RW:
                    case DocumentTypes.WZ:
                    case DocumentTypes.FS:
                    case DocumentTypes.ZK:
                    case DocumentTypes.MP:
                    case DocumentTypes.PA:


                        price = String.Format(@"CAST(CenaEwid.tc_CenaBrutto{0} AS DECIMAL(8, 2)) as Price, ", nrPW);
                        whatPrices = "'CenySprz.brutto' as WhatPrices, ";
                        break;
                }

                string sql4 = "";
                // The per-warehouse Info block (stock, reserved, min/max for each warehouse) is
                // built only when no warehouse filter is given, because a filtered result already
                // belongs to a single warehouse.
                if (!key.ToUpper().Contains("WAREHOUSE"))
                {
                    // For each warehouse, Info gets up to three Note elements. The first holds the
                    // warehouse name with st_Stan and the unit, the second Zarezerwowane with
                    // st_StanRez, the third StanMin and StanMax. str(x, 10, 2) right-aligns each
                    // number in ten characters with two decimals. When a product has no tw_Stan
                    // row for a warehouse, that warehouse adds no Note.
                    sql4 = @"(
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
 FOR XML path('Info'), ELEMENTS, TYPE), ";
                }
                // When a custom field is configured, Additives reads "<field name>: <value>" from
                // tw_Pole<n>. Otherwise it is an empty string.
                string sql5 = String.IsNullOrEmpty(poleWlasneNameDef) ? "'' as Additives, " : String.Format("@pwName + ': ' + tw_Pole{0} as Additives, ", nrPolaWlasnegoDef);
                // The first half of the union lists each product under its primary barcode. The
                // second half lists it once more for every additional barcode, and
                // IsAdditionalBarcode tells them apart. Blocked products and products with no
                // primary barcode are left out of both halves.
                string sql1all = @"select 
                                      Tw.tw_Id as tID,
                                      Tw.tw_PodstKodKresk as Barcode,
                                      'False' as IsAdditionalBarcode,
                                      Tw.tw_Symbol as Symbol, 
	                                  Tw.tw_Nazwa as Name, 
                                      0 as QuantityTimes,
                                      case when isnull(jpg.zd_Id, 0) = 0 then 'False' else 'True' end as IsImage,
	                                  Stany.st_Stan - Stany.st_StanRez as WarehouseState,
									  Tw.tw_JednMiary as Jm,                                       
									  vat.vat_Stawka as Vat, 
                                      sl_Magazyn.mag_Id as Mag, " + price + whatPrices + sql5 + @"CAST(CenaEwid.tc_CenaNetto0 AS DECIMAL(8, 2)) as PriceZak,
									  CAST(CenaEwid.tc_CenaBrutto" + nrPW + @" AS DECIMAL(8, 2)) as PriceSp, 
	                                  sl_GrupaTw.grt_Nazwa as Description, 
	                                  Tw.tw_Zablokowany AS Zablokowany
                                   from tw_Cena AS CenaEwid 
                                   right outer join tw__Towar AS Tw 
                                   left outer join tw_ZdjecieTw jpg on Tw.tw_Id = jpg.zd_IdTowar
                                   left outer join sl_GrupaTw ON Tw.tw_IdGrupa = sl_GrupaTw.grt_Id ON CenaEwid.tc_IdTowar = Tw.tw_Id 
									   left outer join sl_StawkaVAT vat on vat.vat_Id = Tw.tw_IdVatSp 
                                   left outer join sl_Magazyn
									   
                                   left outer join tw_Stan AS Stany ON sl_Magazyn.mag_Id = Stany.st_MagId ON Tw.tw_Id = Stany.st_TowId
                                   where (Tw.tw_PodstKodKresk <> '') AND (Tw.tw_Zablokowany <> 1) ";
                // This half reads tw_KodKreskowy and gives one row for each additional barcode of
                // a product. Its Description is the primary barcode rather than the product group
                // name, which ties the extra barcode back to its product. A product with no
                // additional barcode adds no rows here.
                string sql2all = @"select 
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
                                      sl_Magazyn_1.mag_Id as Mag, " + price + whatPrices + sql5 + @"CAST(CenaEwid.tc_CenaNetto0 AS DECIMAL(8, 2)) as PriceZak,
									  CAST(CenaEwid.tc_CenaBrutto" + nrPW + @" AS DECIMAL(8, 2)) as PriceSp,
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
                                   where (Tw.tw_PodstKodKresk <> '') AND (Tw.tw_Zablokowany <> 1) ";
                // Starting from 1=1 lets each optional condition below be appended with a leading
                // and. The conditions filter the aliased union s, so they apply to both halves at
                // once.
                string sql3 = "where 1=1 ";
                // Keys are tested with Contains, so a combined key such as WAREHOUSE+FROMNAME adds
                // both the name condition and the warehouse condition.
                if (key.ToUpper().Contains("FROMNAME"))
                {
                    sql3 += "and s.Name like @name ";
                }
                if (key.ToUpper().Contains("SYMBOL"))
                {
                    sql3 += "and s.Symbol like @symbol ";
                }
                if (key.ToUpper().Contains("WAREHOUSE"))
                {
                    sql3 += "and s.Mag = @mag ";
                }
                // "EAN" is also contained in "FROMEAN" and "WAREHOUSE+EAN". FROMEAN is the only
                // prefix (LIKE) match, and every other EAN key matches the barcode exactly.
                if (key.ToUpper().Contains("EAN"))
                {
                    if (key.ToUpper() == "FROMEAN")
                    {
                        sql3 += "and s.Barcode like @ean ";
                    }
                    else
                    {
                        sql3 += "and s.Barcode = @ean ";
                    }
                }

                string sql4c = @"select 0 as idx, ";
                // CHARINDEX gives the position of the search text, so rows where it appears
                // earlier sort first. For example, "ab" in "abc" gets idx 1 and in "xab" gets idx
                // 2. When no search text is given, idx is 0 for all rows.
                if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
                {
                    sql4c = @"select CHARINDEX(@strname, s.Name) as idx, ";
                }
                else if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
                {
                    sql4c = @"select CHARINDEX(@strname, s.Symbol) as idx, ";
                }

                // Without search text, rows sort by name. With name or symbol text, the %text%
                // filter guarantees a CHARINDEX of at least 1, so rows sort by match position
                // first and then by name or symbol.
                string sql5c = @"order by s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
                {
                    sql5c = @"order by idx, s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                }
                else if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
                {
                    sql5c = @"order by idx, s.Symbol FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                }
                // Rows are grouped per product and barcode, and WarehouseState is summed over
                // warehouses. Without a warehouse filter this gives total free stock (stock minus
                // reserved). With a filter, only the @mag warehouse contributes.
                string sqlFinal = sql4c + sql4 + @"s.Barcode, s.Symbol, s.Name, isnull(sum(s.WarehouseState), 0) as WarehouseState, s.Price, ISNULL(s.Description, '') as Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.IsImage, s.Additives from (" + sql1all + @" union " + sql2all + @") as s " + sql3 + @"group by s.tID, s.Barcode, s.Symbol, s.Name, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.IsImage, s.Additives " + sql5c;

                // The final query selects from the union of both halves as s and applies the sql3
                // filters. It groups per product and barcode, and returns one PrivovioProducts
                // element per group under a PrivovioProduct root. UNION also drops rows that are
                // identical in both halves.
                using (SqlCommand cmd = new SqlCommand(sqlFinal, sqlConn))
                {
                    // @pwName is bound only when a custom field name is known, matching sql5,
                    // which uses the parameter only in that case.
                    if (!String.IsNullOrEmpty(poleWlasneNameDef))
                    {
                        cmd.Parameters.AddWithValue("@pwName", poleWlasneNameDef);
                    }

                    // @strname is added only under the same conditions that put
                    // CHARINDEX(@strname, …) into sql4c. The two checks have to stay in step, or
                    // the query refers to a parameter that was never supplied.
                    if ((key.ToUpper() == "FROMNAME") || (key.ToUpper() == "SYMBOL"))
                    {
                        if (val1 != "")
                        {
                            cmd.Parameters.AddWithValue("@strname", val1);
                        }
                    }

                    if ((key.ToUpper() == "WAREHOUSE+FROMNAME") || (key.ToUpper() == "WAREHOUSE+SYMBOL"))
                    {
                        if (val2 != "")
                        {
                            cmd.Parameters.AddWithValue("@strname", val2);
                        }
                    }

                    // Name and symbol searches are wrapped as %text%, which finds the text
                    // anywhere. FROMEAN becomes text% (prefix), and EAN and the warehouse id are
                    // passed unchanged.
                    switch (key.ToUpper())
                    {
                        // For example, FROMNAME with val1 "mil" binds @name as "%mil%", FROMEAN
                        // with "123" binds @ean as "123%", and WAREHOUSE+SYMBOL binds @mag from
                        // val1 and @symbol from val2.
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

                    try
                    {
                        // ExecuteReader is used here rather than ExecuteXmlReader, and column 0 of
                        // each row holds one piece of the XML text.
                        using (var xmlReader = cmd.ExecuteReader())
                        {
                            if (xmlReader != null)
                            {
                                StringBuilder sb = new StringBuilder();
                                // SQL Server may split a FOR XML result over several rows, so all
                                // rows are joined before parsing. An empty result leaves xDoc with
                                // no nodes.
                                while (xmlReader.Read())
                                {
                                    sb.Append(xmlReader[0]);

                                }
                                string xmlData = sb.ToString();
                                if (!String.IsNullOrEmpty(xmlData))
                                {
                                    xDoc.LoadXml(xmlData);
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                        Logger.DefaultLogger.Log(cmd.CommandText);
                        // Any failure while running the query or parsing its XML produces this
                        // single error element. The exception and the full command text go to the
                        // log.
                        xDoc.LoadXml("<error>Niedozwolony znak ASCII w produkcie - patrz logi</error>");
                    }
                }
                // The count is used only for the log. For an error document it is 1, because the
                // text inside the error element is its only child.
                int elems = xDoc.ChildNodes.Count > 0 ? xDoc.ChildNodes[0].ChildNodes.Count : xDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("NavireoPlugin: ilość zwróconych pozycji:{0}", elems));

                return xDoc;
            }
        }
        /// <summary>
        /// Returns the first image found for the barcode, matching a product's primary barcode or
        /// one of its additional barcodes. top 1 has no ORDER BY, so when several images match, SQL
        /// Server decides which one comes back. A null ean is sent as an empty string.
        /// </summary>
        private Byte[] getProductImage(string ean)
        {
            lock (thisLock)
            {
                Byte[] image = new byte[0];
                try
                {
                    string sql = @"
select top 1 zd_Zdjecie from
(
  select t.tw_Id as Id from tw__Towar t where t.tw_PodstKodKresk = @ean
  union
  select k.kk_IdTowar as Id from tw_KodKreskowy k where kk_Kod= @ean
) s
join tw_ZdjecieTw z on z.zd_IdTowar = s.Id";
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = sqlConn;
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@ean", ean ?? "");
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = sql;
                        // With no image, ExecuteScalar returns null and the method returns null
                        // rather than the empty array. A database error is logged and returns the
                        // empty array.
                        image = (Byte[])cmd.ExecuteScalar();
                    }
                }
                catch (Exception ex)
                {
                   Logger.DefaultLogger.Log(String.Format("Navireo: błąd pobrania hex zdjęcia {0}",ex.Message));
                }
                return image;
            }
         
        }
        /// <summary>
        /// Lists contractors as PrivovioContractorItems elements under a PrivovioContractors root.
        /// Key NAME searches the full name anywhere, key NIP does a prefix match on the normalized
        /// NIP, and any other key lists all contractors ordered by full name.
        /// </summary>
        private XmlDocument getXmlContractors(string key = "", string arg = "")
        {
            lock (thisLock)
            {
                XmlDocument xDoc = new XmlDocument();
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("NavireoPlugin error: Błąd otwarcia bazy");
                    xDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return xDoc;
                }
                string baseSQL = "select ";
                if ((key.ToUpper() == "NAME") && (arg != ""))
                {
                    baseSQL = "select CHARINDEX(@strname, A.adr_NazwaPelna) as Idx, ";
                }
                // NIP in the result has dashes and spaces removed. Address joins the city and the
                // street text, and when either part is NULL the joined value is NULL, so FOR XML
                // leaves the Address element out.
                baseSQL = baseSQL + @"K.kh_Id as ContractorIdInWarehouse, K.kh_Zablokowany, K.kh_Osoba, K.kh_Rodzaj, K.kh_Symbol as Symbol, A.adr_Id, A.adr_NazwaPelna as Name, replace(replace(A.adr_NIP, '-', ''), ' ', '') as NIP, (A.adr_Miejscowosc + ', ul.' + A.adr_Adres) as Address, A.adr_Nazwa as FName FROM kh__Kontrahent K LEFT JOIN adr__Ewid A ON K.kh_Id = A.adr_IdObiektu ";
                // One-off contractors are excluded, and each contractor appears once through its
                // main address (type 1) or, without an address row, on its own.
                string wherePart = "where K.kh_Jednorazowy = 0 AND ((A.adr_Id is NULL) OR (A.adr_TypAdresu = 1)) ";
                // This switch compares the key as given, while the Idx test above uses ToUpper.
                // The callers in this class pass upper-case keys, so the two agree.
                switch (key)
                {
                    case "NAME":
                        wherePart += "and A.adr_NazwaPelna like @name ";
                        if (arg != "")
                        {
                            // With search text, rows sort by Idx, the position of the text in the
                            // full name, and then by the name itself.
                            wherePart += "order by Idx, A.adr_NazwaPelna FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                            break;
                        }

                        // A name search with empty text has no Idx column, so it falls back to the
                        // plain ordering by name.
                        goto default;
                       
                    case "NIP":
                        // NIP matching ignores dashes and spaces in the stored value and is a
                        // prefix match on the given text.
                        wherePart += "and replace(replace(A.adr_NIP, '-', ''), ' ', '') like @nip ";
                        // Ordering uses the stored NIP, including any dashes and spaces it
                        // contains.
                        wherePart += "order by A.adr_NIP FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                        break;
                    default:
                        wherePart += "order by A.adr_NazwaPelna FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                        break;
                }
                string sql = baseSQL + wherePart;
                using (SqlCommand cmd = new SqlCommand(sql, sqlConn))
                {
                    if ((key.ToUpper() == "NAME") && (arg != ""))
                    {
                        cmd.Parameters.AddWithValue("@strname", arg);
                    }

                    switch (key)
                    {
                        case "NAME":
                            // The name is wrapped as %arg%. An empty arg gives %% and matches
                            // every contractor whose full name is not NULL.
                            cmd.Parameters.AddWithValue("@name", "%" + arg + "%");
                            break;
                        case "NIP":
                            // For example, arg 123 becomes 123% and matches every normalized NIP
                            // that starts with those digits.
                            cmd.Parameters.AddWithValue("@nip", arg + "%");
                            break;
                    }

                    // Unlike getXmlProducts, this method has no catch around the query, so a
                    // database error propagates to the caller.
                    using (var xmlReader = cmd.ExecuteReader())
                    {
                        if (xmlReader != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (xmlReader.Read())
                            {
                                sb.Append(xmlReader[0]);

                            }
                            string xmlData = sb.ToString();
                            if (!String.IsNullOrEmpty(xmlData))
                            {
                                xDoc.LoadXml(xmlData);
                            }

                        }
                    }
                }
                int elements = xDoc.ChildNodes.Count > 0 ? xDoc.ChildNodes[0].ChildNodes.Count : xDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("NavireoPlugin: ilość zwróconych pozycji:{0}", elements));
                return xDoc;
            }
        }
        /// <summary>
        /// Runs one of two document queries. NUMBER, SHOW and SUPERNUMBER return one document by
        /// exact number, with its positions embedded. The empty key, ANYNUMBER, ANYNUMBERORYG,
        /// CONTRACTOR and DATE return a list without positions under a PrivovioDocuments root.
        /// Every variant is limited to the warehouse given in magazynId.
        /// </summary>
        private XmlDocument getXmlDocuments(string key = "", string val = "", string magazynId = "-1")
        {
            lock (thisLock)
            {
                XmlDocument xDoc = new XmlDocument();
                // Unlike the product query, this one opens the database before it checks the key
                // and the warehouse id.
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("NavireoPlugin error: Błąd otwarcia bazy");
                    xDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return xDoc;
                }

                // Same substring check as for products: any fragment of a listed key, including
                // the empty key, passes.
                if (!new List<string> { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR", "DATE", "ANYNUMBERORYG" }.Any(s => s.Contains(key.ToUpper())))
                {
                    Logger.DefaultLogger.Log(String.Format("NavireoPlugin error: Błędny argument /{0}", key));
                    xDoc.LoadXml("<error>Błędny argument url</error>");
                    return xDoc;
                }
                int iMagazyn = 0;

                // The warehouse id has to parse as an integer that is 0 or greater. Anything else
                // returns the URL argument error without querying.
                if (!int.TryParse(magazynId, out iMagazyn) || iMagazyn < 0)
                {
                    Logger.DefaultLogger.Log(String.Format("NavireoPlugin error: Błędny argument: IdMagazyn= {0}", magazynId));
                    xDoc.LoadXml("<error>Błędny argument url</error>");
                    return xDoc;
                }


                string baseSQL = "";
                string wherePart = "";
                string orderSQL = "";
                string senseDocument = "";

                // Single-document lookups match the full number exactly within one warehouse and
                // embed the positions (with the custom field) as XML. "Show" and "SHOW" both land
                // here because keys are compared in upper case.
                if ((key.ToUpper() == "NUMBER") || (key.ToUpper() == "SHOW") || (key.ToUpper() == "SUPERNUMBER"))
                {
                    #region get PW
                    if (!isGetSalesPriceDefinition)
                    {
                        // The custom field name is looked up separately only when the product
                        // query has not yet run and cached it. Errors are ignored, and the field
                        // is then left out.
                        if ((poleWlasneNameDef == "") && (nrPolaWlasnegoDef > 0) && (nrPolaWlasnegoDef < 9))
                        {
                            string sql = String.Format("select top 1 twp_Nazwa{0} as pw from tw_Parametr",nrPolaWlasnegoDef);
                            try
                            {
                                using (SqlCommand cmd = new SqlCommand(sql, sqlConn))
                                {
                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        if (reader.Read())
                                        {
                                            poleWlasneNameDef = reader["pw"].ToString();
                                        }
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    #endregion
                    #region baseSQL
                    // Additives is added only to positions of types 1, 2, 15, 16 and 21 (FZ, FS,
                    // ZD, ZK and PA in the DocType mapping below). The other position branch has
                    // neither Additives nor Jm.
                    string sql5d = string.IsNullOrEmpty(poleWlasneNameDef) ? "'' as Additives, " : String.Format("@pwName + ': ' + tw__Towar.tw_Pole{0} as Additives, ", nrPolaWlasnegoDef);
                    // AllowIncomplete is True for ZD and ZK (types 15 and 16).
                    // IsDocUpdateInWarehouse is True when dok_DoDokId is NULL and the type is PZ,
                    // WZ, PW or ZK. Positions and ProductsCount come through ob_DokHanId for FZ,
                    // FS, ZD, ZK and PA and through ob_DokMagId for the rest. Both skip products
                    // whose primary barcode is empty, and types 13 and 52 never pass the WHERE
                    // clause.
                    baseSQL = @"SELECT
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
                                        tw__Towar.tw_JednMiary as Jm, " + sql5d + @"tw__Towar.tw_PodstKodKresk as Barcode 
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

                    #endregion
                    //to na koniec kwerendy
                    orderSQL = @"ORDER BY dok__Dokument.dok_Id FOR XML path('PrivovioDocument')";
                }

                // The list query selects the same header columns as the single-document query, but
                // without positions and without AllowIncomplete.
                if ((key.ToUpper() == "") || (key.ToUpper() == "ANYNUMBER") || (key.ToUpper() == "CONTRACTOR") || (key.ToUpper() == "DATE") || (key.ToUpper() == "ANYNUMBERORYG"))
                {
                    #region baseSQL
                    baseSQL = @"SELECT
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
                           left JOIN kh__Kontrahent ON dok__Dokument.dok_PlatnikId = kh__Kontrahent.kh_Id 
						   left JOIN adr__Ewid on adr__Ewid.adr_IdObiektu = kh__Kontrahent.kh_Id ";


                    //to na koniec kwerendy
                    orderSQL = @"ORDER BY dok__Dokument.dok_Id FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments')";
                    // The status filter from configuration applies only to list queries. Exact
                    // number lookups return a document whatever its status.
                    if (documentsFilter != "")
                    {
                        senseDocument = String.Format("and dok_Status in ({0}) ", documentsFilter);
                    }
                    #endregion
                }

                // Only these document types are listed. INW and RW are named in DocType but are
                // never returned by the list queries.
                string filter = @"dok_Typ in (1, 2, 9, 10, 11, 12, 15, 16, 21) ";
                filter += senseDocument;

                #region wherePart cases SQL
                // For the single-document keys no case matches and wherePart stays empty, because
                // their WHERE clause is already part of baseSQL.
                switch (key.ToUpper())
                {
                    case "":
                        // Contractor documents require the main address (type 1). Documents
                        // without a contractor (MM, PW, PA) require that no address row joined.
                        wherePart = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and " + filter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;
                    case "CONTRACTOR":
                        wherePart = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and adr__Ewid.adr_NazwaPelna like @name and " + filter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;
                    case "ANYNUMBER":
                        wherePart = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and dok__Dokument.dok_NrPelny like @number and " + filter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;
                    case "ANYNUMBERORYG":
                        wherePart = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and dok__Dokument.dok_NrPelnyOryg like @number and " + filter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;
                    case "DATE":
                        // Style 126 gives yyyy-mm-dd, and with the dashes removed it becomes an
                        // eight-digit string compared as text. @date has to use the same
                        // eight-digit form for the >= comparison to order correctly.
                        wherePart = @"where ((adr__Ewid.adr_TypAdresu = 1 and dok_Typ in (1, 2, 10, 11, 15, 16)) or (ISNULL(adr__Ewid.adr_TypAdresu, -1) = -1 and dok_Typ in (9, 12, 21))) and replace(convert(varchar(10),  dok__Dokument.dok_DataWyst, 126), '-', '') >= @date and " + filter + "and dok__Dokument.dok_MagId = @magazyn ";
                        break;
                }
                #endregion
                using (SqlCommand cmd = new SqlCommand(baseSQL + wherePart + orderSQL, sqlConn))
                {
                    // @magazyn is bound unconditionally, since every query variant compares
                    // dok_MagId with it. The value bound is the parsed integer, not the original
                    // string.
                    cmd.Parameters.AddWithValue("@magazyn", iMagazyn);
                    if (!String.IsNullOrEmpty(poleWlasneNameDef))
                    {
                        // Bound under the same test that puts @pwName into sql5d. The list queries
                        // do not refer to it.
                        cmd.Parameters.AddWithValue("@pwName", poleWlasneNameDef);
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
                            // AnyNumber, AnyNumberOryg and Contractor search for the text anywhere
                            // in the value. Number, Show and SuperNumber require an exact match.
                            cmd.Parameters.AddWithValue("@number", "%" + val + "%");
                            break;
                        case "ANYNUMBERORYG":
                            cmd.Parameters.AddWithValue("@number", "%" + val + "%");
                            break;
                        case "CONTRACTOR":
                            cmd.Parameters.AddWithValue("@name", "%" + val + "%");
                            break;
                        case "DATE":
                            cmd.Parameters.AddWithValue("@date", val);
                            break;
                    }
                    // As with products, the XML may arrive in several rows and is joined before
                    // LoadXml, and no rows leave xDoc empty. A query error here is not caught and
                    // propagates to the caller.
                    using (var xmlReader = cmd.ExecuteReader())
                    {
                        if (xmlReader != null)
                        {

                            StringBuilder sb = new StringBuilder();
                            while (xmlReader.Read())
                            {
                                sb.Append(xmlReader[0]);

                            }
                            string xmlData = sb.ToString();
                            if (!String.IsNullOrEmpty(xmlData))
                            {
                                xDoc.LoadXml(xmlData);
                            }
                        }
                    }
                }
                int elements = 0;
                // Single-document results have no root element, so the count is of top-level
                // nodes. List results are counted as children of the root.
                if ((key.ToUpper() == "NUMBER") || (key.ToUpper() == "SHOW") || (key.ToUpper() == "SUPERNUMBER"))
                {
                    elements = xDoc.ChildNodes.Count;
                }
                else
                {
                    elements = xDoc.ChildNodes.Count > 0 ? xDoc.ChildNodes[0].ChildNodes.Count : xDoc.ChildNodes.Count;
                }
                Logger.DefaultLogger.Log(String.Format("NavireoPlugin: ilość zwróconych pozycji:{0}", elements));

                return xDoc;
            }
        }
        #endregion
        #region setData
        /// <summary>
        /// Creates a new ERP document from a PrivovioDocument. The checks run in order: null,
        /// database, cast, content type, positions, warehouse. Each failure returns a one-entry
        /// ERROR dictionary. A worker is then chosen by type, INW to the stocktaking procedure and
        /// every other type to the regular one, and its outcome becomes an OK or ERROR entry.
        /// </summary>
        private Dictionary<string, string> setSubiektGTDocument(object ob)
        {
            lock (thisLock)
            {
                // The results from the worker thread travel back through these instance fields.
                // The lock held for the whole call keeps a second document operation from
                // overwriting them.
                ThreadProcResult = false;
                Dictionary<string, string> result = new Dictionary<string, string>();
                if (ob == null)
                {
                    Logger.DefaultLogger.Log("Navireo: null dokument.");
                    result.Add("ERROR", "Navireo-null dokument");
                    return result;
                }

                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("Navireo: Brak dostępu do bazy danych.");
                    result.Add("ERROR", "Navireo-brak dostępu do bazy");
                    return result;
                }

                try
                {
                    // When the object is not a PrivovioDocument, the cast throws and the error is
                    // reported as a wrong document schema.
                    privovioDok = (PrivovioDocument)ob;
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex,"Navireo");
                    result.Add("ERROR", "Navireo-zły schemat dokumentu");
                    return result;
                }
                // Only documents marked NEW can be created here; completion uses the other content
                // types.
                if (privovioDok.ContentDocType != ContentDocumentType.NEW)
                {
                    Logger.DefaultLogger.Log("Navireo: zły typ dokumentu:" + privovioDok.ContentDocType.ToString() + "; Oczekiwano typu NEW.");
                    result.Add("ERROR", "Navireo- zły typ dokumentu:" + privovioDok.ContentDocType.ToString());
                    return result;
                }

                Logger.DefaultLogger.Log(string.Format("Navireo: Tworzenie dokumentu ({0}):{1}", privovioDok.DocType, privovioDok.Number));
                if (privovioDok.PrivovioProducts == null || privovioDok.PrivovioProducts.Count == 0)
                {
                    Logger.DefaultLogger.Log("Navireo: Dokument nie zawiera pozycji.");
                    result.Add("ERROR", "Navireo-dokument nie zawiera pozycji");
                    return result;
                }
                // A warehouse id of 0 is rejected for new documents, while completion below
                // rejects only negative ids.
                if (privovioDok.WarehouseId == 0)
                {
                    Logger.DefaultLogger.Log("Navireo: Brak id magazynu.");
                    result.Add("ERROR", "Navireo-Brak id magazynu");
                    return result;
                }
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = sqlConnString;
                ThreadProcResult = false;
                ThreadProcResultStr = "";
                //wątek wieloobiegowy wybiera obiekty COM
                Thread NewSubiektDocumentThread;
                //PRIVOVIO-1220 zróżnicowanie procedury obsługi dla dokumentów handlowo-magazynowych i inwentaryzacji
                if (privovioDok.DocType == DocumentTypes.INW)
                    NewSubiektDocumentThread = new Thread(new ThreadStart(ThreadNewINWDocument));
                else
                    NewSubiektDocumentThread = new Thread(new ThreadStart(ThreadNewSubiektDocument));
                
                // The COM objects are created and used only on this dedicated STA thread. Every
                // exit path in the worker has to call syncEvent.Set, or this call waits out the
                // full timeout.
                NewSubiektDocumentThread.SetApartmentState(ApartmentState.STA);
                // Reset clears any signal left over from an earlier run, so the wait below ends
                // only when this worker signals.
                syncEvent.Reset();
                NewSubiektDocumentThread.Start();

                // The worker gets 180000 ms (3 minutes). After that it is aborted and "timeOut" is
                // returned, whatever the COM side has already saved.
                if (!syncEvent.WaitOne(180000))
                {
                    NewSubiektDocumentThread.Abort();
                    Logger.DefaultLogger.Log(String.Format("Wątek utworzenia dokumentu w Navireo został przerwany ze względu na timeout."));
                    result.Add("ERROR", "timeOut");
                    return result;
                }
                // A worker that finished but reported failure also arrives here, and its message
                // becomes the ERROR value.
                if (ThreadProcResult)
                {
                    result.Add("OK", ThreadProcResultStr);
                }
                else
                {
                    result.Add("ERROR", ThreadProcResultStr);
                }
                return result;
            }
        }
        /// <summary>
        /// Completes or confirms the existing ERP document named by privovioDok.Number. ZK and ZD
        /// go to the completion worker, and every other type goes to the confirmation worker. The
        /// checks before that mirror setSubiektGTDocument, except that ContentDocType is not
        /// checked here.
        /// </summary>
        private Dictionary<string, string> completeSubiektGTDocument(object ob)
        {
            lock (thisLock)
            {
                ThreadProcResult = false;
                Dictionary<string, string> result = new Dictionary<string, string>();
                if (ob == null)
                {
                    Logger.DefaultLogger.Log("Navireo: null dokument.");
                    result.Add("ERROR", "Navireo-null dokument");
                    return result;
                }

                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("Navireo: Brak dostępu do bazy danych.");
                    result.Add("ERROR", "Navireo-brak dostępu do bazy");
                    return result;
                }

                try
                {
                    // The cast sits inside the try, so a wrong object type is reported with the
                    // PrivovioSerwis message instead of escaping as an exception.
                    privovioDok = (PrivovioDocument)ob;
                    // ZK and ZD are completed by generating follow-up documents; every other type
                    // is only confirmed with a note.
                    string kompo = (privovioDok.DocType == DocumentTypes.ZK) || (privovioDok.DocType == DocumentTypes.ZD) ? "Kompletacja" : "Potwierdzenie";
                    Logger.DefaultLogger.Log(string.Format("Navireo: {0} dokumentu ({1}):{2}", kompo, privovioDok.DocType, privovioDok.Number));
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex,"Navireo");
                    result.Add("ERROR", "PrivovioSerwis-niewłaściwy obiekt PrivovioDocument.");
                    return result;
                }
                if (privovioDok.PrivovioProducts == null || privovioDok.PrivovioProducts.Count == 0)
                {
                    Logger.DefaultLogger.Log("Navireo: Dokument nie zawiera pozycji.");
                    result.Add("ERROR", "Navireo-dokument nie zawiera pozycji");
                    return result;
                }
                // Completion accepts warehouse id 0 and rejects only negative ids.
                if (privovioDok.WarehouseId < 0)
                {
                    Logger.DefaultLogger.Log("Navireo: Brak id magazynu.");
                    result.Add("ERROR", "Navireo-Brak id magazynu");
                    return result;
                }
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = sqlConnString;
                ThreadProcResult = false;
                ThreadProcResultStr = "";
                //wątek wieloobiegowy wybiera obiekty COM
                Thread CompleteSubiektDocumentThread;
                //PRIVOVIO-1227 zróżnicowanie procedury obsługi kompletacji i realizacji
                if (privovioDok.DocType == DocumentTypes.ZK || privovioDok.DocType == DocumentTypes.ZD)
                    CompleteSubiektDocumentThread = new Thread(new ThreadStart(ThreadKompSubiektDocument));
                else
                    CompleteSubiektDocumentThread = new Thread(new ThreadStart(ThreadConfirmationSubiektDocument));
                                
                CompleteSubiektDocumentThread.SetApartmentState(ApartmentState.STA);
                syncEvent.Reset();
                CompleteSubiektDocumentThread.Start();
                // Completion and confirmation get 120000 ms (2 minutes) before the worker is
                // aborted.
                if (!syncEvent.WaitOne(120000))
                {
                    CompleteSubiektDocumentThread.Abort();
                    Logger.DefaultLogger.Log(String.Format("Wątek utworzenia dokumentu w Navireo został przerwany ze względu na timeout."));
                    result.Add("ERROR", "timeOut");
                    return result;
                }
            
                if (ThreadProcResult)
                {
                    result.Add("OK", ThreadProcResultStr);
                }
                else
                {
                    result.Add("ERROR", ThreadProcResultStr);
                }
                return result;
            }
        }
        /// <summary>
        /// Called from the document worker when ContractorId is not numeric. It uses the shared
        /// connection directly. A query error is logged and leaves the list empty, so it ends the
        /// same way as a search that found no contractor.
        /// </summary>
        private int? getContractorId(string number)
        {
            List<int> konidList = new List<int>();
            try
            {
                SqlCommand cmdSelect = new SqlCommand(@"select 
                                    k.kh_Id 
                               from kh__Kontrahent k 
                               left join adr__Ewid a ON k.kh_Id = a.adr_IdObiektu
                               where replace(replace(a.adr_NIP, '-', ''), ' ', '') = @number", sqlConn);
                cmdSelect.Parameters.AddWithValue("@number", number);
                using (var rdr = cmdSelect.ExecuteReader())
                {

                    while (rdr.Read())
                    {
                        // The NIP is compared after removing dashes and spaces from the stored
                        // value, but the number passed in is used as given.
                        konidList.Add(Convert.ToInt32(rdr["kh_Id"].ToString()));
                    }
                }
                // Several matches are only logged here. The null result is decided after the try
                // block.
                if (konidList.Count > 1)
                {
                    Logger.DefaultLogger.Log("Navireo: Błąd wyboru kontrahenta przy tworzeniu dokumentu. Występuje wiele kontrahentów o tym samym NIP:" + number);
                    
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "Navireo: getContractorId");
            }
            // With no match the list is empty, and FirstOrDefault returns 0 rather than null. With
            // several contractors sharing the NIP, null is returned. Callers treat both 0 and null
            // as "no contractor".
            if (konidList.Count <= 1)
            {
                return konidList.FirstOrDefault();
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// procedura do zapisu dokumentu: PZ, MM, WZ, PW, RW, FZ, FS, PA, ZK, ZD
        /// </summary>
        private void ThreadNewSubiektDocument()
        {
            // Holds the full number assigned on save, which becomes the success text sent back to
            // the caller.
            string docNumber = "";
            try
            {
                InsERT.SuDokument object_suDokument = null;

                // Each worker binds its own main COM object from the moniker file on this STA
                // thread, and ends the session with Zakoncz after the save attempt.
                InsERT.Navireo  object_glownyObiektIqa = (InsERT.Navireo)Marshal.BindToMoniker(iqaFile);
                if (object_glownyObiektIqa == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono instancji Navireo z pliku startowego !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;
                }

                //przypisanie obiektu menedżera dokumentów
                InsERT.SuDokumentyManager object_MenagerDokumentow = object_glownyObiektIqa.SuDokumentyManager;
                if (object_MenagerDokumentow == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono Managera dokumentów !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;

                }
                InsERT.TowaryManager object_MenagerTowarow = object_glownyObiektIqa.TowaryManager;
                if (object_MenagerTowarow == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono Managera towarów !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;
                }

                // Setting MagazynId before the documents are added makes them belong to the
                // requested warehouse.
                object_glownyObiektIqa.MagazynId = privovioDok.WarehouseId;


                // Idodbiorcy is the contractor id, or for MM the target warehouse id, passed to
                // the COM document. It stays null for PW, MP, RW and PA when ContractorId is not
                // numeric. czyJestKontrahent is true only when ContractorId parsed as an integer.
                int? Idodbiorcy = null;
                int Idodbiorcy2 = 0;
                bool czyJestKontrahent = false;
                //PRIVOVIO-1220 zróżnicowanie procedury obsługi magazynowego zakup w celu sprzedaży
                if (!int.TryParse(privovioDok.ContractorId, out Idodbiorcy2))
                {
                    // MM needs the target warehouse id in ContractorId, so a non-numeric value
                    // stops here without trying the NIP lookup.
                    if (privovioDok.DocType == DocumentTypes.MM)
                    {
                        Logger.DefaultLogger.Log("Navireo: Brak magazynu docelowego o Id: " + privovioDok.ContractorId + " dla dokumentu typu MM");
                        ThreadProcResultStr = "Błąd odczytu magazynu docelowego z Navireo dla dokumentu typu MM.";
                        syncEvent.Set();
                        return;
                    }
                    // PW, MP, RW and PA can be created without a contractor, so a non-numeric id
                    // leaves Idodbiorcy null for them.
                    if ((privovioDok.DocType != DocumentTypes.PW) && (privovioDok.DocType != DocumentTypes.MP)
                        && (privovioDok.DocType != DocumentTypes.RW) && (privovioDok.DocType != DocumentTypes.PA))
                    {
                        Logger.DefaultLogger.Log("Navireo: Id kontrahenta nie jest wartością numeryczną: " + privovioDok.ContractorId);
                        Logger.DefaultLogger.Log("Navireo: dlatego uruchomiono procedurę szukania kontrahenta przez NIP");
                        Idodbiorcy = getContractorId(privovioDok.ContractorNIP);
                        if ((Idodbiorcy == null) || (Idodbiorcy == 0))
                        {
                            Logger.DefaultLogger.Log("Navireo: Brak kontrahenta lub inna niejednoznaczność NIP: " + privovioDok.ContractorNIP);
                            ThreadProcResultStr = "Błąd odczytu kontrahenta z Navireo";
                            syncEvent.Set();
                            return;
                        }
                    }
                }
                else
                {
                    czyJestKontrahent = true;
                    Idodbiorcy = Idodbiorcy2;
                }

                // Each type is created through its own Dodaj call, and the id goes into a
                // different property. MM uses MagazynOdbiorczyId; PZ, WZ, RW, ZK and ZD use
                // OdbiorcaId; FZ, FS and PA with a contractor use KontrahentId; PW gets none. For
                // example, an MM with WarehouseId 2 and ContractorId 7 gets sender warehouse 2 and
                // receiving warehouse 7. MM copies neither Number nor Uwagi.
                switch (privovioDok.DocType)
                {
                    case DocumentTypes.PW:
                        object_suDokument = object_MenagerDokumentow.DodajPW();
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;
                    case DocumentTypes.MM:
                        object_suDokument = object_MenagerDokumentow.DodajMM();
                        object_suDokument.MagazynNadawczyId = privovioDok.WarehouseId;
                        object_suDokument.MagazynOdbiorczyId = Idodbiorcy;
                        break;
                    case DocumentTypes.PZ:
                        object_suDokument = object_MenagerDokumentow.DodajPZ();
                        object_suDokument.OdbiorcaId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;
                    case DocumentTypes.WZ:
                        object_suDokument = object_MenagerDokumentow.DodajWZ();
                        object_suDokument.OdbiorcaId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;
                    case DocumentTypes.RW:
                        object_suDokument = object_MenagerDokumentow.DodajRW();
                        object_suDokument.OdbiorcaId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;
                    case DocumentTypes.FZ:
                        object_suDokument = object_MenagerDokumentow.DodajFZ();
                        object_suDokument.KontrahentId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;
                    case DocumentTypes.FS:
                        object_suDokument = object_MenagerDokumentow.DodajFS();
                        object_suDokument.KontrahentId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;

                    case DocumentTypes.PA:
                        // A receipt with a known contractor is created through DodajPAi and gets
                        // KontrahentId. Otherwise a plain DodajPA receipt is created with no
                        // contractor.
                        if (czyJestKontrahent)
                        {
                            object_suDokument = object_MenagerDokumentow.DodajPAi();
                        }
                        else
                        {
                            object_suDokument = object_MenagerDokumentow.DodajPA();
                        }
                        if (czyJestKontrahent) object_suDokument.KontrahentId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;

                    case DocumentTypes.ZK://PRIVOVIO-1227 zróżnicowanie obsługi kompletacji i realizacji
                        object_suDokument = object_MenagerDokumentow.DodajZK();
                        object_suDokument.OdbiorcaId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;
                    case DocumentTypes.ZD://PRIVOVIO-1227 zróżnicowanie obsługi kompletacji i realizacji
                        object_suDokument = object_MenagerDokumentow.DodajZD();
                        object_suDokument.OdbiorcaId = Idodbiorcy;
                        object_suDokument.NumerOryginalny = privovioDok.Number;
                        object_suDokument.Uwagi = privovioDok.Uwagi;
                        break;

                    // Types not listed here, such as MP, end at this point after the contractor
                    // step. INW never reaches this method, because setSubiektGTDocument sends it
                    // to ThreadNewINWDocument.
                    default:
                        Logger.DefaultLogger.Log("Navireo Sfera: Anulowanie operacji. Nieobsługiwany typ dokumentu.");
                        ThreadProcResultStr = "Nieobsługiwany typ dokumentu";
                        syncEvent.Set();
                        return;

                }
                // Positions are added to this collection. The document itself is stored by Zapisz
                // below, while new product cards are saved one by one inside the loop.
                InsERT.SuPozycje object_PozycjeDokumentu = object_suDokument.Pozycje;

                // prod keeps the barcode being processed, so the error log names the failing
                // position.
                string prod = "";
                foreach (Product p in privovioDok.PrivovioProducts)
                {
                    try
                    {
                        prod = p.Barcode;
                        // A barcode unknown to the ERP first creates a product card from the
                        // scanner data, with null texts replaced by empty strings, so the position
                        // can then be added by barcode.
                        if (!object_MenagerTowarow.Istnieje(p.Barcode))
                        {
                            InsERT.Towar ob_dodawanyTowar = object_MenagerTowarow.DodajTowar();
                            ob_dodawanyTowar.Symbol = p.Symbol != null ? p.Symbol : "";
                            ob_dodawanyTowar.Nazwa = p.Name != null ? p.Name : "";
                            ob_dodawanyTowar.KodyKreskowe.Podstawowy = p.Barcode;
                            ob_dodawanyTowar.CenaKartotekowa = p.Price;
                            ob_dodawanyTowar.Opis = p.Description != null ? p.Description : "";
                            ob_dodawanyTowar.Zapisz();
                            Logger.DefaultLogger.Log(String.Format("Navireo Sfera: Dodano nowy produkt {0}",p.Barcode));
                            // Each new product card is followed by a short pause before its
                            // barcode is used for a position.
                            Thread.Sleep(100);
                        }

                        // Positions are added by barcode, and the scanned quantity is set in the
                        // position's unit. Any failure stops the whole document before it is
                        // saved.
                        object_PozycjeDokumentu.Dodaj(p.Barcode).IloscJm = p.Quantity;
                        Logger.DefaultLogger.Log(String.Format("Navireo Sfera: Dopisano pozycję {0}",p.Barcode));
                    }
                    catch (Exception ex)
                    {
                        Logger.DefaultLogger.Log(String.Format("Navireo Sfera:Błąd dodania pozycji:{0}.{1}",prod, ex.Message));
                        ThreadProcResultStr = ex.Message;
                        syncEvent.Set();
                        return;
                    }
                }

                try
                {
                    // NumerPelny is read only after Zapisz, since the full number is assigned on
                    // save.
                    object_suDokument.Zapisz();

                    docNumber = object_suDokument.NumerPelny;
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log("Navireo Sfera: Nie zapisano dokumentu." + ex.Message);
                    ThreadProcResultStr = ex.Message;
                    try
                    {
                        // Zakoncz is attempted even after a failed save so the ERP session is
                        // closed; its own failures are ignored.
                        object_glownyObiektIqa.Zakoncz();
                    }
                    catch { }
                    syncEvent.Set();
                    return;
                }
                // After a successful save, errors from Zamknij and Zakoncz are ignored, so the
                // result depends only on Zapisz having succeeded.
                try
                {
                    object_suDokument.Zamknij();
                }
                catch
                {
                }
                try
                {
                    object_glownyObiektIqa.Zakoncz();
                }
                catch { }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("Navireo Sfera: Nie zapisano dokumentu." + ex.Message);
                ThreadProcResultStr = ex.Message;
                syncEvent.Set();
                return;
            }
            // Reached only after a successful save, and the full number becomes the OK result.
            Logger.DefaultLogger.Log(string.Format("Navireo Sfera: Zapisano dokument nr:{0}", docNumber));
            ThreadProcResultStr = docNumber;
            ThreadProcResult = true;
            syncEvent.Set();
        }
        /// <summary>
        /// procedura do zapisu dokuemntu PZ, WZ realizujących kompletacje
        /// //2020 PRIVOVIO-1227 po zmianie od wersji Sferr 2019 na zmiany w iqa należy zróżnicować realizację
        /// </summary> 
        private void ThreadKompSubiektDocument()
        {
            // Completes a ZK or ZD. It generates a WZ or PZ from the source order, saves it, and
            // appends a note to the source. For COMPLETE_MULTI it also generates a new ZK or ZD
            // from the reloaded source. docNumber collects the generated numbers for the result
            // text.
            string docNumber = "";
            try
            {
                InsERT.Navireo glownyObiektIqa = (InsERT.Navireo)Marshal.BindToMoniker(iqaFile);
                if (glownyObiektIqa == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono instancji Navireo z pliku startowego !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;
                }

                InsERT.SuDokumentyManager SuDokumentyManager = glownyObiektIqa.SuDokumentyManager;
                if (SuDokumentyManager == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono Managera dokumentów !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;

                }

                InsERT.SuDokument okwas = null;
                InsERT.SuDokument noweNO = null;

                // The source order is loaded by its full number. A WZ is generated from a ZK and a
                // PZ from a ZD, based on that order.
                okwas = SuDokumentyManager.Wczytaj(privovioDok.Number);
                noweNO = privovioDok.DocType == DocumentTypes.ZK ? SuDokumentyManager.DodajWZ() : SuDokumentyManager.DodajPZ();
                noweNO.NaPodstawie(okwas.Identyfikator);
                // The time of completion goes into both notes. For example, at 14:05 with remark
                // R, the new document's note reads "kompletacja 14:05 R", and the source gets "
                // (kompletacja 14:05 R)" appended.
                string teraz = System.DateTime.Now.ToString("HH:mm");
                string csvaluesZPlikuCSV = String.IsNullOrEmpty(privovioDok.Uwagi) ? "" : privovioDok.Uwagi;
                noweNO.Uwagi = String.Format("kompletacja {0} {1}", teraz, csvaluesZPlikuCSV);//uwaga z kolektora
                noweNO.NumerOryginalny = privovioDok.Number;//numer współbieżny
                // For COMPLETE_MULTI, the generated positions are matched to scanned products by
                // symbol. Positions not scanned get quantity 0, and scanned products absent from
                // the order are ignored.
                if (privovioDok.ContentDocType == ContentDocumentType.COMPLETE_MULTI)
                {
                    //jeśli realizacja różnicowa w dokumencie realizującym uzupełnij pozycje danymi z kolektora (ilości)
                    InsERT.SuPozycje pozycjeNoweNO = noweNO.Pozycje;

                    // Iterates the positions the ERP generated from the order, not the scanned
                    // list.
                    foreach (InsERT.SuPozycja pozNO in pozycjeNoweNO)
                    {
                        //poszukaj w kolektorze ilości pozycji o danym symbolu
                        Product privovioP = privovioDok.PrivovioProducts.Find(i => i.Symbol == (string)pozNO.TowarSymbol);
                        if (privovioP == null)
                        {
                            pozNO.IloscJm = 0;
                        }
                        else
                        {
                            pozNO.IloscJm = privovioP.Quantity;
                        }
                    }
                }
                // A failure here, or in the loading and generating steps above, jumps to the outer
                // catch.
                noweNO.Zapisz();
                try
                {
                    // If NumerPelny cannot be read, docNumber stays empty and the result text
                    // carries no number.
                    docNumber = (string) noweNO.NumerPelny;
                }
                catch
                {
                }
                //zapis historii kompletacji
                try
                {
                    // Completion history is written only when the service database is reachable,
                    // and any failure there does not affect the result.
                    if (PrivovioSerwisDBContext.IsConnectionAvail)
                    {
                        using (var scenario = new POCOScenario())
                        {
                            string realizacjaRozniceowa = (privovioDok.ContentDocType == ContentDocumentType.COMPLETE_MULTI) ? "wielostopniowa" : "jednostopniowa";
                            scenario.AddDocumentsCompletionHistory(privovioDok.Number, docNumber, realizacjaRozniceowa, "", "");
                        }
                    }
                }
                catch
                {
                }
                //PRIVOVIO - 1226 dopisz stosowny kontekst do dokumentu źródłowego
                okwas.Uwagi += String.Format(" (kompletacja {0} {1})", teraz, csvaluesZPlikuCSV);
                // The source is saved again with its appended note. This happens after the history
                // write and before either document is closed.
                okwas.Zapisz();


                try
                {
                    noweNO.Zamknij();
                    okwas.Zamknij();
                }
                catch
                {
                }
                //PRIVOVIO - 1171
                if (privovioDok.ContentDocType == ContentDocumentType.COMPLETE_MULTI)
                {
                    //po zakończeniu kompletacji utwórz inny dokument o ile są dostawy przedłożone jako różnicowe
                    okwas = SuDokumentyManager.Wczytaj(privovioDok.Number);
                    noweNO = privovioDok.DocType == DocumentTypes.ZK ? SuDokumentyManager.DodajZK() : SuDokumentyManager.DodajZD();
                    noweNO.NaPodstawie(okwas.Identyfikator);
                    noweNO.Zapisz();
                    try
                    {
                        docNumber += "; Powstał dokument różnicowy " + (string)noweNO.NumerPelny + "koniecRóżnicowy";
                    }
                    catch
                    {
                    }
                    string docNumber2 = "";
                    try
                    {
                        docNumber2 = (string) noweNO.NumerPelny;
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (PrivovioSerwisDBContext.IsConnectionAvail)
                        {
                            using (var scenario = new POCOScenario())
                            {
                                scenario.AddDocumentsCompletionHistory(privovioDok.Number, docNumber2, "różnicowy", "", "");
                            }
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        noweNO.Zamknij();
                        okwas.Zamknij();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    glownyObiektIqa.Zakoncz();
                }
                catch { }
            }
            catch (Exception ex)
            {
                // When the message contains both fragments tested below, the method does not
                // return. It falls through to the success text with whatever docNumber holds at
                // that point.
                Logger.DefaultLogger.Log("Navireo Sfera:Błąd realizacji dokumentu." + ex.Message);
                //PRIVOVIO -1224 zmiana danych w tle oznacza, że realizacja mogła już nastąpić - traktowana jest jako wykonana
                if (!(ex.Message.Contains("Dane zosta") && ex.Message.Contains("zmienione w tle")))
                {
                    ThreadProcResultStr = ex.Message;
                    syncEvent.Set();
                    return;
                }
            }
            string success = (String.Format("Nastąpiła realizacja dokumentu {0} do {1}", privovioDok.Number, docNumber));
            Logger.DefaultLogger.Log(success);
            // The "fromGT" prefix is part of the success text returned to the caller.
            ThreadProcResultStr = "fromGT" + success;
            ThreadProcResult = true;
            syncEvent.Set();
        }
        /// <summary>
        /// 2020-06 PRIVOVIO-1227 zróżnicowanie obsługi kompletacji i realizacji
        /// </summary>
        private void ThreadConfirmationSubiektDocument()
        {
            // Confirms an existing document: it loads the document by privovioDok.Number, appends
            // a note and saves. Any exception, including a document that cannot be loaded, is
            // reported with the Navireo Sfera: prefix. On success, the result text is the source
            // document number.
            try
            {
                InsERT.Navireo glownyObiektIqa = (InsERT.Navireo)Marshal.BindToMoniker(iqaFile);
                if (glownyObiektIqa == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono instancji Navireo z pliku startowego !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;
                }

                InsERT.SuDokumentyManager menagerDokumentow = glownyObiektIqa.SuDokumentyManager;
                if (menagerDokumentow == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono Managera dokumentów !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;

                }

                InsERT.SuDokument okwas = null;

                // Wczytaj receives the full number as sent by the scanner. MagazynId is not set in
                // this worker, so the lookup is not tied to WarehouseId.
                okwas = menagerDokumentow.Wczytaj(privovioDok.Number);
                
                // Confirmation changes only the note on the existing document: the scanner remark
                // if one is given, otherwise a fixed text.
                okwas.Uwagi += String.IsNullOrEmpty(privovioDok.Uwagi) ? " (Zrealizowano na kolektorze.)" : String.Format(" (Zrealizował:{0})",privovioDok.Uwagi);
                okwas.Zapisz();

                try
                {
                    okwas.Zamknij();
                }
                catch{}
                try
                {
                    glownyObiektIqa.Zakoncz();
                }
                catch { }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("Navireo Sfera:Błąd realizacji dokumentu." + ex.Message);
                ThreadProcResultStr = "Navireo Sfera: " + ex.Message;
                syncEvent.Set();
                return;
            }
            Logger.DefaultLogger.Log(string.Format("Navireo Sfera: Nastąpiła realizacja dokumentu {0}", privovioDok.Number));
            ThreadProcResultStr = privovioDok.Number;
            ThreadProcResult = true;
            syncEvent.Set();
        }
        /// <summary>
        /// PRIVOVIO-1220: procedura do zapisu dokumentu inwentaryzacji
        /// </summary>
        private void ThreadNewINWDocument()
        {
            // Creates a stocktaking document in the warehouse given by WarehouseId. Products not
            // known by barcode are created first, and each scanned product becomes a position with
            // its counted stock. The document's full number is returned.
            string docNumber = "";
            try
            {
                InsERT.Navireo glownyObiektIqa = (InsERT.Navireo)Marshal.BindToMoniker(iqaFile);
                if (glownyObiektIqa == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono instancji Navireo z pliku startowego !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;
                }

                InsERT.InwentaryzacjaManager inwManager = glownyObiektIqa.InwentaryzacjaManager;
                if (inwManager == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono Managera inwentaryzacji !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;

                }
                InsERT.TowaryManager object_MenagerTowarow = glownyObiektIqa.TowaryManager;
                if (object_MenagerTowarow == null)
                {
                    Logger.DefaultLogger.Log("Nie utworzono Managera towarów !");
                    ThreadProcResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEvent.Set();
                    return;
                }

                InsERT.IWcDokument objectIWCDokument = null;
                InsERT.IWcPozycje objetIWCPozycje = null;

                //ustawienie identyfikatora magazynu, w którym ma być realizowana operacja
                glownyObiektIqa.MagazynId = privovioDok.WarehouseId;
                // The stocktaking document is created for today's date, in yyyy-MM-dd form.
                objectIWCDokument = inwManager.Dodaj(DateTime.Now.ToString("yyyy-MM-dd"));
                objetIWCPozycje = objectIWCDokument.Pozycje;

                string prod = "";
                string towarSymbol = "";
                string towarNazwa = "";
                // i numbers the positions in the log, starting from 1.
                int i = 1;
                foreach (Product p in privovioDok.PrivovioProducts)
                {
                    try
                    {
                        prod = p.Barcode;
                        // As in the regular document worker, a new product card is saved before
                        // its barcode is used for a position.
                        if (!object_MenagerTowarow.Istnieje(p.Barcode))
                        {
                            InsERT.Towar ob_dodawanyTowar = object_MenagerTowarow.DodajTowar();
                            // Unlike regular documents, the product fields are copied without null
                            // checks here.
                            ob_dodawanyTowar.Symbol = p.Symbol;
                            towarSymbol = p.Symbol;
                            ob_dodawanyTowar.Nazwa = p.Name;
                            towarNazwa = p.Name;
                            ob_dodawanyTowar.KodyKreskowe.Podstawowy = p.Barcode;
                            ob_dodawanyTowar.CenaKartotekowa = p.Price;
                            ob_dodawanyTowar.Opis = p.Description;
                            ob_dodawanyTowar.Zapisz();
                            Logger.DefaultLogger.Log(String.Format("Navireo Sfera: Dodano nowy produkt {0}", p.Barcode));
                            Thread.Sleep(100);
                        }
                        // For stocktaking, the scanned quantity becomes the counted stock of the
                        // position.
                        objetIWCPozycje.Dodaj(p.Barcode).StanFaktyczny = p.Quantity;
                        Logger.DefaultLogger.Log(String.Format("Navireo Sfera: {0} Dopisano pozycję {1}", i++, p.Barcode));
                    }

                    catch (Exception ex)
                    {
                        Logger.DefaultLogger.Log(String.Format("Navireo Sfera:Błąd dodania pozycji:{0}.{1}.{2}.{3}", prod, towarNazwa, towarSymbol, ex.Message));
                        ThreadProcResultStr = ex.Message;
                        syncEvent.Set();
                        return;
                    }
                }
                // A failing save goes to the outer catch, which reports the message without
                // calling Zakoncz.
                objectIWCDokument.Zapisz();

                // NumerPelny is read after the save, and an empty or blank value is replaced
                // further down.
                docNumber = objectIWCDokument.NumerPelny;
                
                try
                {
                    objectIWCDokument.Zamknij();
                }
                catch
                {
                }
                try
                {
                    glownyObiektIqa.Zakoncz();
                }
                catch { }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log("Navireo Sfera: Nie zapisano dokumentu." + ex.Message);
                ThreadProcResultStr = ex.Message;
                syncEvent.Set();
                return;
            }
            Logger.DefaultLogger.Log(string.Format("Navireo Sfera: Zapisano dokument IWc nr:{0}", docNumber));
            ThreadProcResultStr = docNumber;
            // An empty or blank number is still reported as success, with the text " IWc".
            if (String.IsNullOrEmpty(docNumber) || String.IsNullOrWhiteSpace(docNumber))
            {
                ThreadProcResultStr = " IWc";
            }
            ThreadProcResult = true;
            syncEvent.Set();
        }
        #endregion
        #endregion

    }
    #endregion
}
