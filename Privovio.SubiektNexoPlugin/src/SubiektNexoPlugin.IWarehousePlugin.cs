/*
 * Exposes one shared plugin instance that answers warehouse queries and writes warehouse
 * documents, either through direct SQL or through the Sfera API. The type registers itself in the
 * Unity container as a container-controlled singleton, so every read of Instance returns the same
 * object. Initialize stores configuration in static fields, opens the SQL connection, hooks
 * assembly resolution when Sfera is used, and then makes the startup calls that the sferaBit
 * string switches on. The public interface methods only forward to private helpers, passing a mode
 * key and its values. The Sfera workers report back through instance fields: each writes its
 * result string and then sets its AutoResetEvent, which releases the waiting caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Unity;
using Unity.Lifetime;
using Privovio.CommonLib;
using Privovio.Model;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using InsERT.Moria.ModelDanych;
using Newtonsoft.Json;
using System.Threading;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.API;
using InsERT.Moria.Sfera;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Klienci;
using InsERT.Moria.DaneDomyslne;
using InsERT.Mox.Core;

namespace Privovio.SubiektNexoPlugin
{
    /// <summary>
    /// SubiektNexoPlugin Plugin klasa
    /// </summary>
#pragma warning disable CS0618
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        public static SubiektNexoPlugin Instance
        {
            get
            {
                // Because of the lifetime manager registered in the static constructor, the
                // container builds the object on the first resolve and returns that same object
                // after that.
                return ContainerFactory.DIContainer.Resolve<SubiektNexoPlugin>();
            }
        }

        static SubiektNexoPlugin()
        {
            // ContainerControlledLifetimeManager makes the container keep the first instance it
            // builds, and the static constructor runs before any member of this type is first
            // used.
            ContainerFactory.DIContainer.RegisterType<SubiektNexoPlugin>(new ContainerControlledLifetimeManager());
        }

        public SubiektNexoPlugin()
        {
            // A Working state is never downgraded. Any other state becomes Registered on
            // construction.
            if (PluginState != PluginStateEnum.Working)
            {
                PluginState = PluginStateEnum.Registered;
            }
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Asks LoadingAssembly to load the requested assembly name from the configured SDK
            // path; sdkPath is only set by Initialize. The result is logged as "null" when nothing
            // was found, and returning null lets the runtime report the load failure.
            Assembly assembly = new LoadingAssembly().Load(args.Name, sdkPath);
            Logger.DefaultLogger.Log($"{args.Name} load:{(assembly == null ? "null" : assembly.FullName)}");
            return assembly;
        }

        public PluginStateEnum PluginState { get; private set; }

        /// <summary>
        /// Static, so all instances share one connection; isDBopen is the only code shown here that
        /// creates or opens it.
        /// </summary>
        private static SqlConnection sqlConn { get; set; }

        private static string sqlConnString { get; set; }
        private static string userLogin { get; set; }
        private static string userPass { get; set; }
        private static bool bySfera { get; set; }
        private static string sferaBit { get; set; }
        private static string sdkPath { get; set; }
        private static string priceListName { get; set; }
        private static int myMagazyn { get; set; }
        private static string contractorTypeDefault { get; set; }
        private static string poleWlasneNameDef { get; set; }
        private static string poleWlasneNrDef { get; set; }

        private static string customizationCode { get; set; }
        private static Client client { get; set; }

        /// <summary>
        /// Each AutoResetEvent below starts unsignaled and is paired with the string fields after
        /// it, which carry parameters or results between the calling thread and a worker. A Set
        /// releases one waiter and then resets by itself.
        /// </summary>
        AutoResetEvent syncEventgetContractors = new AutoResetEvent(false);
        string ThreadProcContractorsParamIn = "";
        string ThreadProcContractorsParamKey = "";

        AutoResetEvent syncEventgetDocuments = new AutoResetEvent(false);
        string ThreadProcDocumentsParamInKey = "";
        string ThreadProcDocumentsParamInVal = "";

        AutoResetEvent syncEventConfirmationDoc = new AutoResetEvent(false);
        string completeSubiektDocumentResultStr = "";

        AutoResetEvent syncEventInsertedDoc = new AutoResetEvent(false);
        string ThreadProcInsertedDocResultDocNumber = "";

        AutoResetEvent syncEventgetProducts = new AutoResetEvent(false);
        string ThreadProcParamKey = "";
        string ThreadProcParamValStr = "";
        string ThreadProcParamVal2Str = "";

        /// <summary>
        /// Serializes the warehouse listing and the allowed-document-types listing on this
        /// instance.
        /// </summary>
        private object thisLock = new object();

        AutoResetEvent syncEventgetWarehouses = new AutoResetEvent(false);
        string ThreadProcWarehouseParamIn = "";

        public void Initialize(ConfigSettings config)
        {
            PluginState = PluginStateEnum.Working;
            // Any value other than exactly "00000" turns Sfera mode on, and that includes null. A
            // null value then throws at the first sferaBit index below.
            bySfera = !(config.WorkByInsertSfera == "00000");
            sferaBit = config.WorkByInsertSfera;
            userLogin = config.UserLoginFromDBStore;
            userPass = config.UserPassFromDBStore;
            priceListName = config.PriceListName;
            using (PassDecode passDecode = new PassDecode())
            {
                // The stored connection string is decoded with the public number;
                // config.ConnectionString is not used as given for sqlConn.
                sqlConnString = passDecode.GetSqlConnString(config.PublicNumber, config.ConnectionString);
            }
            customizationCode = config.CustomizationCode;
            // Only this exact code selects Client.Custom; every other value, empty included, gives
            // Client.None.
            if (customizationCode == "123321")
                client = Client.Custom;
            else
                client = Client.None;

            contractorTypeDefault = config.ContractorTypeDefault;
            sdkPath = config.expPath;
            poleWlasneNameDef = config.NamePW;
            poleWlasneNrDef = config.NrPW;
            // The custom-field number must be one of "1" to "8". Anything else, including "0", "9"
            // or a padded " 1", clears both the number and the name, so these two values are
            // either valid together or both empty.
            if (!new List<string>() { "1", "2", "3", "4", "5", "6", "7", "8" }.Contains(poleWlasneNrDef))
            {
                poleWlasneNrDef = "";
                poleWlasneNameDef = "";
            }

            // isDBopen throws if the connection cannot be opened. In that case Initialize stops
            // here with PluginState already set to Working. The builder is filled from
            // config.ConnectionString as given, not from the decoded sqlConnString.
            if (isDBopen())
            {
                connectionBuilder = new SqlConnectionStringBuilder();
                connectionBuilder.ConnectionString = config.ConnectionString;
            }

            if (bySfera)
            {
                // The resolve handler is hooked only in Sfera mode, so that Sfera assemblies not
                // found by default probing are looked up under sdkPath.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }

            // The password is written as *** so the log never holds it.
            Logger.DefaultLogger.Log($"SubiektNexo Initialize plugin: userLogin={userLogin} userPass=*** bySfera={bySfera} sferaBits={sferaBit} SDK={sdkPath}");

            // Each position in sferaBit switches one startup call: index 0 products, 1
            // contractors, 2 warehouses, 3 documents, 4 PustyPrzebiegNewDocument. For example
            // "00100" runs only the warehouse query. The string must have at least five
            // characters, or the index throws. The returned values are discarded.
            if (sferaBit[2] == '1')
                getWarehoses("");
            if (sferaBit[1] == '1')
                getContractors("NAME", "testowy", "");
            if (sferaBit[0] == '1')
                getProducts("PRIVOVIO", "EAN", "111", "");
            if (sferaBit[3] == '1')
                getDocuments("ANYNUMBER", "testowy", "100000");
            if (sferaBit[4] == '1')
                PustyPrzebiegNewDocument();
        }

        public void Finalize()
        {
            // Only the state changes here; the static connection, the stored settings and the
            // assembly resolve handler stay as they are.
            PluginState = PluginStateEnum.NotInitialized;
        }

        /// <summary>
        /// Each product wrapper passes getProducts a mode key, a first value and a second value.
        /// The combined modes, such as "WAREHOUSE+EAN", put the warehouse id first and the search
        /// text second. An empty mode with empty values is used for the full list.
        /// </summary>
        public object GetProducts(string privovio)
        {
            return getProducts(privovio, "", "", "");
        }

        public object GetProductsByFromName(string privovio, string name)
        {
            return getProducts(privovio, "FROMNAME", name, "");
        }

        public object GetProductsByLocation(string privovio, string name)
        {
            // This sends the same "FROMNAME" mode as GetProductsByFromName, so a location query
            // searches by name.
            return getProducts(privovio, "FROMNAME", name, "");
        }

        public object GetProductsBySymbol(string privovio, string symbol)
        {
            return getProducts(privovio, "SYMBOL", symbol, "");
        }

        public object GetProductsByFromEan(string privovio, string ean)
        {
            return getProducts(privovio, "FROMEAN", ean, "");
        }

        public object GetProductsByEan(string privovio, string ean)
        {
            return getProducts(privovio, "EAN", ean, "");
        }

        public object GetProductsByWarehouse(string privovio, string id)
        {
            return getProducts(privovio, "WAREHOUSE", id, "");
        }

        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
            return getProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            return getProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {
            return getProducts(privovio, "WAREHOUSE+FROMNAME", id, name);
        }

        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {
            return getProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol);
        }

        public object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr)
        {
            return getProducts(privovio, "WAREHOUSE+FROMNAME", id, name);
        }

        public object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr)
        {
            return getProducts(privovio, "WAREHOUSE+SYMBOL", id, symbol);
        }

        /// <summary>
        /// The document wrappers pass getDocuments a mode key, the search text and the warehouse
        /// id. An empty mode and an empty text are used for the unfiltered list.
        /// </summary>
        public object GetDocuments(string magazynId)
        {
            return getDocuments("", "", magazynId);
        }

        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {
            return getDocuments("Number", number, magazynId);
        }

        public object GetDocumentsByShow(string number, string magazynId, string info)
        {
            return getDocuments("Show", number, magazynId);
        }

        public object GetDocumentsByShowIC(string number, string magazynId, string info)
        {
            return getDocuments("SHOWIC", number, magazynId);
        }

        public object GetDocumentsBySuperNumber(string number, string magazynId, string info)
        {
            return getDocuments("SuperNumber", number, magazynId);
        }

        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            return getDocuments("AnyNumber", number, magazynId);
        }

        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            return getDocuments("AnyNumberOryg", number, magazynId);
        }

        public object GetDocumentsByDate(string number, string magazynId)
        {
            return getDocuments("Date", number, magazynId);
        }

        public object GetDocumentsByContractor(string number, string magazynId)
        {
            return getDocuments("Contractor", number, magazynId);
        }

        public Dictionary<string, string> CompleteDocument(object ob)
        {
            return completeSubiektDocument(ob);
        }

        public Dictionary<string, string> SetDocument(object ob)
        {
            return setSubiektDocument(ob);
        }

        public Dictionary<string, string> EditDocument(object ob)
        {
            return editSubiektDocument(ob);
        }

        public object GetContractors
        {
            // This property runs a new unfiltered query on every read; no result is cached.
            get { return getContractors("", "", ""); }
        }

        public object GetContractorsByName(string name, string typ)
        {
            return getContractors("NAME", name, typ);
        }

        public object GetContractorsBySymbol(string symbol, string typ)
        {
            return getContractors("SYMBOL", symbol, typ);
        }

        public object GetContractorsByNip(string nip, string typ)
        {
            return getContractors("NIP", nip, typ);
        }

        public byte[] GetProductImage(string ean)
        {
            return null;
        }

        public object GetWarehouses
        {
            // This reads through getWarehoses with an empty name, so it takes the same lock and
            // the same Sfera-or-SQL choice.
            get { return getWarehoses(""); }
        }

        public Dictionary<string, string> GetInfo(string val1, string val2)
        {
            return new Dictionary<string, string>();
        }

        public WorkSettings GetWorkSettings()
        {
            // The contractor kinds come in WHERE-condition form (isWhere true), so each tuple
            // carries a filter condition rather than a select column.
            return new WorkSettings()
            {
                KindOfContractor = getKindOfContractors(true),
                FirstIdx = -1,
                isShowContractorsGroupOffline = true
            };
        }

        public object GetProductBatchAttr(string prodId)
        {
            return null;
        }

        public object GetProductBatch(string prodId, string batchSignature)
        {
            return null;
        }

        public List<string> GetAllowedDocumentTypes
        {
            get
            {
                lock (thisLock)
                {
                    // Builds the list from every DocumentTypes name and then removes NONE, PC, MM,
                    // MW, MP and PWP. If the enum had ten members including all six, four names
                    // would be returned and logged.
                    List<string> types = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();
                    types.RemoveAll(d => d == "NONE");
                    types.RemoveAll(d => d == "PC");
                    types.RemoveAll(d => d == "MM");
                    types.RemoveAll(d => d == "MW");
                    types.RemoveAll(d => d == "MP");
                    types.RemoveAll(d => d == "PWP");
                    Logger.DefaultLogger.Log($"SubiektNexoPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{types.Count}");
                    return types;
                }
            }
        }

        /// <summary>
        /// Turns the comma-separated contractorTypeDefault into tuples of (kind, SQL fragment,
        /// index). isWhere chooses between a WHERE condition and a select column named
        /// IsFiltrIdx{n}. The fragments use the aliases p and g, so the query that uses them must
        /// define both. A null contractorTypeDefault throws at Length; an empty one returns an
        /// empty list.
        /// </summary>
        private List<Tuple<string, string, string>> getKindOfContractors(bool isWhere)
        {
            List<Tuple<string, string, string>> result = new List<Tuple<string, string, string>>();
            if (contractorTypeDefault.Length > 0)
            {
                // The text is upper-cased but not trimmed. In "osoby, VIP" the second entry is "
                // VIP", which falls to the group-name case with its leading space.
                string[] kinds = contractorTypeDefault.ToUpper().Split(new char[] { ',' });
                int idx = 0;
                foreach (string kind in kinds)
                {
                    // idx counts every entry, including the ones not kept, so the select column
                    // names match the entry positions.
                    idx++;
                    string sql = "";
                    // Doubling single quotes keeps a group name such as O'Neil inside the SQL
                    // string literal. Only the default branches use it.
                    string safeKind = kind.Replace("'", "''");
                    if (isWhere)
                    {
                        switch (kind)
                        {
                            case "OSOBY":
                                sql = "p.Typ = 2";
                                break;
                            case "FIRMY":
                                sql = "p.Typ = 1";
                                break;
                            case "WSZYSCY":
                                // WSZYSCY adds no condition in WHERE form and a constant 'True'
                                // column in select form, so it matches every contractor.
                                sql = "";
                                break;
                            default:
                                sql = "g.Nazwa = '" + safeKind + "'";
                                break;
                        }
                    }
                    else
                    {
                        switch (kind)
                        {
                            case "OSOBY":
                                sql = $"case p.Typ when 2 then 'True' else 'False' end as IsFiltrIdx{idx}, ";
                                break;
                            case "FIRMY":
                                sql = $"case p.Typ when 1 then 'True' else 'False' end as IsFiltrIdx{idx}, ";
                                break;
                            case "WSZYSCY":
                                sql = $"'True' as IsFiltrIdx{idx}, ";
                                break;
                            default:
                                sql = $"case g.Nazwa when '{safeKind}' then 'True' else 'False' end as IsFiltrIdx{idx}, ";
                                break;
                        }
                    }
                    // Only the first four entries are returned. For "FIRMY,OSOBY,A,B,C", C gets
                    // idx 5 and is dropped.
                    if (idx <= 4)
                    {
                        result.Add(new Tuple<string, string, string>(kind, sql, idx.ToString()));
                    }
                }
            }
            return result;
        }

        private bool isDBopen()
        {
            // An open connection is reused. Any other state, including Closed or Broken, causes a
            // new SqlConnection to replace the stored one.
            if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                return true;

            sqlConn = new SqlConnection(sqlConnString);
            // A failed Open throws instead of returning false, so callers receive an exception
            // rather than a false result.
            sqlConn.Open();
            return sqlConn.State == ConnectionState.Open;
        }

        private XmlDocument getWarehoses(string name = "")
        {
            lock (thisLock)
            {
                // Position 2 of sferaBit chooses the Sfera query or the SQL query, under the same
                // lock as GetAllowedDocumentTypes.
                return sferaBit[2] == '1' ? getXmlWarehousesBySfera(name) : getXmlWarehouses(name);
            }
        }

        /// <summary>
        /// Wydanie na podstawie
        /// </summary>
        /// <param name="sfera"></param>
        private void SferaKompletujZK(Uchwyt sfera) {
            // Completes a customer order (ZK) by creating and saving a WZ issue document from it,
            // using privovioCompleteDok as the input. The outcome goes into
            // completeSubiektDocumentResultStr before syncEventConfirmationDoc is set.
            IZamowieniaOdKlientow objZK = sfera.PodajObiektTypu<IZamowieniaOdKlientow>();

            // The order is matched on its full internal signature against all ZK documents; if
            // several share the signature, the first is used.
            DokumentZK dokumentZK = objZK.Dane.Wszystkie()
                        .Where(n => n.NumerWewnetrzny.PelnaSygnatura == this.privovioCompleteDok.Number).FirstOrDefault();
            // Both early exits set the result message and signal the event themselves, so the
            // waiting caller is released without a WZ being created.
            if (dokumentZK == null) {
                Logger.DefaultLogger.Log($@"SubiektNexo Sfera: Nie znaleziono dokumentu {privovioCompleteDok.Number} do kompletacji typu:{privovioCompleteDok.DocType}");
                this.completeSubiektDocumentResultStr = $"Nie znaleziono dokumentu {privovioCompleteDok.Number} do kompletacji";
                this.syncEventConfirmationDoc.Set();
                return;
            }
            if (dokumentZK.Zamkniety == true)
            {
                Logger.DefaultLogger.Log($"SubiektNexo Sfera: Dokument {privovioCompleteDok.Number} jest już zamkniety");
                this.completeSubiektDocumentResultStr = $"Dokument {privovioCompleteDok.Number} jest już zamknięty";
                this.syncEventConfirmationDoc.Set();
                return;
            }

            // Znajdz returns the business object for the found order; its positions, document,
            // warehouse and subject are the source for the new WZ.
            var wzRelized = objZK.Znajdz(dokumentZK);
            Konfiguracja konf = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.WydanieZewnetrzne;
            // The WZ uses the default external-issue configuration. The using block disposes it on
            // every path out of the block.
            using (IWydanieZewnetrzne objWZ = sfera.PodajObiektTypu<IWydaniaZewnetrzne>().Utworz(konf))
            {
                objWZ.WypelnijNaPodstawieZK(wzRelized.Dane.Pozycje, wzRelized.Dokument);
                objWZ.Dane.Magazyn = wzRelized.Dane.Magazyn;
                objWZ.Dane.Podmiot = wzRelized.Dane.Podmiot;
                if (!string.IsNullOrEmpty(privovioCompleteDok.Uwagi))
                {
                    objWZ.Dane.Uwagi = $"kompletacja:{privovioCompleteDok.Uwagi}";
                }

                // In Picking mode each WZ line takes the quantity of the first scanned product
                // with the same symbol, and unmatched lines become 0. For example, ZK lines A:5
                // and B:3 with scanned A:4 give a WZ of A:4 and B:0. Two ZK lines with the same
                // symbol both get the same quantity. Other modes keep the quantities taken from
                // the ZK.
                if (privovioCompleteDok.ContentDocType == ContentDocumentType.Picking)
                {
                    foreach (var wzItem in objWZ.Dane.Pozycje)
                    {
                        var novPosition = privovioCompleteDok.PrivovioProducts.Find(i => i.Symbol == wzItem.AsortymentAktualny.Symbol);
                        if (novPosition == null)
                        {
                            wzItem.Ilosc = 0;
                        }
                        else
                        {
                            wzItem.Ilosc = novPosition.Quantity;
                        }
                    }
                }

                if (objWZ.Zapisz())
                {
                    Logger.DefaultLogger.Log($@"SubiektNexo Sfera: Utworzono WZ dokument:{objWZ.Dane.NumerWewnetrzny.PelnaSygnatura} jako realizacja {privovioCompleteDok.Number}");
                    this.completeSubiektDocumentResultStr = $"Utworzono {objWZ.Dane.NumerWewnetrzny.PelnaSygnatura} jako realizacja {privovioCompleteDok.Number}";
                    // The OK flag is set only here; the failure branch leaves it as it was before
                    // this method ran.
                    this.completeSubiektDocumentIsOK = true;
                    try
                    {
                        // The history record labels Picking as "wielostopniowa" and Packing as
                        // "jednostopniowa"; other types are stored with an empty label.
                        if (PrivovioSerwisDBContext.IsConnectionAvail)
                        {
                            string str = "";
                            if (privovioCompleteDok.ContentDocType == ContentDocumentType.Picking)
                                str = "wielostopniowa";
                            if (privovioCompleteDok.ContentDocType == ContentDocumentType.Packing)
                                str = "jednostopniowa";

                            using (POCOScenario ms = new POCOScenario())
                            {
                                 ms.AddDocumentsCompletionHistory(privovioCompleteDok.Number
                                                                , objWZ.Dane.NumerWewnetrzny.PelnaSygnatura
                                                                , str, "", "");
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // On failure the result becomes the key of the first member error in the first
                    // error set, and all of them are logged. It stays empty when no member errors
                    // are reported.
                    this.completeSubiektDocumentResultStr = "";
                    var bledy = objWZ.Bledy.ToList();
                    if (bledy.Count() > 0 && bledy[0].HasErrors)
                    {
                        foreach (var w in bledy[0].MemberErrors)
                        {
                            if (this.completeSubiektDocumentResultStr == "")
                                this.completeSubiektDocumentResultStr = w.Key.ToString();
                            Logger.DefaultLogger.Log($@"SubiektNexo Sfera: {w.Key}");
                        }
                    }
                    Logger.DefaultLogger.Log($@"SubiektNexo Sfera: Błąd kompletacji dokumentu:{privovioCompleteDok.Number}");
                }
            }
            // This is reached after both save outcomes; the early returns signal on their own, so
            // each run that completes signals the event once.
            this.syncEventConfirmationDoc.Set();
        }

        /// <summary>
        /// Przyjęcie pozycji dostawa od dostawcy
        /// </summary>
        /// <param name="sfera"></param>
        /// <param name="konf"></param>
        /// <param name="magazyn"></param>
        /// <param name="kontrahent"></param>
        private void SferaZapiszPA(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Podmiot kontrahent) {

            // Builds and saves a sales document from privovioInsertedDoc with the given
            // configuration, warehouse and contractor. Its status is set to issued/done. It always
            // ends by setting syncEventInsertedDoc, so the waiting caller resumes.
            IAsortymenty asorts = sfera.PodajObiektTypu<IAsortymenty>();

            // The sales-document factory builds the document using the configuration, warehouse
            // and contractor chosen by the caller.
            IDokumentySprzedazy docsSpr = sfera.PodajObiektTypu<IDokumentySprzedazy>();

            IStatusyDokumentowDaneDomyslne statPa = sfera.PodajObiektTypu<IStatusyDokumentow>().DaneDomyslne;

            IPodmioty podmioty = sfera.PodajObiektTypu<IPodmioty>();

            using (var dokument = docsSpr.Utworz(konf))
            {
                dokument.Dane.Magazyn = magazyn;
                dokument.Dane.Podmiot = kontrahent;
                // The status is set before any lines are added, so the document is saved as
                // issued/done.
                dokument.Dane.StatusDokumentu = statPa.Sprzedaz_WydanoWykonano;
                if (!string.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                {
                    // The "op.mobilna" marker is added only when the notes do not already contain
                    // it; empty notes become just the marker.
                    dokument.Dane.Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : $"op.mobilna: {privovioInsertedDoc.Uwagi}";
                }
                else
                    dokument.Dane.Uwagi = $"op.mobilna";

                int i = 0;
                foreach (var tt in privovioInsertedDoc.PrivovioProducts)
                {
                    i++;
                    // A progress text for the current line, such as "pozycja 3 / 10", is published
                    // through DocumentService.CauseInfo2.
                    DocumentService.CauseInfo2 = $"pozycja {i} / {privovioInsertedDoc.PrivovioProducts.Count}";

                    // Products are matched by symbol. A product with no match is logged by its
                    // barcode and skipped, so the document can be saved with fewer lines than were
                    // sent, or with none.
                    Asortyment asort = asorts.Dane.Wszystkie().Where(t => t.Symbol == tt.Symbol).FirstOrDefault();

                    if (asort == null)
                    {
                        Logger.DefaultLogger.Log($"SubiektNexo Sfera: Brak produktu:{tt.Barcode}");
                        continue;
                    }
                    // A unit that matches the sent Jm symbol is used. If none matches, the
                    // product's sales unit is used and the change is logged.
                    JednostkaMiaryAsortymentu justJm = asort.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == tt.Jm).FirstOrDefault();

                    if (justJm == null)
                    { 
                        justJm = asort.JednostkaSprzedazy;
                        Logger.DefaultLogger.Log($"SubiektNexo Sfera: Brak jm={tt.Jm} Nastąpiła zmiana jed.miary na podstawową.");
                    }

                    dokument.Pozycje.Dodaj(asort, tt.Quantity, justJm);
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: dodano produkt:{tt.Barcode}");
                }
                // One immediate payment for the document amount is added after all lines have been
                // added.
                dokument.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                if (dokument.Zapisz())
                {
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Zapisano dokument:{privovioInsertedDoc.Number} jako {dokument.Dane.NumerWewnetrzny.PelnaSygnatura}");
                    this.ThreadProcInsertedDocResultDocNumber = $"Zapisano dokument:{dokument.Dane.NumerWewnetrzny.PelnaSygnatura}";
                    // The success flag is set only here; the failure branch leaves it as it was
                    // before this method ran.
                    this.ThreadProcInsertedDocResult = true;
                }
                else
                {
                    // On failure the result string holds the first member-error key of the first
                    // error set, or stays empty when none is reported.
                    this.ThreadProcInsertedDocResultDocNumber = "";
                    var bledy = dokument.Bledy.ToList();
                    if (bledy.Count() > 0 && bledy[0].HasErrors)
                    {
                        foreach (var w in bledy[0].MemberErrors)
                        {
                            if (this.ThreadProcInsertedDocResultDocNumber == "")
                                this.ThreadProcInsertedDocResultDocNumber = w.Key.ToString();
                            Logger.DefaultLogger.Log($"SubiektNexo Sfera: {w.Key}");
                        }
                    }
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Błąd zapisania dokumentu:{privovioInsertedDoc.Number}");
                }
            }
            // This is reached after both save outcomes and releases the thread waiting on
            // syncEventInsertedDoc.
            this.syncEventInsertedDoc.Set();
        }
#pragma warning restore CS0618
    }
}
