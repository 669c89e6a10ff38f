/*
 * Serves a warehouse front end from plain files: product, contractor and document lists are read
 * as JSON from the configured input folder, filtered in memory and returned as XmlDocument
 * objects, while completed documents are written back as JSON files to the output folder or to a
 * mapped network drive. The public query methods are thin wrappers that pass a fixed key string to
 * one of the private builders, which check the key, load the file, filter and rank the list, and
 * build the XML through LINQ to XML. A container-managed instance is handed out through Instance,
 * and every builder and settings reader locks the same object, so their file access and XML
 * building do not overlap on that instance. Initialize must run first, because it copies the
 * folder paths, drive mapping settings and file-naming flag into static properties that every read
 * and write uses.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Privovio.CommonLib;
using Privovio.Model;
using Privovio.Model.ZalvoliaModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using Unity;

namespace Privovio.TXTFilesPlugin
{
    /// <summary>
    /// Implements both plugin interfaces on top of the builders in the Private region; query
    /// results are XmlDocument instances returned as object, and CompleteDocument and SetDocument
    /// answer a dictionary holding one OK or ERROR entry.
    /// </summary>
    [PluginName("Pliki_txt")]
    public class TXTFiles : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Resolves from the shared container; the static constructor registers the type with a
        /// container-controlled lifetime, so every read of Instance returns the same object and
        /// with it the same lock and PluginState.
        /// </summary>
        public static TXTFiles Instance
        {
            get
            {
                return ContainerFactory.DIContainer.Resolve<TXTFiles>();
            }
        }
        /// <summary>
        /// Runs once, before Instance is first read or the first object is built, so the
        /// registration exists before any Resolve made through Instance.
        /// </summary>
        static TXTFiles()
        {
            ContainerFactory.DIContainer.RegisterType<TXTFiles>(new Unity.Lifetime.ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// Guards every builder and settings reader; callers that share the object from Instance
        /// therefore have their file reads, the JSON write and the XML building done one at a time.
        /// </summary>
        object thisLock = new object();
        /// <summary>
        /// Fixed warehouse list that getXmlWarehouses turns into XML; no file is read for
        /// warehouses, so a new warehouse means a new entry in this initializer. Ids are strings.
        /// </summary>
        List<PrivovioWarehouse> warehousesDB = new List<PrivovioWarehouse>{ new PrivovioWarehouse { Id = "1", Name = "Magazyn 01" }, new PrivovioWarehouse { Id = "2", Name = "Magazyn Gdańsk" }, new PrivovioWarehouse { Id = "3", Name = "Magazyn Kraków" }, new PrivovioWarehouse { Id = "4", Name = "Magazyn pomocniczy" }, new PrivovioWarehouse { Id = "5", Name = "Magazyn Warszawa" } };
        public TXTFiles()
        { 
            // A freshly constructed object is never Working, so this always sets Registered.
            // Initialize later moves it to Working.
            if (PluginState != PluginStateEnum.Working)
            {
                PluginState = PluginStateEnum.Registered;
            }
        }

        /// <summary>
        /// Stan wtyczki
        /// </summary>
        public PluginStateEnum PluginState { get; private set; }

        //Odczytane z pliku parametry pluginu
        private static string jsonWyPath { get; set; }
        /// <summary>
        /// Input folder prefix for every JSON file read, joined by plain string concatenation, so
        /// the configured value must end with a path separator. Until Initialize runs it is null,
        /// and null plus a string gives the bare file name, which resolves against the working
        /// directory. jsonWyPath above is the matching output folder, used the same way.
        /// </summary>
        private static string jsonWePath { get; set; }
        /// <summary>
        /// A single drive letter without a colon; only when it holds exactly one character does
        /// setJsonDocument map the output folder to it and write there.
        /// </summary>
        private static string networkDrive { get; set; }
        /// <summary>
        /// The user name and the password below are handed to MapNetworkDrive.Mapping only when a
        /// drive letter is set.
        /// </summary>
        private static string networkUser { get; set; }
        private static string networkPass { get; set; }
        /// <summary>
        /// When true, output file names also carry the cleaned contractor name and city.
        /// </summary>
        private static bool addCNameToEdiFile { get; set; }


        /// <summary>
        /// Inicjalizacja wtyczki
        /// </summary>
        /// <param name="config"></param>
        public void Initialize(ConfigSettings config)
        {
            // inicjalizacja konfiguracji
            PluginState = PluginStateEnum.Working;

            // These are static, so one Initialize call sets the paths for every instance and a
            // later call replaces them for all.
            jsonWyPath = config.expPath;
            jsonWePath = config.impPath;
            networkDrive = config.NetworkDr;
            networkUser = config.NetworkUser;
            networkPass = config.NetworkPass;
            addCNameToEdiFile = config.AddCNameToEdiFile;
            Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin Initialize plugin"));
        }

        //Wywoływane przed zamknięciem 
        public void Finalize()
        {
            // Only the state changes; the static paths, credentials and flag keep the values
            // Initialize gave them.
            PluginState = PluginStateEnum.NotInitialized;
        }


        #region produkty
        /// <summary>
        /// Empty key: the whole product list sorted by name.
        /// </summary>
        public object GetProducts(string privovio)
        {
            return getXmlProducts(privovio);
        }
        /// <summary>
        /// Case-insensitive name fragment, ranked by where the fragment occurs;
        /// GetProductsByLocation below passes the same FROMNAME key.
        /// </summary>
        public object GetProductsByFromName(string privovio, string name)
        {
            return getXmlProducts(privovio, "FROMNAME", name);
        }

        public object GetProductsByLocation(string privovio, string name)
        {
            return getXmlProducts(privovio, "FROMNAME", name);
        }

        /// <summary>
        /// Case-insensitive symbol fragment, ranked by match position like the name search.
        /// </summary>
        public object GetProductsBySymbol(string privovio, string symbol)
        {
            return getXmlProducts(privovio, "SYMBOL", symbol);
        }

        /// <summary>
        /// Keeps products whose barcode begins with the given text, sorted by name.
        /// </summary>
        public object GetProductsByFromEan(string privovio, string ean)
        {
            return getXmlProducts(privovio, "FROMEAN", ean);
        }

        /// <summary>
        /// Exact barcode match, kept in the order of the products file.
        /// </summary>
        public object GetProductsByEan(string privovio, string ean)
        {
            return getXmlProducts(privovio, "EAN", ean);
        }

        /// <summary>
        /// WAREHOUSE has no branch of its own in getXmlProducts, so this returns the same
        /// name-sorted full list as GetProducts.
        /// </summary>
        public object GetProductsByWarehouse(string privovio, string id)
        {
            return getXmlProducts(privovio, "WAREHOUSE", id);
        }

        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
            // The id travels in val1 and the barcode in val2; the WAREHOUSE+EAN branch filters on
            // val2 alone.
            return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            // Builds the same query as GetProductsByWarehouseByEan.
            return getXmlProducts(privovio, "WAREHOUSE+EAN", id, ean);
        }

        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {
            // The name fragment is val2 here, since val1 holds the warehouse id.
            return getXmlProducts(privovio, "WAREHOUSE+FROMNAME", id, name);
        }

        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {
            // The symbol fragment is val2 here, since val1 holds the warehouse id.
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

        public byte[] GetProductImage(string ean)
        {
            // No image data is kept: the answer is an empty array for any barcode.
            return new byte[0];
        }
        #endregion

        #region Dokumenty
        public object GetDocuments(string magazynId)
        {
            // Empty key keeps every document, sorted by Date, under one PrivovioDocuments root
            // without products.
            return getXmlDocuments("", "", magazynId);
        }

        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {
            // Number, SuperNumber, Show and SHOW all upper-case into the same single-document
            // branch, so each answers one document with its products, an empty document or an
            // error element.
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
            return getXmlDocuments("SHOW", number, magazynId);
        }

        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            // AnyNumber matches only against the upper-cased value and returns a list without
            // products.
            return getXmlDocuments("AnyNumber", number, magazynId);
        }

        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            // Sends the same AnyNumber key as GetDocumentsByAnyNumber.
            return getXmlDocuments("AnyNumber", number, magazynId);
        }

        public object GetDocumentsByDate(string number, string magazynId)
        {
            // The value is compared as text against each document's Date.
            return getXmlDocuments("Date", number, magazynId);
        }

        public object GetDocumentsByContractor(string number, string magazynId)
        {
            // The value is matched as a case-sensitive fragment of the contractor NIP, not of the
            // name.
            return getXmlDocuments("Contractor", number, magazynId);
        }

        public Dictionary<string, string> CompleteDocument(object ob)
        {
            // Both write entry points share setJsonDocument; the result holds one entry, OK with
            // the file path or a message, or ERROR with a reason.
            return setJsonDocument(ob);
        }

        public Dictionary<string, string> SetDocument(object ob)
        {
            return setJsonDocument(ob);
        }

        public Dictionary<string, string> EditDocument(object ob)
        {
            // Callers get null here, not a dictionary.
            return null;
        }
        #endregion


        #region Kontrahenci

        public object GetContractors
        {
            get
            {
                // Default arguments give an empty key and no type, so every contractor sorted by
                // name.
                return getXmlContractors();
            }
        }

        public object GetContractorsByName(string name, string typ)
        {
            // typ "1" to "4" keeps only contractors whose matching isFiltrIdx flag is set; any
            // other value, including empty, applies no group filter.
            return getXmlContractors("NAME", name, typ);
        }

        public object GetContractorsBySymbol(string symbol, string typ)
        {
            return getXmlContractors("SYMBOL", symbol, typ);
        }

        public object GetContractorsByNip(string nip, string typ)
        {
            // NIP search is a case-sensitive prefix match, ordered by name.
            return getXmlContractors("NIP", nip, typ);
        }


        #endregion
        #region magazyny

        public object GetWarehouses
        {
            get
            {
                // Always the five fixed entries of warehousesDB.
                return getXmlWarehouses("");
            }
        }
        #endregion

        #region get_additional

        public Dictionary<string, string> GetInfo(string val1, string val2)
        {
            // Answers an empty dictionary for any arguments.
            return new Dictionary<string, string>();
        }

        public object GetProductBatchAttr(string prodId)
        {
            return null;
        }

        public object GetProductBatch(string prodId, string batchSignature)
        {
            // Returns only a header line, whatever the product and batch signature.
            return new List<string> { "--- AKTYWNE PARTIE ---" };
        }

        public List<string> GetAllowedDocumentTypes
        { 
            get
            {
                lock (thisLock)
                {
                    // Names come in the order Enum.GetValues gives; the list is rebuilt on every
                    // read, so a caller may change it freely.
                    List<string> list = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();

                    list.RemoveAll(d => d == DocumentTypes.NONE.ToString());

                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}", list.Count));

                    return list; 
                }
            }
        }
        #endregion
        #region settings

        /// <summary>
        /// Reads the contractor group names; each group number it reports is one of the contrType
        /// values getXmlContractors filters on.
        /// </summary>
        public WorkSettings GetWorkSettings()
        {
            lock(thisLock)
            {
                ContractorJsonGroups contractorGroups;
                //Odczytanie danych
                try
                {
                    
                    // Read from the input folder in Windows-1250, the same code page used for
                    // every JSON file here.
                    using (StreamReader reader = new StreamReader(jsonWePath + "grupowanieKontrahentow.json", Encoding.GetEncoding("Windows-1250")))
                    {
                        contractorGroups = JsonConvert.DeserializeObject<ContractorJsonGroups>(reader.ReadToEnd());
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin json error: {0}", ex.Message));
                    // An unreadable or malformed file ends here with isError false and an empty
                    // Error; only the two checks below set isError true.
                    return new WorkSettings { isError = false, Error = "" };
                }

                // DeserializeObject answers null for content such as the JSON literal null.
                if(contractorGroups == null)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin json error: ContractorJsonGroups null"));
                    return new WorkSettings { isError = true, Error = "Błąd odczytu pliku grupowanieKontrahentow.json" };
                }

                // Groups are taken in order and the first null one ends the scan: with Group1 and
                // Group2 set, Group3 null and Group4 set, only groups 1 and 2 are added.
                bool isFinish = false;
                WorkSettings configSettings = new WorkSettings();
                if (contractorGroups.Group1 != null)
                {
                    // Each entry is (group name, number, number), the number being the text "1" to
                    // "4".
                    configSettings.KindOfContractor.Add(new Tuple<string, string, string>(contractorGroups.Group1, "1", "1"));
                }
                else
                {
                    isFinish = true;
                }

                if (!isFinish && contractorGroups.Group2 != null)
                {
                    configSettings.KindOfContractor.Add(new Tuple<string, string, string>(contractorGroups.Group2, "2", "2"));
                }
                else
                {
                    isFinish = true;
                }

                if (!isFinish && contractorGroups.Group3 != null)
                {
                    configSettings.KindOfContractor.Add(new Tuple<string, string, string>(contractorGroups.Group3, "3", "3"));
                }
                else
                {
                    isFinish = true;
                }

                if (!isFinish && contractorGroups.Group4 != null)
                {
                    configSettings.KindOfContractor.Add(new Tuple<string, string, string>(contractorGroups.Group4, "4", "4"));
                }
                else
                {
                    isFinish = true;
                }

                // Reached when Group1 is null, because nothing is added after the first missing
                // group.
                if(configSettings.KindOfContractor.Count == 0)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin json error: ContractorJsonGroups brak KindOfContractor"));
                    return new WorkSettings { isError = true, Error = "Błąd odczytu pliku grupowanieKontrahentow.json" };
                }

                return configSettings;
            }
        }
        #endregion


        #region Private
        private XmlDocument getXmlWarehouses(string name = "")
        {
            lock (thisLock)
            {
                // Builds the XML with LINQ to XML and copies it into an XmlDocument through a
                // reader, the same route every builder here takes because callers receive
                // XmlDocument.
                XmlDocument doc = new XmlDocument();


                XDocument xDoc = new XDocument(
                       new XElement("PrivovioWarehouses",
                       (from w in warehousesDB
                        select
                              new XElement("PrivovioWarehouseItems",
                                  new XElement("Id",w.Id),
                                  new XElement("Name", w.Name)))));

                using (var xr = xDoc.CreateReader())
                    doc.Load(xr);

                // The root's children are the warehouse items, so this logs five; the fallback to
                // ChildNodes.Count gives zero for a document with no root.
                var cnt = doc.ChildNodes.Count > 0 ? doc.ChildNodes[0].ChildNodes.Count : doc.ChildNodes.Count;

                Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin: ilość zwróconych pozycji:{0}", cnt));
                return doc;
            }
        }


        /// <summary>
        /// Checks the incoming object, derives a safe file name and the saved document type, copies
        /// the data into JsonDocument and JsonProduct, then writes the file; each failure step
        /// returns early with one ERROR entry, so nothing is written after a refusal.
        /// </summary>
        private Dictionary<string, string> setJsonDocument(object ob)
        {
            lock (thisLock)
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                if (ob == null)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin: null dokument."));

                    result.Add("ERROR", "TxtFilesPlugin-null dokument");
                    return result;
                }

                PrivovioDocument doc = null;
                try
                {
                    // A direct cast throws InvalidCastException when the object is not an
                    // PrivovioDocument. That exception is turned into an "ERROR" entry.
                    doc = (PrivovioDocument)ob;
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "TxtFilesPlugin: Convert to PrivovioDocument error.");

                    result.Add("ERROR", "PrivovioDocument error");
                    return result;
                }

                DocumentTypes docType = doc.DocType;                //typ dokumentu
                // Only COMPLETE, ICComplete and UPDATE_COMPLETE content may be saved; any other
                // type is refused before the disk is touched.
                if ((doc.ContentDocType != ContentDocumentType.COMPLETE) && (doc.ContentDocType != ContentDocumentType.ICComplete) && (doc.ContentDocType != ContentDocumentType.UPDATE_COMPLETE))
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin: Brak możliwości kompletacji tego dokumentu."));

                    result.Add("ERROR", "TxtFilesPlugin-Brak możliwości kompletacji tego dokumentu.");
                    return result;
                }

                // Slashes, backslashes and spaces are stripped so the number fits in a file name:
                // "WZ 5/A" becomes "WZ5A", and an empty number becomes "doc".
                string docNumber = string.IsNullOrEmpty(doc.Number) ? "doc" : doc.Number;   //numer dokumentu

                docNumber = docNumber.Replace(@"\", "");
                docNumber = docNumber.Replace("/", "");
                docNumber = docNumber.Replace(" ", "");

                var now = DateTime.Now;
                var start = new DateTime(now.Year, 1, 1, 0, 0, 1);
                var seconds = now - start;
                // Seconds since one second past midnight on 1 January of the current year, rounded
                // and left-padded with zeros to eight digits: at 00:00:01 on 2 January that is
                // 86400, giving "00086400". A whole year stays under 32 million seconds, so eight
                // digits suffice.
                string nrTime = Math.Round(seconds.TotalSeconds, 0).ToString().PadLeft(8, '0');

                // Without a contractor name the timestamp text is used instead; quotes, slashes
                // and apostrophes are removed, spaces are kept.
                string docCont = string.IsNullOrEmpty(doc.ContractorName) ? nrTime : doc.ContractorName.Trim();
                docCont = docCont.Replace("\"", "");
                docCont = docCont.Replace(@"\", "");
                docCont = docCont.Replace(@"/", "");
                docCont = docCont.Replace(@"'", "");

                // A missing city gives an empty string; only slashes and backslashes are removed
                // from it.
                string docCity = string.IsNullOrEmpty(doc.ContractorCity) ? "" : doc.ContractorCity.Trim();
                docCity = docCity.Replace(@"\", "");
                docCity = docCity.Replace(@"/", "");
                // Set only after a successful drive mapping; while empty, the file goes to
                // jsonWyPath.
                string Path = "";                                                           //ścieżka
                string pathFile = "";
                // Starts as the incoming type and changes only through the rules below; the source
                // document's own DocType is left untouched.
                var newDocType = doc.DocType;                                               //typ dokumentu

                // For ICComplete and UPDATE_COMPLETE the saved type becomes its counterpart, PZN
                // and PZZ to WZ, PW to RW, RW to RWZ and FS to FZ, while other types keep their
                // own. For COMPLETE only PZWD changes, to WZ. The file records the mapped name in
                // DocType and the content type as its enum name.
                if (doc.ContentDocType == ContentDocumentType.ICComplete || doc.ContentDocType == ContentDocumentType.UPDATE_COMPLETE)
                {
                    switch (doc.DocType)
                    {
                        case DocumentTypes.PZN:
                            newDocType = DocumentTypes.WZ;
                            break;
                        case DocumentTypes.PW:
                            newDocType = DocumentTypes.RW;
                            break;
                        case DocumentTypes.RW:
                            newDocType = DocumentTypes.RWZ;
                            break;
                        case DocumentTypes.PZZ:
                            newDocType = DocumentTypes.WZ;
                            break;
                        case DocumentTypes.FS:
                            newDocType = DocumentTypes.FZ;
                            break;
                    }
                }
                else if (doc.DocType == DocumentTypes.PZWD)
                {
                    newDocType = DocumentTypes.WZ;
                }

                //Zapisuje dokument json
                JsonDocument jDoc = new JsonDocument()
                {
                    ContractorId = doc.ContractorId ,
                    ContractorName= doc.ContractorName,
                    ContractorNIP= doc.ContractorNIP,
                    ContractorCity= doc.ContractorCity,
                    Comment= doc.Uwagi,
                    Number= doc.Number,
                    Date= doc.Date,
                    ShopNumber= doc.ShopNumber,
                    Deliverer= doc.Deliverer,
                    ProductsCount= doc.ProductsCount,
                    Error= doc.Error,
                    isError= doc.isError,
                    WarehouseId= doc.WarehouseId,
                    DocType= Enum.GetName(typeof(DocumentTypes), newDocType),
                    ContentDocType = Enum.GetName(typeof(ContentDocumentType), doc.ContentDocType),
                    PrivovioProducts = new List<JsonProduct>()
                };
                // A document without a product list is still saved, with an empty PrivovioProducts
                // array.
                if (doc.PrivovioProducts != null)
                {
                    foreach (var prod in doc.PrivovioProducts)
                    {
                        // Only the fields listed here are copied into each JsonProduct.
                        JsonProduct p = new JsonProduct()
                        {
                            Barcode = prod.Barcode,
                            Description = prod.Description,
                            IsAdditionalBarcode = prod.IsAdditionalBarcode,
                            Jm = prod.Jm,
                            Name = prod.Name,
                            NewPrice = prod.NewPrice,
                            Price = prod.Price,
                            PriceLitr = prod.PriceLitr,
                            PriceSp = prod.PriceSp,
                            PriceZak = prod.PriceZak,
                            Quantity = prod.Quantity,
                            QuantityTimes = prod.QuantityTimes,
                            Symbol = prod.Symbol,
                            Vat = prod.Vat
                        };
                        jDoc.PrivovioProducts.Add(p);
                    }
                }




                // Mapping, path building and writing share this try, so any exception becomes one
                // generic ERROR entry and the detail goes only to the log.
                try
                {
                        // With expPath \\srv\out\ and drive "Z", the trailing backslash is
                        // dropped, \\srv\out is mapped to Z: and the file goes to Z:\.
                        if (networkDrive != "" && networkDrive.Length == 1)
                        {
                            string dirSh = jsonWyPath;
                            int l = dirSh.Length;
                            if (dirSh[l - 1] == '\\')
                            {
                                dirSh = dirSh.Substring(0, l - 1);
                            }

                            Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin: Mapowanie dysku sieciowego ({0}:){1}", networkDrive, dirSh));
                            var message = new MapNetworkDrive().Mapping(networkDrive, dirSh, networkUser, networkPass);
                            // Mapping reports failure as a non-empty message, which becomes the
                            // ERROR text before any file is opened.
                            if (message != "")
                            {
                                Logger.DefaultLogger.Log("TxtFilesPlugin: " + message);
                                result.Add("ERROR", "TxtFilesPlugin-" + message);
                                return result;
                            }
                            Path = string.Format(@"{0}:\", networkDrive);
                        }

                        string jsonPath = Path != "" ? Path : jsonWyPath;
                        // With addCNameToEdiFile set, number WZ5A, time 00086400, contractor Alfa
                        // and city Opole, the name is Doc_WZ5A_00086400_Alfa_Opole.json; without
                        // it, Doc_WZ5A_00086400.json. The folder is joined without a separator, so
                        // jsonWyPath must end with one.
                        pathFile = addCNameToEdiFile
                            ? String.Format(@"{0}{1}_{2}_{3}_{4}_{5}.json", jsonPath, "Doc", docNumber, nrTime, docCont, docCity)
                            : jsonPath + "Doc_" + docNumber + "_" + nrTime + ".json";

                        Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin: Tworzenie pliku JSON: {0}.", pathFile));

                        var encBase = Encoding.GetEncoding("Windows-1250");
                        // FileMode.Create replaces a file of the same name, which happens when one
                        // number is saved twice within the same second; the text is written in
                        // Windows-1250 like the input files, and disposing the writers flushes the
                        // JSON before the file closes.
                        using (var stream = new StreamWriter(File.Open(pathFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite), encBase))
                        using (JsonWriter writer = new JsonTextWriter(stream))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            serializer.Serialize(writer, jDoc);


                        }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "TxtFilesPlugin error: Create JSON dokument");
                    result.Add("ERROR", "TxtFilesPlugin-tworzenie JSON dokument.");
                    return result;
                }
                // For ICComplete the OK value is a Polish sentence naming the type and the path;
                // for the other content types it is the bare file path.
                if (doc.ContentDocType == ContentDocumentType.ICComplete)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin Skompletowano dokument {0} i utworzono dokument JSON: {1} numer {2}",  docType, doc.DocType, pathFile));
                    pathFile = String.Format("Skompletowano dokument {0} i utworzono dokument JSON: {1}  {2}", docType, doc.DocType, pathFile);
                    result.Add("OK", pathFile);
                }
                else
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin utworzono dokument JSON: {0}", pathFile));
                    result.Add("OK", pathFile);
                }

                return result;

            }
        }

        private XmlDocument getXmlDocuments(string key = "", string val = "", string magazynId = "-1")
        {
            lock (thisLock)
            {
                // Checks the key and warehouse id, loads dokumentyDoKompletacji.json, filters it
                // by key, then builds either one document with its products or a list of documents
                // without products.
                XmlDocument doc = new XmlDocument();

                List<String> keys = new List<string> { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR", "DATE" };
                // A substring test, not an exact match: "NUM" passes because NUMBER contains it,
                // then matches no case below and returns the date-sorted full list.
                if (!keys.Any(s => s.Contains(key.ToUpper())))
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin error: Błędny argument /{0}", key));
                    doc.LoadXml("<error>Błędny argument url</error>");
                    return doc;
                }

                int idWarehouse = 0;
                // magazynId must parse as a non-negative integer; "-1", the default, and text such
                // as "A1" both return the error document.
                if (!Int32.TryParse(magazynId, out idWarehouse) || idWarehouse < 0)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin error: Błędny argument: IdMagazyn= {0}", magazynId));
                    doc.LoadXml("<error>Błędny argument url</error>");
                    return doc;
                }

                List<PrivovioDocument> listDocsOryg = new List<PrivovioDocument>();
                //Odczytuje dokument json
                try
                {
                    using (StreamReader reader = new StreamReader(jsonWePath + "dokumentyDoKompletacji.json", Encoding.GetEncoding("Windows-1250")))
                    {
                        string json = reader.ReadToEnd();
                        // The file is expected to hold an object with an PrivovioDocumentItems
                        // list. A missing file or bad JSON returns an XML error document instead
                        // of throwing.
                        listDocsOryg = JsonConvert.DeserializeObject<PrivovioDocuments>(json).PrivovioDocumentItems;
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin json error: {0}", ex.Message));
                    doc.LoadXml("<error>json error: błąd w formacie pliku json </error>");
                    return doc;
                }

                // Starts as the whole list sorted by Date; the filtering branches below start
                // again from the file order, so only the unfiltered result is date-ordered.
                List<PrivovioDocument> listDocs = new List<PrivovioDocument>(listDocsOryg.OrderBy(d => d.Date).ToList());
                

                switch (key.ToUpper())
                {
                    case "SHOW":
                    case "NUMBER":
                    case "SUPERNUMBER":
                        // Matches when the number contains the value upper-cased or as typed: "fs"
                        // finds both FS/1 and fs/1.
                        listDocs = new List<PrivovioDocument>(listDocsOryg.Where(d => d.Number.Contains(val.ToUpper())||d.Number.Contains(val)).Select(d => d).ToList());
                        break;
                    case "ANYNUMBER":
                        // Only the upper-cased value is tried: "fs" finds FS/1 but not fs/1.
                        listDocs = new List<PrivovioDocument>(listDocsOryg.Where(d => d.Number.Contains(val.ToUpper())).Select(d => d).ToList());
                        break;
                    case "CONTRACTOR":
                        listDocs = new List<PrivovioDocument>(listDocsOryg.Where(d => d.ContractorNIP.Contains(val)).Select(d => d).ToList());
                        break;
                    case "DATE":
                        // Keeps documents whose Date text does not compare below val under
                        // String.Compare's culture-aware ordering; with a sortable date format
                        // this acts as an on-or-after filter.
                        listDocs = new List<PrivovioDocument>(listDocsOryg.Where(d => String.Compare(d.Date, val) != -1).Select(d => d).ToList());
                        break;
                }

                // NUMBER, SHOW and SUPERNUMBER build each matching document as a top-level element
                // with its products. Every other key wraps the documents in one "PrivovioDocuments"
                // root without products. An XDocument accepts only one root element, so these
                // three keys answer an empty document when nothing matches and an error when
                // several documents match.
                string root = key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER" ? "PrivovioDocument" : "PrivovioDocumentItems";
                if (root == "PrivovioDocument" && listDocs.Count != 1)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin: ilość dokumentów o numerze {0}: {1}", val, listDocs.Count));
                    if (listDocs.Count > 1)
                        doc.LoadXml("<error>oczekiwano jednego dokumentu a nie kolekcji</error>");
                    return doc;
                }

                // Both shapes repeat the same document fields, so a field added to one has to be
                // added to the other; only the single-document shape nests a PrivovioProducts
                // element per product.
                using (XmlReader xr = ((key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER") ?
                    new XDocument(
                       (from d in listDocs
                        select
                              new XElement(root,
                                  new XElement("Date", d.Date),
                                  new XElement("ContractorCity", d.ContractorCity),
                                  new XElement("ContractorName", d.ContractorName),
                                  new XElement("ContractorNIP", d.ContractorNIP),
                                  new XElement("AllowIncomplete",d.AllowIncomplete),
                                  new XElement("KontrId", d.ContractorId),
                                  new XElement("DocType", d.DocType),
                                  new XElement("Number", d.Number),
                                  new XElement("ProductsCount", d.ProductsCount),
                                  new XElement("WarehouseId", d.WarehouseId),
                            from p in d.PrivovioProducts
                            select
                            new XElement("PrivovioProducts",
                                        new XElement("Name", p.Name),
                                        new XElement("Symbol", p.Symbol),
                                        new XElement("Barcode", p.Barcode),
                                        new XElement("Description", p.Description),
                                        new XElement("Price", p.Price),
                                        new XElement("Quantity", p.Quantity),
                                        new XElement("Vat", p.Vat),
                                        new XElement("Id",p.Id),
                                        new XElement("Jm", p.Jm)
                                        ))))
                        :
                    new XDocument(
                    new XElement("PrivovioDocuments",
                    (from d in listDocs
                     select
                     new XElement(root,
                                new XElement("Date", d.Date),
                                 new XElement("ContractorCity", d.ContractorCity),
                                  new XElement("ContractorName", d.ContractorName),
                                  new XElement("ContractorNIP", d.ContractorNIP),
                                  new XElement("AllowIncomplete", d.AllowIncomplete),
                                  new XElement("KontrId", d.ContractorId),
                                  new XElement("DocType", d.DocType),
                                  new XElement("Number", d.Number),
                                  new XElement("ProductsCount", d.ProductsCount),
                                  new XElement("WarehouseId", d.WarehouseId)))))).CreateReader())
                    {
                    doc.Load(xr);
                }

                var count = 0;
                if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
                {
                    // For the single-document keys the document itself holds the item, so this
                    // count is 1.
                    count = doc.ChildNodes.Count;
                }
                else
                {
                    // In the list shape the root's children are the documents, so this is the
                    // number of documents returned.
                    count = doc.ChildNodes.Count > 0 ? doc.ChildNodes[0].ChildNodes.Count : doc.ChildNodes.Count;
                }

                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin(getDocuments) ilość zwróconych pozycji:{0}", count));
               

                return doc;
            }
        }


        /// <summary>
        /// Pobiera listę kontrahentów określonego typu
        /// </summary>
        /// <param name="key">Rodzaj argumentu</param>
        /// <param name="arg">Argument</param>
        /// <param name="contrType">Typ kontrahenta (1-4)</param>
        /// <returns></returns>
        private XmlDocument getXmlContractors(string key = "", string arg = "", string contrType = "")
        {
            // Loads kontrahenci.json, filters by key and group flag, ranks name and symbol matches
            // by position, and returns everything under a PrivovioContractors root.
            lock (thisLock)
            {
                XmlDocument doc = new XmlDocument();
                List<PrivovioContractor> listCont = new List<PrivovioContractor>();

                //Odczytuje plik json
                try
                {
                    using (StreamReader reader = new StreamReader(jsonWePath + "kontrahenci.json", Encoding.GetEncoding("Windows-1250")))
                    {
                        string json = reader.ReadToEnd();
                        listCont = JsonConvert.DeserializeObject<PrivovioContractors>(json).PrivovioContractorItems;
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin json error: {0}", ex.Message));
                    // The exception message is placed inside the error element as it stands.
                    doc.LoadXml(String.Format("<error>json error: {0} </error>", ex.Message));
                    return doc;
                }


                List<PrivovioContractor> listCon;

                // key is compared as given, without upper-casing, so only the exact strings NAME,
                // SYMBOL and NIP select a filter; anything else returns all contractors sorted by
                // name.
                switch (key)
                {
                    case "NAME":
                        switch (contrType)
                        {
                            case "1":
                                listCon = listCont.Where(n => n.isFiltrIdx1 && n.Name.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Name).ToList();
                                break;
                            case "2":
                                listCon = listCont.Where(n => n.isFiltrIdx2 && n.Name.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Name).ToList();
                                break;
                            case "3":
                                listCon = listCont.Where(n => n.isFiltrIdx3 && n.Name.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Name).ToList();
                                break;
                            case "4":
                                listCon = listCont.Where(n => n.isFiltrIdx4 && n.Name.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Name).ToList();
                                break;
                            default:
                                listCon = listCont.Where(n => n.Name.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Name).ToList();
                                break;
                        }

                        var d = new List<PrivovioContractor>();
                        foreach (var c in listCon)
                        {
                            // Idx is the 1-based position of the match: searching "ab", "ABC" gets
                            // 1 and "XAB" gets 2, so ABC comes first. OrderBy is stable, so equal
                            // Idx values keep the alphabetical order from the filter.
                            var idx = c.Name.ToUpper().IndexOf(arg.ToUpper());
                            idx++;
                            c.Idx = idx;
                            d.Add(c);
                        }
                        // Idx is written onto the objects deserialized for this call, so each call
                        // ranks afresh.
                        listCon = d.OrderBy(c => c.Idx).Select(c => c).ToList();
                        break;
                    case "SYMBOL":
                        switch (contrType)
                        {
                            case "1":
                                listCon = listCont.Where(n => n.isFiltrIdx1 && n.Symbol.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Symbol).ToList();
                                break;
                            case "2":
                                listCon = listCont.Where(n => n.isFiltrIdx2 && n.Symbol.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Symbol).ToList();
                                break;
                            case "3":
                                listCon = listCont.Where(n => n.isFiltrIdx3 && n.Symbol.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Symbol).ToList();
                                break;
                            case "4":
                                listCon = listCont.Where(n => n.isFiltrIdx4 && n.Symbol.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Symbol).ToList();
                                break;
                            default:
                                listCon = listCont.Where(n => n.Symbol.ToUpper().Contains(arg.ToUpper())).OrderBy(c => c.Symbol).ToList();
                                break;
                        }
                        var e = new List<PrivovioContractor>();
                        foreach (var c in listCon)
                        {
                            // Same position ranking as the name search, applied to the symbol.
                            var idx = c.Symbol.ToUpper().IndexOf(arg.ToUpper());
                            idx++;
                            c.Idx = idx;
                            e.Add(c);
                        }
                        listCon = e.OrderBy(c => c.Idx).Select(c => c).ToList();
                        break;
                    case "NIP":
                        switch (contrType)
                        {
                            case "1":
                                // Prefix match on NIP as typed, ordered by name; Idx is not
                                // recomputed in this branch.
                                listCon = listCont.Where(n => n.isFiltrIdx1 && n.NIP.StartsWith(arg)).OrderBy(c => c.Name).ToList();
                                break;
                            case "2":
                                listCon = listCont.Where(n => n.isFiltrIdx2 && n.NIP.StartsWith(arg)).OrderBy(c => c.Name).ToList();
                                break;
                            case "3":
                                listCon = listCont.Where(n => n.isFiltrIdx3 && n.NIP.StartsWith(arg)).OrderBy(c => c.Name).ToList();
                                break;
                            case "4":
                                listCon = listCont.Where(n => n.isFiltrIdx4 && n.NIP.StartsWith(arg)).OrderBy(c => c.Name).ToList();
                                break;
                            default:
                                listCon = listCont.Where(n => n.NIP.StartsWith(arg)).OrderBy(c => c.Name).ToList();
                                break;
                        }
                        break;
                    default:
                        listCon = listCont.OrderBy(c => c.Name).ToList();
                        break;
                }


                // Every contractor field, the computed Idx and all four group flags go into each
                // PrivovioContractorItems element.
                XDocument xDoc = new XDocument(
                       new XElement("PrivovioContractors",
                       (from c in listCon
                        select
                        new XElement("PrivovioContractorItems",
                        new XElement("ContractorIdInWarehouse", c.ContractorIdInWarehouse),
                        new XElement("Name", c.Name),
                        new XElement("NIP", c.NIP),
                        new XElement("Idx", c.Idx),
                        new XElement("Address", c.Address),
                        new XElement("Symbol", c.Symbol),
                        new XElement("Extra", c.Extra),
                        new XElement("IsFiltrIdx1", c.isFiltrIdx1),
                        new XElement("IsFiltrIdx2", c.isFiltrIdx2),
                        new XElement("IsFiltrIdx3", c.isFiltrIdx3),
                        new XElement("IsFiltrIdx4", c.isFiltrIdx4)))));


                using (XmlReader xr = xDoc.CreateReader())
                    doc.Load(xr);

                // The root's children are the contractor items, so this logs the number returned.
                var cnt = doc.ChildNodes.Count > 0 ? doc.ChildNodes[0].ChildNodes.Count : doc.ChildNodes.Count;

                Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin(getContractors) ilość zwróconych pozycji:{0}", cnt));


                return doc;
            }
        }

        private XmlDocument getXmlProducts(string privovio, string key = "", string val1 = "", string val2 = "")
        {
            // Normalises the privovio argument, checks the key, loads produkty.json, filters and
            // ranks by key, and returns the products under a PrivovioProduct root.
            lock (thisLock)
            {
                XmlDocument doc = new XmlDocument();

                try
                {
                    // Unless the value is "PRIVOVIO" in any case, only the text before the first
                    // dot is kept. The empty catch absorbs the NullReferenceException raised for a
                    // null value.
                    if (privovio.ToUpper() != "PRIVOVIO")
                    {
                        privovio = privovio.Split('.')[0];
                    }
                }
                catch
                {
                }

                List<String> keys = new List<string> { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" };
                // A substring test, as in getXmlDocuments: "WARE" passes and then, matching no
                // case, returns the full name-sorted list.
                if (!keys.Any(k => k.Contains(key.ToUpper())))
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin error: Błędny argument /{0}", key));
                    doc.LoadXml("<error>Błędny argument url</error>");

                    return doc;
                }

                List<Product> listProd = new List<Product>();
                //Odczytuje dokument json
                try
                {
                    
                    // Each call reads the whole file again, so changes to it show up on the next
                    // query.
                    using (StreamReader reader = new StreamReader(jsonWePath + "produkty.json", Encoding.GetEncoding("Windows-1250")))
                    {
                        string json = reader.ReadToEnd();
                        listProd = JsonConvert.DeserializeObject<PrivovioProduct>(json).PrivovioProducts;
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin json error: {0}", ex.Message));
                    doc.LoadXml(String.Format("<error>json error: {0} </error>", ex.Message));
                    return doc;
                }

                // The default result, kept for the empty key and for WAREHOUSE, which has no case
                // of its own.
                List<Product> listProds = new List<Product>(listProd.OrderBy(p => p.Name).ToList());
                switch (key.ToUpper())
                {
                    case "FROMNAME":
                        // Case-insensitive name fragment; each hit gets idx, the 1-based position
                        // of the fragment, and the list is reordered by it so names starting with
                        // the fragment come first, alphabetical within each position.
                        listProds = new List<Product>(listProd.Where(p => p.Name.ToUpper().Contains(val1.ToUpper())).OrderBy(p => p.Name).Select(p => p).ToList());
                        var pd = new List<Product>();
                        foreach(var p in listProds)
                        {
                            var idx = p.Name.ToUpper().IndexOf(val1.ToUpper());
                            idx++;
                            p.idx = idx;
                            pd.Add(p);
                        }
                        listProds = pd.OrderBy(p => p.idx).Select(p => p).ToList();
                        break;
                    case "SYMBOL":
                        // Same ranking as FROMNAME, applied to the symbol and starting from symbol
                        // order.
                        listProds = new List<Product>(listProd.Where(p => p.Symbol.ToUpper().Contains(val1.ToUpper())).OrderBy(p => p.Symbol).Select(p => p).ToList());
                        var pa = new List<Product>();
                        foreach(var p in listProds)
                        {
                            var idx = p.Symbol.ToUpper().IndexOf(val1.ToUpper());
                            idx++;
                            p.idx = idx;
                            pa.Add(p);
                        }
                        listProds = pa.OrderBy(p => p.idx).Select(p => p).ToList();
                        break;
                    case "EAN":
                        // Exact barcode equality on an unsorted copy, so matches keep the order of
                        // the file.
                        listProds = new List<Product>(listProd);
                        listProds.RemoveAll(p => p.Barcode != val1);
                        break;
                    case "FROMEAN":
                        // Barcode prefix match, sorted by name.
                        listProds = new List<Product>(listProd.Where(p => p.Barcode.StartsWith(val1)).OrderBy(p => p.Name).Select(p => p).ToList());
                        break;
                    case "WAREHOUSE+EAN":
                        // Sorted by name first, then only products whose barcode equals val2 are
                        // kept.
                        listProds = new List<Product>(listProd.OrderBy(p => p.Name).ToList());
                        listProds.RemoveAll(p => p.Barcode != val2);
                        break;
                    case "WAREHOUSE+FROMNAME":
                        // Same ranking as FROMNAME, but on val2, because val1 holds the warehouse
                        // id.
                        listProds = new List<Product>(listProd.Where(p => p.Name.ToUpper().Contains(val2.ToUpper())).OrderBy(p => p.Name).Select(p => p).ToList());
                        var pb = new List<Product>();
                        foreach(var p in listProds)
                        {
                            var idx = p.Name.ToUpper().IndexOf(val2.ToUpper());
                            idx++;
                            p.idx = idx;
                            pb.Add(p);
                        }
                        listProds = pb.OrderBy(p => p.idx).Select(p => p).ToList();
                        break;
                    case "WAREHOUSE+SYMBOL":
                        listProds = new List<Product>(listProd.Where(p => p.Symbol.ToUpper().Contains(val2.ToUpper())).OrderBy(p => p.Symbol).Select(p => p).ToList());
                        var pc = new List<Product>();
                        foreach(var p in listProds)
                        {
                            var idx = p.Symbol.ToUpper().IndexOf(val2.ToUpper());
                            idx++;
                            p.idx = idx;
                            pc.Add(p);
                        }
                        listProds = pc.OrderBy(p => p.idx).Select(p => p).ToList();
                        break;
                }




                // Each product element also holds one Info element per entry of its Info list,
                // each listing that entry's Note strings.
                XDocument xDoc = new XDocument(
                       new XElement("PrivovioProduct",
                       (from prod in listProds
                        select
                        new XElement("PrivovioProducts",
                                  new XElement("Name", prod.Name),
                                  new XElement("Symbol", prod.Symbol),
                                  new XElement("IsImage", prod.IsImage),
                                  new XElement("Price", prod.Price),
                                  new XElement("Description", prod.Description),
                                  new XElement("Barcode", prod.Barcode),
                                  new XElement("Jm", prod.Jm),
                                  new XElement("IsAdditionalBarcode", prod.IsAdditionalBarcode),
                                  new XElement("QuantityTimes", prod.QuantityTimes),
                                  new XElement("Quantity", prod.Quantity),
                                  new XElement("Vat", prod.Vat),
                                  new XElement("PriceSp", prod.PriceSp),
                                  new XElement("PriceZak", prod.PriceZak),
                                  new XElement("PriceLitr", prod.PriceLitr),
                                  new XElement("WhatPrices", prod.WhatPrices),
                                  new XElement("idx", prod.idx),
                                  new XElement("WarehouseState", prod.WarehouseState),
                                  new XElement("Additives", prod.Additives),
                                  new XElement("IsProductBatch",prod.IsProductBatch),
                            from info in prod.Info
                            select
                            new XElement("Info",
                                        from detail in info.Note
                                        select
                                        new XElement("Note", detail)
                                        )))));

                using (XmlReader xr = xDoc.CreateReader())
                    doc.Load(xr);

                // The root's children are the product items, so this logs the number returned.
                var cnt = doc.ChildNodes.Count > 0 ? doc.ChildNodes[0].ChildNodes.Count : doc.ChildNodes.Count;

                Logger.DefaultLogger.Log(String.Format("TxtFilesPlugin(getProducts) ilość zwróconych pozycji:{0}", cnt));

                return doc;
            }
        }
        #endregion
        #region settings model
        /// <summary>
        /// Shape of grupowanieKontrahentow.json for GetWorkSettings; Group1 to Group4 hold the
        /// group names and are read in that order.
        /// </summary>
        public class ContractorJsonGroups
        {
          public string Group1 { get; set; }
          public string Group2 { get; set; }
          public string Group3 { get; set; }
          public string Group4 { get; set; }
        
        }

        #endregion 

    }
}
