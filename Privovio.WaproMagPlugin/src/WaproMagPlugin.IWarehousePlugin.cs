/*
 * Connects a warehouse client to a SQL Server database through stored procedures and helper
 * queries, and serves as one shared plugin instance resolved from the Unity container. Initialize
 * must run first: it stores the company, user, document filter and row limit in static members,
 * builds the connection string and opens the shared static connection that every later database
 * call uses. The public lookup methods only choose a mode string and pass their arguments on to
 * the helper methods for products, documents, contractors and warehouses. The save, complete and
 * edit entry points pass an action name to setDocument. The two private create methods build an
 * order or a stocktake by running stored procedures in a fixed order on that same connection.
 */
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Unity;
using Unity.Lifetime;
using System.Data;

namespace Privovio.WaproMagPlugin
{
    public partial class WaproMagPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Each read resolves the type from the container again, but the lifetime manager
        /// registered in the static constructor makes every read after the first return the same
        /// object.
        /// </summary>
        public static WaproMagPlugin Instance => ContainerFactory.DIContainer.Resolve<WaproMagPlugin>();

        /// <summary>
        /// The static constructor runs once, before the first use of the type, including the first
        /// read of Instance, so the singleton registration is in place before Resolve is called.
        /// </summary>
        static WaproMagPlugin()
        {
            ContainerFactory.DIContainer.RegisterType<WaproMagPlugin>(new ContainerControlledLifetimeManager());

        }
        /// <summary>
        /// Lock object for this instance only. It makes GetWorkSettings and GetAllowedDocumentTypes
        /// run one at a time on the same instance; it does not guard the static connection.
        /// </summary>
        private object thisLock = new object();
        public WaproMagPlugin()
        {
            // The state is set to Registered only when the plugin is not already running, so
            // constructing the object a second time does not take a running plugin back to Registered.
            if (PluginState != PluginStateEnum.Working)
                PluginState = PluginStateEnum.Registered;
        }


        /// <summary>
        /// Moves from Registered in the constructor, to Working in Initialize, to NotInitialized in
        /// Finalize.
        /// </summary>
        public PluginStateEnum PluginState { get; private set; }
        /// <summary>
        /// These members are static, so every instance shares one connection, one connection string
        /// and one company and user id. Initialize sets them, and the database methods read them
        /// without checking them again.
        /// </summary>
        private static SqlConnection sqlConn { get; set; }
        private static string sqlConnString { get; set; }
        private static int userLoginId { get; set; }
        private static int companyId { get; set; }

        /// <summary>
        /// documentsFilter holds a comma-separated list of quoted type codes, built in Initialize.
        /// selectTop holds a row count that is 100 unless the configuration supplies a whole
        /// number.
        /// </summary>
        private static string documentsFilter { get; set; }
        private static int selectTop { get; set; }

        /// <summary>
        /// Metoda wykonywana przy wczytaniu wtyczki. Tworzy obiekt z ustawieniami
        /// plugina.
        /// </summary>
        public void Initialize(ConfigSettings config)
        {
            // The state is set before anything that can throw, so it stays Working even if
            // decoding the connection string or opening the connection fails further down.
            PluginState = PluginStateEnum.Working;
            // The user id later goes to the procedures as the operator (@semafor, @iduzyt) and
            // serves as the session id for the selection rows in the stocktake. The company id
            // goes in as @id_firmy or @idfir.
            userLoginId = config.UserLoginIdFromDBStore;
            companyId = config.CompanyIdFromDBStore;

            //konwersja atrybutu SqlTop z config na int
            selectTop = 100;
            int top = 0;
            // TryParse leaves the default in place on failure. With SqlTop "abc" or empty,
            // selectTop stays 100; with "50" it becomes 50; with "0" it becomes 0.
            if (int.TryParse(config.SqlTop, out top))
            {
                selectTop = top;
            }

            // DocumentsFilter is read through Length, so it must not be null. For example,
            // "011000" enables ZD and WZ only.
            List<string> documentsTypes = new List<string>();
            // The filter is used only when it has exactly six characters. Each position set to '1'
            // enables one document type, in the order ZK, ZD, WZ, PZ, FZ, FS. Any other length
            // enables none.
            if (config.DocumentsFilter.Length == 6)
            {
                if (config.DocumentsFilter[0] == '1')
                    documentsTypes.Add("'ZK'");
                if (config.DocumentsFilter[1] == '1')
                    documentsTypes.Add("'ZD'");
                if (config.DocumentsFilter[2] == '1')
                    documentsTypes.Add("'WZ'");
                if (config.DocumentsFilter[3] == '1')
                    documentsTypes.Add("'PZ'");
                if (config.DocumentsFilter[4] == '1')
                    documentsTypes.Add("'FZ'");
                if (config.DocumentsFilter[5] == '1')
                    documentsTypes.Add("'FS'");
            }
            // Each type is already wrapped in single quotes, so the joined result looks like
            // 'ZK','FS' and is ready to use in an SQL IN list. With no type enabled the list is
            // '', which matches no document and keeps the IN list valid.
            documentsFilter = documentsTypes.Count > 0 ? String.Join(",", documentsTypes) : "''";


            // The decoder is disposed as soon as the connection string is built from the public
            // number and the configured connection string. Only the resulting string is kept, in
            // the static member that isDBopen uses.
            using (Privovio.CommonLib.PassDecode pass = new PassDecode())
            {
                sqlConnString = pass.GetSqlConnString(config.PublicNumber, config.ConnectionString);
            }

            // Opens the shared connection now, so later methods can use sqlConn directly.
            // CreateOrderDocument starts a transaction on it without checking that it is open. If
            // Open throws, the exception leaves Initialize before the log line runs.
            bool openSql = isDBopen();
            Logger.DefaultLogger.Log($"WaproMagPlugin Initialize plugin: db={(openSql ? "open": "close")} userLoginId={userLoginId} companyId={companyId}");

        }


        /// <summary>
        /// Metoda wykonywana przy wyłączaniu wtyczki.
        /// </summary>
        public void Finalize()
        {
            // Only the state changes here. The static settings and the connection keep the values
            // Initialize gave them.
            PluginState = PluginStateEnum.NotInitialized;
        }




        //===========================================================
        //===========================================================
        //===========================================================
        //===========================================================

        bool isDBopen()
        {
            // An already open connection is reused as is. Any other state, including null, leads
            // to a new connection object built from the stored connection string.
            if (sqlConn != null && sqlConn.State == ConnectionState.Open) return true;
            sqlConn = new SqlConnection(sqlConnString);
            // Open throws if the server cannot be reached, so false is returned only when Open
            // returns without the state becoming Open.
            sqlConn.Open();
            return (sqlConn.State == ConnectionState.Open);
        }

        //===========================================================
        //===========================================================

        /// <summary>
        /// Metoda pobiera listę towarów
        /// </summary>
        public object GetProducts(string privovio)
        {
             // Every product lookup below delegates to getXmlProducts with a mode string, a first
             // search value, a second value and a contractor value. Empty strings fill the slots a
             // mode does not use; here all of them are empty.
             return getXmlProducts(privovio, "", "", "", "");
        }


        public object GetProductsByFromName(string privovio, string name)
        {
             return getXmlProducts(privovio, "FROMNAME", name, "", "");
        }

        public object GetProductsByLocation(string privovio, string name)
        {
            return getXmlProducts(privovio, "FROMNAME", name, "", "");
        }


        public object GetProductsBySymbol(string privovio, string symbol)
        {
             return getXmlProducts(privovio, "SYMBOL", symbol, "", "");
        }

        public object GetProductsByFromEan(string privovio, string ean)
        {
             return getXmlProducts(privovio, "FROMEAN", ean, "", "");
        }

        public object GetProductsByEan(string privovio, string ean)
        {
             return getXmlProducts(privovio, "EAN", ean, "", "");
        }

        public object GetProductsByWarehouse(string privovio, string id)
        {
             return getXmlProducts(privovio, "WAREHOUSE", id, "", "");
        }

        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
             return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean, "");
        }

        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            // Warehouse id, barcode and contractor fill all three value slots. The plain
            // WAREHOUSE+EAN variant passes an empty contractor instead.
            return getXmlProducts(privovio, "WAREHOUSE+EAN_AND_CONTRACTOR", id, ean, contr);
        }


        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {
             return getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name, "");
        }

        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {
             return getXmlProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol, "");
        }

        public object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr)
        {
             return getXmlProducts(privovio, "WAREHOUSE+FROMNAME_AND_CONTRACTOR", id, name, contr);
        }

        public object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr)
        {
             return getXmlProducts(privovio, "WAREHOUSE+SYMBOL_AND_CONTRACTOR", id, symbol, contr);
        }

        //===========================================================
        //===========================================================

        /// <summary>
        /// Metoda pobiera listę dokumentów
        /// </summary>
        public object GetDocuments(string magazynId)
        {
             // The document lookups delegate to getXmlDocuments with a mode, a search value, the
             // warehouse id and an info string. The plain list passes an empty mode, value and
             // info, and keeps only the warehouse.
             return getXmlDocuments("", "", magazynId, "");
        }

        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {
             return getXmlDocuments("Number", number, magazynId, info);
        }

        public object GetDocumentsBySuperNumber(string number, string magazynId, string info)
        {
             return getXmlDocuments("SuperNumber", number, magazynId, info);
        }

        public object GetDocumentsByShow(string number, string magazynId, string info)
        {
             return getXmlDocuments("Show", number, magazynId, info);
        }

        public object GetDocumentsByShowIC(string number, string magazynId, string info)
        {
             return getXmlDocuments("SHOW", number, magazynId, info);
        }

        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            return getXmlDocuments("AnyNumber", number, magazynId, "");
        }


        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            return getXmlDocuments("AnyNumber", number, magazynId, "");
        }

        public object GetDocumentsByDate(string number, string magazynId)
        {
            return getXmlDocuments("Date", number, magazynId, "");
        }

        public object GetDocumentsByContractor(string number, string magazynId)
        {
            return getXmlDocuments("Contractor", number, magazynId, "");
        }

        //===========================================================
        //===========================================================

        /// <summary>
        /// Metoda służy do zatwierdzania dokumentów w postaci obiektu
        /// </summary>
        public Dictionary<string, string> CompleteDocument(object ob)
        {
            // All three document entry points share setDocument and differ only in the action name
            // passed: complete, set or edit.
            return setDocument(ob, "complete");

        }

        /// <summary>
        /// Metoda służy do zapisywania dokumentów w postaci obiektu
        /// </summary>
        public Dictionary<string, string> SetDocument(object ob)
        {

            return setDocument(ob, "set");
        }

        /// <summary>
        /// Metoda służy do edycji dokumentów w postaci obiektu
        /// </summary>
        public Dictionary<string, string> EditDocument(object ob)
        {
            return setDocument(ob, "edit");

        }

        //===========================================================
        //===========================================================

        public object GetContractors
        {
            get
            {
                // Being a property, it calls getXmlContractors again on every read, with an empty
                // mode and value.
                return getXmlContractors("", "");
            }
        }

        public object GetContractorsByName(string name, string typ)
        {
             return getXmlContractors("NAME", name);
        }

        public object GetContractorsBySymbol(string symbol, string typ)
        {
             return getXmlContractors("NAME", symbol);
        }

        public object GetContractorsByNip(string nip, string typ)
        {
             // The typ argument is not forwarded; only the mode and the searched value reach
             // getXmlContractors.
             return getXmlContractors("NIP", nip);
        }

        //===========================================================
        public byte[] GetProductImage(string ean)
        {
            // No image is looked up; callers always get null, whatever the barcode.
            return null;
        }
        public object GetWarehouses
        {
            get
            {
                // An empty filter is passed, as with the unfiltered contractor list.
                return getXmlWarehouses("");
            }
        }

        public Dictionary<string, string> GetInfo(string val1, string val2)
        {
            // A new, empty dictionary on each call, so callers may modify it freely.
            return new Dictionary<string, string>();
        }

        public WorkSettings GetWorkSettings()
        {
            lock (thisLock)
            {
                // The result is always an error object with a fixed message, so a caller checking
                // isError sees that no work context exists for this plugin.
                return new WorkSettings { isError = true, Error = "Brak dla WaproMag kontekstu pracy" };
            }
        }

        public object GetProductBatch(string prodId, string batchSignature)
        {
            // Batch data is not supported here; both batch methods return null for any product.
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
                lock (thisLock)
                {
                    // Enum.GetValues yields the values sorted by their underlying numbers, so the
                    // list keeps that order. The calls below remove nine names from it.
                    var docTypeList = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();
                    docTypeList.RemoveAll(d => d == DocumentTypes.NONE.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.PA.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.PC.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.PW.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.MW.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.MP.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.MMW.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.MMP.ToString());
                    docTypeList.RemoveAll(d => d == DocumentTypes.PWP.ToString());
                    Logger.DefaultLogger.Log(string.Format("WaproMagPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}", docTypeList.Count));
                    // The result holds every other DocumentTypes name, so a value added to the
                    // enum later is included automatically unless another RemoveAll excludes it.
                    return docTypeList;

                }


            }

        }

        int GetDateAsInt()
        {
            try
            {
                // Counts whole days between the current local time and the base date, using
                // Duration so the span is never negative, then adds a fixed offset. For example,
                // 1000 elapsed days give 37163.
                TimeSpan ts1 = new TimeSpan(DateTime.Now.Ticks);
                DateTime baz = new DateTime(1900, 1, 1);
                TimeSpan bs = new TimeSpan(baz.Ticks);
                TimeSpan so = ts1.Subtract(bs).Duration();
                // Both create methods add this same offset to ts.Days, so their dates match this
                // method's result only when the caller's TimeSpan is counted from the same base.
                return (so.Days + 36163);
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as 0 instead of being thrown.
                Logger.DefaultLogger.Log("WaproMagPlugin : Bląd konwersi daty na int. " + e.Message);
                return 0;
            }

        }

        /// <summary>
        /// Creates an order in one transaction. It adds the order header, resolves each barcode to
        /// an article and adds one line per product, reads the numbering settings, has the totals
        /// recalculated, then approves the order. On success it returns true and s holds a status
        /// message; on any failure it rolls back, returns false and s holds the error message.
        /// </summary>
        private bool CreateOrderDocument(PrivovioDocument doc, TimeSpan ts, out string s)
        {
            bool b = false;
            s = "";




            Logger.DefaultLogger.Log($"WaproMagPlugin: procedura tworzenia dokumentu ZD na magazynie {doc.WarehouseId}");

            //id_typu zamówienia MAG ZD
            List<Tuple<int, string, string>> typyZamowien = getIdTypu("MAG", "ZD");
            // Without a configured ZD order type nothing is written and no transaction is started.
            // Only in this path does s keep the short text below; every later path overwrites s.
            if (typyZamowien.Count == 0)
            {
                s += " Zgłoś do serwisu.";
                Logger.DefaultLogger.Log(s);
                return false;
            }


            // Declared outside the try block so the catch can roll back a transaction that has
            // already begun.
            SqlTransaction tran = null;
            try
            {

                // When several order types match, only the first one is used, for both the type id
                // and the net or gross setting.
                int typ = typyZamowien.First().Item1;
                // Only the exact values "Netto" and "Brutto" pass through. Anything else, such as
                // an empty string or "netto", becomes "Netto".
                string brutto_netto = (typyZamowien.First().Item3 != "Netto" && typyZamowien.First().Item3 != "Brutto") ? "Netto" : typyZamowien.First().Item3;


                using (SqlCommand com = new SqlCommand())
                {
                    com.Connection = sqlConn;
                    // The single command object is reused for every later step and stays attached
                    // to this transaction, so all inserts and procedure calls commit or roll back
                    // together. BeginTransaction throws if the shared connection is not open,
                    // which the catch turns into a false result.
                    tran = sqlConn.BeginTransaction();
                    com.Transaction = tran;

                    //- @id_firmy - int, wymagane, id firmy zamawiającej
                    //- @id_kontrahenta - int, wymagane, id klienta pobierającego zamówienie
                    //- @id_magazynu - int, wymagane, id magazynu, z którego towar będzie pobierany
                    //- @typ - int, wymagane, typ zamówienia - domyślny: "2" - stwórz, 
                    //- @data - int, wymagane, data zamówienia
                    //- @semafor - int, wymagane, operator, który tworzy zamówienie
                    //- @trybrejestracji - int, wymagane, domyślny: "0" - stwórz
                    //- @brutto_netto - string, ustawienie opcji należności dokumentu

                    com.Parameters.Clear();
                    com.CommandType = CommandType.StoredProcedure;
                    // The procedure returns the new order id through ExecuteScalar. That id is
                    // then passed on to every position and to the totals and approval calls.
                    com.CommandText = "RM_DodajZamowienie";
                    com.Parameters.AddWithValue("@id_firmy", companyId);
                    com.Parameters.AddWithValue("@id_kontrahenta", doc.ContractorId);
                    com.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);

                    //typ - typ zamówienia - domyślny: "2" - stwórz
                    com.Parameters.AddWithValue("@typ", 2);
                    // The order date is the caller's day count plus the fixed offset, the same
                    // value that is later sent as both @data and @data_realizacji.
                    com.Parameters.AddWithValue("@data", ts.Days + 36163);
                    com.Parameters.AddWithValue("@semafor", userLoginId);
                    com.Parameters.AddWithValue("@trybrejestracji", 0);
                    com.Parameters.AddWithValue("@brutto_netto", brutto_netto);

                    object result = com.ExecuteScalar();

                    // With a null result no lines are added and b stays false, but the commit
                    // below still runs.
                    if (result != null)
                    {
                        Logger.DefaultLogger.Log($"WaproMagPlugin: Utworzono id_zamówienia {result}");




                        //CommandType Text na potrzeby kwerend
                        com.Parameters.Clear();
                        // The barcode lookups below are plain SQL text, so the command type has to
                        // be switched back from stored procedure before them.
                        com.CommandType = CommandType.Text;

                        List<Tuple<int, decimal, string, decimal, decimal, string>> products = new List<Tuple<int, decimal, string, decimal, decimal, string>>();
                        // All barcodes are resolved before any line is written, so an unknown
                        // barcode aborts the order before any line exists.
                        foreach (var prod in doc.PrivovioProducts)
                        {
                            int artId = 0;
                            bool application = false;
                            com.Parameters.Clear();
                            com.Parameters.AddWithValue("@kod_kreskowy", prod.Barcode ?? "");
                            com.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);
                            // The barcode is matched only within the document's warehouse. The
                            // left join still returns a row when the barcode has no matching
                            // article, but ID_ARTYKULU is then empty, TryParse fails, and the
                            // order is not created.
                            com.CommandText = "select top 1 a.ID_ARTYKULU from KOD_KRESKOWY kk left join ARTYKUL a on a.ID_ARTYKULU = kk.ID_ARTYKULU where kk.KOD_KRESKOWY=@kod_kreskowy and kk.ID_MAGAZYNU = @id_magazynu";
                            // The reader is disposed before the next command runs. A SqlConnection
                            // without multiple active result sets does not allow another command
                            // while a reader is open on it.
                            using (var reader = com.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    string _artId = reader["ID_ARTYKULU"].ToString();
                                    if (int.TryParse(_artId, out artId))
                                    {
                                        application = true;
                                    }
                                    else
                                    {
                                        Logger.DefaultLogger.Log($"WaproMagPlugin: artId:{_artId} error.");
                                    }
                                }
                            }
                            if (application)
                            {
                                // The gross price is net plus VAT, rounded to two places. A price
                                // of 10.00 at VAT 23 gives 12.30. The VAT code is the rate cut to
                                // a whole number, so 8.5 becomes "8".
                                products.Add(new Tuple<int, decimal, string, decimal, decimal, string>(artId, prod.Quantity, prod.Jm, prod.Price, Math.Round(prod.Price + prod.Price * prod.Vat / 100, 2), ((int)prod.Vat).ToString()));
                            }
                            else
                            {
                                Logger.DefaultLogger.Log($"WaproMagPlugin: brak produktu o kodzie kreskowym {prod.Barcode}");
                                // Throwing sends control to the catch, which rolls back the header
                                // already inserted, so one unknown barcode cancels the whole
                                // order.
                                throw new Exception($"brak produktu o kodzie kreskowym {prod.Barcode}");
                            }
                        }


                        decimal cena_netto = 0;
                        decimal cena_brutto = 0;
                        // Lines are written in scan order with no merging, so a barcode scanned
                        // twice gives two order lines for the same article.
                        foreach(var p in products)
                        {
                            cena_netto += (p.Item2 * p.Item4);
                            cena_brutto += (p.Item2 * p.Item5);

                            com.Parameters.Clear();
                            com.CommandType = CommandType.StoredProcedure;
                            com.CommandText = "RM_DodajPozycjeZamowienia";
                            com.Parameters.AddWithValue("@id_pozycji_zamowienia", 0);
                            // The order id is passed back exactly as the earlier ExecuteScalar
                            // returned it.
                            com.Parameters.AddWithValue("@id_zamowienia", result);
                            com.Parameters.AddWithValue("@id_artykulu", p.Item1);
                            com.Parameters.AddWithValue("@kod_vat", p.Item6);
                            com.Parameters.AddWithValue("@zamowiono", p.Item2);
                            com.Parameters.AddWithValue("@zrealizowano", 0);
                            com.Parameters.AddWithValue("@zarezerwowano", 0);
                            com.Parameters.AddWithValue("@do_rezerwacji", 0);
                            com.Parameters.AddWithValue("@cena_netto", p.Item4);
                            com.Parameters.AddWithValue("@cena_brutto", p.Item5);
                            com.Parameters.AddWithValue("@cena_netto_wal", 0);
                            com.Parameters.AddWithValue("@cena_brutto_wal", 0);
                            com.Parameters.AddWithValue("@przelicznik", 1);
                            com.Parameters.AddWithValue("@jednostka", p.Item3);
                            com.Parameters.AddWithValue("@narzut", 0);
                            com.Parameters.AddWithValue("@opis", "z urządzenia mobilnego");
                            com.Parameters.AddWithValue("@znak_narzutu", 0);
                            com.Parameters.AddWithValue("@trybrejestracji", 0);
                            com.Parameters.AddWithValue("@id_dostawy_rez", 0);
                            com.Parameters.AddWithValue("@id_wariantu_produktu", 0);
                            com.Parameters.AddWithValue("@znacznik_ceny", "k");
                            com.Parameters.AddWithValue("@nr_serii", "");
                            com.ExecuteScalar();

                            Logger.DefaultLogger.Log($"WaproMagPlugin: dodano pozycję zamówienia dla produktu {p.Item1}");

                        }

                        com.Parameters.Clear();
                        com.CommandType = CommandType.StoredProcedure;
                        // Reads the numbering settings for this company, order type and warehouse
                        // through output parameters. Their values decide below whether the number
                        // is generated automatically.
                        com.CommandText = "JL_PobierzFormatNumeracji_Server";
                        com.Parameters.AddWithValue("@id_firmy", companyId);
                        com.Parameters.AddWithValue("@dokument", 2);
                        com.Parameters.AddWithValue("@id_typu", typ);
                        com.Parameters.AddWithValue("@id_zasobu", doc.WarehouseId);
                        SqlParameter p1 = com.Parameters.Add("@format_num", System.Data.SqlDbType.VarChar, 50);
                        p1.Direction = System.Data.ParameterDirection.Output;
                        SqlParameter p2 = com.Parameters.Add("@okresnumeracji", System.Data.SqlDbType.TinyInt);
                        p2.Direction = System.Data.ParameterDirection.Output;
                        SqlParameter p3 = com.Parameters.Add("@Parametr1", System.Data.SqlDbType.TinyInt);
                        p3.Direction = System.Data.ParameterDirection.Output;
                        SqlParameter p4 = com.Parameters.Add("@Parametr2", System.Data.SqlDbType.TinyInt);
                        p4.Direction = System.Data.ParameterDirection.Output;
                        com.ExecuteNonQuery();

                        string format = p1.Value.ToString();
                        // If the procedure leaves an output as DBNull, Convert throws
                        // InvalidCastException, and the catch rolls the order back.
                        int okresnumeracji = Convert.ToInt16(p2.Value);
                        int autonumer = Convert.ToInt16(p3.Value);
                        int niezalezny = Convert.ToInt16(p4.Value);




                        /*
                         * RM_SumujZamowienie - dzięki tej procedurze można wymusić przeliczenie sum wartości
                         */

                        com.Parameters.Clear();
                        // CommandType is still StoredProcedure from the numbering step, so only
                        // the text and parameters are replaced.
                        com.CommandText = "RM_SumujZamowienie";
                        com.Parameters.AddWithValue("@id_zamowienia", result);
                        com.ExecuteScalar();


                        com.Parameters.Clear();
                        com.CommandText = "RM_ZatwierdzZamowienie";

                        /*
                         * RM_ZatwierdzZamowienie – procedura ta umożliwia realizację zamówienia poprzez zatwierdzenie go. Atrybuty:
                         * 
                         * @id_zamowienia – int, wymagane, id zamówienia
                         * @id_kontrahenta – int, wymagane, id kontrahenta, dla którego zostanie zatwierdzone zamówienie 
                         * @id_typu – int, wymagane, id typu zamówienia
                         * @numer – string, wymagane, numer dokumentu zamówienia
                         * @data – int, wymagane, data zamówienia
                         * @priorytet – int, wymagane, priorytet zamówienia - domyślnie: “2” – dostawa odroczona
                         * @auto_rezerwacja – string, wymagane, automatyczna rezerwacja - domyślnie: "2" – stwórz automatyczną
                         rezerwację dla bieżącego zamówienia
                         * @nr_zam_klienta - npole wymagane, numer zamówienia od klienta
                         * @typ - int, wymagane, rodzaj zamówienia - domyślny: “2” - stwórz zamówienie
                         * @id_pracownika - int, wymagane, opiekun (pracownik)
                         * @przelicznik_wal - int, wymagane, kurs przeliczeniowy waluty
                         * @data_kurs_wal - int, wymagane, data waluty
                         * @sym_wal - string, wymagane, typ waluty
                         * @dok_wal - log, wymagane, dokument walutowy, domyślnie : "0" - nie
                         * @flaga_stanu - int, wymagane, blokada kompletacji - domyślnie: "1" - Nie
                         * @trybrejestracji - int, wymagane, domyślnie: “0” – edytuj dokument
                         * @rabat_narzut
                         * @znak_rabatu
                         * @uwagi - string, wymagane, uwagi
                         * 
                         * extra
                         * 
                         * @InformacjeDodatkowe
                         * @OsobaZamawiajaca
                         * @Id_kontaktu
                         * @FormaPlatnosci
                         * @DniPlatnosci
                         * @FakturaParagon
                         * @NumerPrzesylki
                         * @IdOperatoraPrzesylki
                         * 
                         */


                        com.Parameters.AddWithValue("@id_zamowienia", result);
                        com.Parameters.AddWithValue("@id_kontrahenta", doc.ContractorId);
                        com.Parameters.AddWithValue("@id_typu", typ);
                        // When automatic numbering is on, "<auto>" is sent in place of a number.
                        // Otherwise the document's own number becomes the order number.
                        if (autonumer == 1)
                            com.Parameters.AddWithValue("@numer", "<auto>");
                        else
                            com.Parameters.AddWithValue("@numer", doc.Number);
                        com.Parameters.AddWithValue("@num_format", format);
                        com.Parameters.AddWithValue("@num_okresnumeracji", okresnumeracji);
                        com.Parameters.AddWithValue("@num_auto", autonumer);
                        com.Parameters.AddWithValue("@num_niezalezny", niezalezny);
                        com.Parameters.AddWithValue("@Autonumer", 0);
                        com.Parameters.AddWithValue("@id_firmy", companyId);
                        com.Parameters.AddWithValue("@id_mag", doc.WarehouseId);
                        com.Parameters.AddWithValue("@data", ts.Days + 36163);
                        com.Parameters.AddWithValue("@data_realizacji", ts.Days + 36163);
                        com.Parameters.AddWithValue("@zaliczka", 0);
                        com.Parameters.AddWithValue("@priorytet", 2);
                        com.Parameters.AddWithValue("@auto_rezerwacja", 2);
                        // The document number is always sent as the customer's order number,
                        // whichever numbering mode is in force.
                        com.Parameters.AddWithValue("@nr_zam_klienta", doc.Number);
                        com.Parameters.AddWithValue("@typ", 2);
                        com.Parameters.AddWithValue("@id_pracownika", 1);       //opiekun
                        com.Parameters.AddWithValue("@przelicznik_wal", 1);
                        com.Parameters.AddWithValue("@data_kurs_wal", 0);
                        com.Parameters.AddWithValue("@sym_wal", "");
                        com.Parameters.AddWithValue("@dok_wal", 0);
                        com.Parameters.AddWithValue("@flaga_stanu", 1);
                        com.Parameters.AddWithValue("@trybrejestracji", 0);
                        com.Parameters.AddWithValue("@rabat_narzut", 0);
                        com.Parameters.AddWithValue("@znak_rabatu", 0);
                        com.Parameters.AddWithValue("@uwagi", "z urządzenia mobilnego");
                        com.Parameters.AddWithValue("@InformacjeDodatkowe", "");
                        com.Parameters.AddWithValue("@OsobaZamawiajaca", "");
                        com.Parameters.AddWithValue("@Id_kontaktu", 0);
                        com.Parameters.AddWithValue("@FormaPlatnosci", "przelew");
                        com.Parameters.AddWithValue("@DniPlatnosci", 0);
                        com.Parameters.AddWithValue("@FakturaParagon", 1);
                        com.Parameters.AddWithValue("@NumerPrzesylki", "");
                        com.Parameters.AddWithValue("@IdOperatoraPrzesylki", 0);



                        // The approval result is not read. Reaching this line without an exception
                        // is what marks the order as created.
                        com.ExecuteScalar();
                        b = true;
                    }
                }


                // Commit runs after the command is disposed; the transaction belongs to the
                // connection, so disposing the command does not end it.
                tran.Commit();
            }
            catch(Exception e)
            {
                // Errors from the rollback itself are swallowed, so s reports the exception that
                // first caused the failure.
                try { if (tran != null) tran.Rollback(); } catch (Exception) { }
                s = $"nie utworzono dokumentu {doc.DocType}: {e.Message}";
                return false;
            }

            // Reached only when nothing threw. With b false, the order header procedure returned
            // null.
            s = b ? $"utworzono dokument {doc.DocType}" : $"nie utworzono dokumentu {doc.DocType}";
            if (!b)
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Builds and approves a stocktake on the shared connection. It creates the stocktake,
        /// copies its positions, marks the scanned articles in the selection table, enters the
        /// marked articles, fills in the counted quantities and approves the result. Each command
        /// takes effect as it runs; no transaction groups them, and the catch only sets the
        /// message.
        /// </summary>
        private bool CreateStocktakeDocument(PrivovioDocument doc, TimeSpan ts, out string s)
        {
            bool b = false;
            s = "";




            Logger.DefaultLogger.Log($"WaproMagPlugin: procedura tworzenia dokumentu INW na magazynie {doc.WarehouseId}");


            try
            {

                using (SqlCommand com = new SqlCommand())
                {
                    com.Connection = sqlConn;

                    com.CommandType = CommandType.StoredProcedure;
                    // With @idrem 0 the procedure returns a new stocktake id through
                    // ExecuteScalar. The same procedure is called again later with that id.
                    com.CommandText = "AP_WprowadzArtykulyDoRemanentu";
                    com.Parameters.AddWithValue("@idrem", 0);
                    com.Parameters.AddWithValue("@sygrem", "RT");
                    com.Parameters.AddWithValue("@idfir", companyId);
                    com.Parameters.AddWithValue("@idmag", doc.WarehouseId);
                    com.Parameters.AddWithValue("@data", ts.Days + 36163);
                    com.Parameters.AddWithValue("@iduzyt", userLoginId);
                    com.Parameters.AddWithValue("@zerowanie", 0);
                    com.Parameters.AddWithValue("@uzyc", 102);                  //102 remanent towarów użycie
                    com.Parameters.AddWithValue("@kas_zaz", 1);

                    object result = com.ExecuteScalar();
                    Logger.DefaultLogger.Log($"WaproMagPlugin: idRemanentu={result}");

                    // A null id skips every later step, and the method reports failure through b.
                    if (result != null)
                    {
                        com.Parameters.Clear();
                        com.CommandText = "AP_RemanentKopiaPozycji";
                        com.Parameters.AddWithValue("@idrem", result);
                        com.ExecuteNonQuery();


                        //zaznaczenie produktów do inwentaryzacji

                        com.Parameters.Clear();
                        com.CommandType = CommandType.Text;
                        // Clears earlier selection rows for this user with use 102, so only the
                        // articles scanned now are marked. The user id is an int, so it is written
                        // into the SQL text as digits.
                        com.CommandText = $"delete from ZAZNACZONE where ID_SESJI={userLoginId} and UZYCIE=102";
                        com.ExecuteNonQuery();

                        Logger.DefaultLogger.Log($"WaproMagPlugin: ZAZNACZANIE start");


                        List<Tuple<int, decimal>> products = new List<Tuple<int, decimal>>();
                        // Unknown barcodes are only logged and skipped here, unlike the order
                        // path, so the stocktake goes on with the articles that were found.
                        foreach (var prod in doc.PrivovioProducts)
                        {
                            int artId = 0;
                            bool application = false;
                            com.Parameters.Clear();
                            com.Parameters.AddWithValue("@kod_kreskowy", prod.Barcode ?? "");
                            com.Parameters.AddWithValue("@id_magazynu", doc.WarehouseId);
                            // This lookup reads KOD_KRESKOWY alone, without the join used for
                            // orders, and is likewise limited to the document's warehouse.
                            com.CommandText = "select top 1 ID_ARTYKULU from KOD_KRESKOWY where KOD_KRESKOWY=@kod_kreskowy and ID_MAGAZYNU=@id_magazynu";
                            using (var reader = com.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    string _artId = reader["ID_ARTYKULU"].ToString();
                                    if (int.TryParse(_artId, out artId))
                                    {
                                        application = true;
                                    }
                                    else
                                    {
                                        Logger.DefaultLogger.Log($"WaproMagPlugin: artId:{_artId} error.");
                                    }
                                }
                            }
                            if (application)
                            {
                                // Each article is marked once. A repeated barcode only adds its
                                // quantity, so a barcode scanned with 2 and then 3 gives one
                                // selection row and a total of 5.
                                var innRecord = products.Find(p => p.Item1 == artId);
                                if (innRecord == null)
                                {
                                    com.CommandText = $"insert into ZAZNACZONE(ID_SESJI, UZYCIE, ID) values ({userLoginId}, 102, {artId})";
                                    com.ExecuteNonQuery();
                                    products.Add(new Tuple<int, decimal>(artId, prod.Quantity));

                                    Logger.DefaultLogger.Log($"WaproMagPlugin: zaznaczono artId={artId} ilość={prod.Quantity}");
                                }
                                else
                                {
                                    decimal q = innRecord.Item2;
                                    // Tuples are immutable, so the entry is removed and added back
                                    // with the summed quantity, which moves it to the end of the
                                    // list.
                                    products.RemoveAll(p => p.Item1 == artId);
                                    products.Add(new Tuple<int, decimal>(artId, prod.Quantity + q));

                                    Logger.DefaultLogger.Log($"WaproMagPlugin: modyfikacja ilości artId={artId} ilość={prod.Quantity} + {q}");
                                }
                            }
                            else
                            {
                                Logger.DefaultLogger.Log($"WaproMagPlugin: brak produktu o kodzie kreskowym {prod.Barcode}");
                            }

                        }


                        com.Parameters.Clear();
                        com.CommandType = CommandType.StoredProcedure;
                        // The second call passes the new stocktake id with @zerowanie 1 and
                        // @kas_zaz 0. It has to follow the selection inserts, since those rows are
                        // written only in the loop above.
                        com.CommandText = "AP_WprowadzArtykulyDoRemanentu";
                        com.Parameters.AddWithValue("@idrem", result);
                        com.Parameters.AddWithValue("@sygrem", "RT");
                        com.Parameters.AddWithValue("@idfir", companyId);
                        com.Parameters.AddWithValue("@idmag", doc.WarehouseId);
                        com.Parameters.AddWithValue("@data", ts.Days + 36163);
                        com.Parameters.AddWithValue("@iduzyt", userLoginId);
                        com.Parameters.AddWithValue("@zerowanie", 1);
                        com.Parameters.AddWithValue("@uzyc", 102);                  //102 użycie do inwentaryzacji
                        com.Parameters.AddWithValue("@kas_zaz", 0);
                        com.ExecuteNonQuery();

                        Logger.DefaultLogger.Log($"WaproMagPlugin: ZAZNACZANIE end");

                        // Each article's counted quantity is filled in separately. A failure is
                        // logged and the loop goes on, so the stocktake is still approved without
                        // that article.
                        foreach (var prod in products)
                        {
                            try
                            {
                                com.Parameters.Clear();
                                com.CommandType = CommandType.StoredProcedure;
                                com.CommandText = $"AP_UzupelnijIloscPoWArtRemanentu";
                                com.Parameters.AddWithValue("@idfir", companyId);
                                com.Parameters.AddWithValue("@idrem", result);
                                com.Parameters.AddWithValue("@idart", prod.Item1);
                                com.Parameters.AddWithValue("@co", "fifo_lifo");
                                com.Parameters.AddWithValue("@po_mag", prod.Item2);
                                com.Parameters.AddWithValue("@iduzyt", userLoginId);
                                com.ExecuteNonQuery();
                                Logger.DefaultLogger.Log($"WaproMagPlugin: dodano produkt {prod.Item1} do remanentu o ilości {prod.Item2}");
                            }
                            catch (Exception e)
                            {
                                Logger.DefaultLogger.Log($"WaproMagPlugin: nie dodano produktu {prod.Item1} do remanentu o ilości {prod.Item2} > {e.Message}");

                            }
                        }



                        com.Parameters.Clear();
                        // Numbering here uses fixed settings and the "<auto>" placeholder, rather
                        // than the numbering settings the order path reads from the database.
                        com.CommandText = "AP_ZatwierdzRemanent";
                        com.Parameters.AddWithValue("@num_auto", 1);
                        com.Parameters.AddWithValue("@num_niezalezny", 1);
                        com.Parameters.AddWithValue("@num_format", "RT ###/$$");
                        com.Parameters.AddWithValue("@num_okres", 1);
                        com.Parameters.AddWithValue("@idf", companyId);
                        com.Parameters.AddWithValue("@idrem", result);
                        com.Parameters.AddWithValue("@data", ts.Days + 36163);
                        com.Parameters.AddWithValue("@idu", userLoginId);
                        com.Parameters.AddWithValue("@numer", "<auto>");
                        com.Parameters.AddWithValue("@zaw_zatw", "Zatwierdź");
                        com.ExecuteNonQuery();

                        Logger.DefaultLogger.Log($"WaproMagPlugin: zatwierdzono remanent");
                        b = true;
                    }



                }


            }
            catch (Exception e)
            {
                // No rollback happens here, so steps already run before the exception remain in
                // the database.
                s = $"nie utworzono dokumentu {doc.DocType}: {e.Message}";
                return false;
            }

            // Reached only when nothing threw. With b false, the first procedure returned no
            // stocktake id.
            s = b ? $"utworzono dokument {doc.DocType}" : $"nie utworzono dokumentu {doc.DocType}";
            if (!b)
            {
                return false;
            }
            return true;
        }




    }
}
