/*
 * Handles the plugin's document and product requests for the Subiekt nexo ERP. Document requests
 * are checked, stored in shared instance fields, and handed to a worker on an STA thread. The
 * caller then blocks on a reset event and reads the worker's result fields. The answer is a
 * dictionary holding a single "OK" or "ERROR" entry. One client's MW documents are written to a
 * JSON file on disk instead of going to a worker. Product lookups choose a price rule from the
 * document type, then get PrivovioProduct XML either from a direct FOR XML query or from a Sfera
 * worker thread, and report failures as an error XML document.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Completes a document. The whole call, including a wait of up to an hour, runs inside the
        /// thisLock lock, so any other locked operation on this instance waits until it finishes.
        /// </summary>
        private Dictionary<string, string> completeSubiektDocument(object ob)
        {
            lock (thisLock)
            {
                // The flag is cleared before any early return, so a rejected call never leaves the
                // previous call's success flag behind.
                completeSubiektDocumentIsOK = false;
                Dictionary<string, string> retList = new Dictionary<string, string>();
                if (ob == null)
                {
                    Logger.DefaultLogger.Log("SubiektNexo: null dokument.");
                    retList.Add("ERROR", "SubiektNexo-null dokument");
                    return retList;
                }
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("SubiektNexo: Brak dostępu do bazy danych.");
                    retList.Add("ERROR", "SubiektNexo-brak dostępu do bazy");
                    return retList;
                }
                try
                {
                    // A non-PrivovioDocument argument makes the cast throw InvalidCastException,
                    // which the catch turns into an ERROR entry. On success the document is held
                    // in a shared field for the worker thread to read.
                    privovioCompleteDok = (PrivovioDocument)ob;
                    string whatdoc = privovioCompleteDok.DocType == DocumentTypes.MW ? "Kompletacja" : "Kompletacja";
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo: {0} dokumentu ({1}):{2}", whatdoc, privovioCompleteDok.DocType, privovioCompleteDok.Number));
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "SubiektNexo");
                    retList.Add("ERROR", "PrivovioSerwis-niewłaściwy obiekt PrivovioDocument.");
                    return retList;
                }
                if (privovioCompleteDok.PrivovioProducts == null || privovioCompleteDok.PrivovioProducts.Count == 0)
                {
                    Logger.DefaultLogger.Log("SubiektNexo: Dokument nie zawiera pozycji.");
                    retList.Add("ERROR", "SubiektNexo-dokument nie zawiera pozycji");
                    return retList;
                }
                // Only negative Ids are rejected here, so WarehouseId 0 gets through.
                // setSubiektDocument also rejects 0.
                if (privovioCompleteDok.WarehouseId < 0)
                {
                    Logger.DefaultLogger.Log("SubiektNexo: Brak Id magazynu.");
                    retList.Add("ERROR", "SubiektNexo-Brak Id magazynu");
                    return retList;
                }
                // The connection settings are rebuilt from sqlConnString on every call, before a
                // worker is started.
                connectionBuilder = new SqlConnectionStringBuilder
                {
                    ConnectionString = sqlConnString
                };
                completeSubiektDocumentIsOK = false;
                // The result text is cleared as well, so a worker that never writes it yields an
                // empty OK or ERROR value rather than the previous call's text.
                completeSubiektDocumentResultStr = "";
                // For the Zalvolia client an MW document never reaches a worker thread. It is
                // written as a JSON file, and that method's dictionary is returned as is.
                if (client == Client.Zalvolia && privovioCompleteDok.DocType == DocumentTypes.MW)
                {
                    return setJsonDocument(privovioCompleteDok);
                }
                Thread confirmationThread = privovioCompleteDok.DocType == DocumentTypes.MW || privovioCompleteDok.DocType == DocumentTypes.RW ?
                    new Thread(ThreadConfirmationSubiektDocument) :
                    new Thread(ThreadConfirmationSubiektDocument);
                // SetApartmentState only works before Start, so it must stay above that call.
                confirmationThread.SetApartmentState(ApartmentState.STA);
                // The event is reset before the thread starts, so a signal left over from an
                // earlier run cannot end this wait early.
                syncEventConfirmationDoc.Reset();
                confirmationThread.Start();
                // 3600000 ms is one hour. If the worker has not signalled by then, it is aborted
                // and the caller gets ERROR "timeOut".
                if (!syncEventConfirmationDoc.WaitOne(3600000))
                {
                    confirmationThread.Abort();
                    Logger.DefaultLogger.Log(string.Format("Wątek utworzenia dokumentu w SubiektNexo został przerwany ze względu na timeout."));
                    retList.Add("ERROR", "timeOut");
                    return retList;
                }
                // The worker's flag picks the key, and the worker's result string is the value in
                // both cases.
                if (completeSubiektDocumentIsOK)
                {
                    retList.Add("OK", completeSubiektDocumentResultStr);
                }
                else
                {
                    retList.Add("ERROR", completeSubiektDocumentResultStr);
                }
                return retList;
            }
        }

        /// <summary>
        /// Serializes the document and its products into the ZalvoliaModel JSON shape and writes
        /// the file. Any exception, including one from a null Number in the file name, is caught
        /// and returned as an ERROR entry holding the exception message.
        /// </summary>
        private Dictionary<string, string> setJsonDocument(PrivovioDocument doc)
        {
            try
            {
                var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The target folder is the plugin assembly's folder with every "Plugins" in the
                // path replaced by "Documents", so …\Plugins becomes …\Documents. The folder is
                // created if it does not exist.
                path = path.Replace("Plugins", "Documents");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                var jdoc = new Model.ZalvoliaModel.JsonDocument
                {
                    ContractorId = doc.ContractorId,
                    ContractorName = doc.ContractorName,
                    ContractorNIP = doc.ContractorNIP,
                    ContractorCity = doc.ContractorCity,
                    Comment = doc.Uwagi,
                    Number = doc.Number,
                    Date = doc.Date,
                    ShopNumber = doc.ShopNumber,
                    Deliverer = doc.Deliverer,
                    ProductsCount = doc.ProductsCount,
                    Error = doc.Error,
                    isError = doc.isError,
                    WarehouseId = doc.WarehouseId,

                    DocType = Enum.GetName(typeof(DocumentTypes), doc.DocType),
                    ContentDocType = Enum.GetName(typeof(ContentDocumentType), doc.ContentDocType),
                    PrivovioProducts = new List<Model.ZalvoliaModel.JsonProduct>()
                };
                // A null product list still produces a file, with an empty PrivovioProducts array.
                if (doc.PrivovioProducts != null)
                {
                    foreach (var p in doc.PrivovioProducts)
                    {
                        var jprod = new Model.ZalvoliaModel.JsonProduct
                        {
                            Barcode = p.Barcode,
                            Description = p.Description,
                            IsAdditionalBarcode = p.IsAdditionalBarcode,
                            Jm = p.Jm,
                            Name = p.Name,
                            NewPrice = p.NewPrice,
                            Price = p.Price,
                            PriceLitr = p.PriceLitr,
                            PriceSp = p.PriceSp,
                            PriceZak = p.PriceZak,
                            Quantity = p.Quantity,
                            QuantityTimes = p.QuantityTimes,
                            Symbol = p.Symbol,
                            Vat = p.Vat
                        };
                        jdoc.PrivovioProducts.Add(jprod);
                    }
                }
                // The file name is Number with '/' turned into '_', then an underscore, then the
                // contractor name, each cleaned by toFileNamePart. For example, Number "MW/12/A"
                // with contractor "X" gives "MW_12_A_X.json".
                var filename = string.Format(@"{0}\{1}_{2}.json", path, toFileNamePart(doc.Number.Replace('/', '_')), toFileNamePart(doc.ContractorName));
                Logger.DefaultLogger.Log(string.Format("SubiektNexo: Tworzenie pliku JSON: {0}.", filename));
                // The file is written in the Windows-1250 code page, not in the StreamWriter
                // default UTF-8.
                var enc = Encoding.GetEncoding("Windows-1250");
                // FileMode.Create overwrites an existing file with the same name, so sending the
                // same number and contractor again replaces the earlier file.
                using (StreamWriter file = new StreamWriter(File.Open(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite), enc))
                {
                    using (JsonWriter writer = new JsonTextWriter(file))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(writer, jdoc);
                    }
                }
                // The OK value is "Zapisano: " followed by the full path of the file written.
                return new Dictionary<string, string> { { "OK", string.Format("Zapisano: {0}", filename) } };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, string> { { "ERROR", ex.Message } };
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in a Windows file name with '_', so the length
        /// stays the same, for example "A:B" becomes "A_B". A null value gives an empty string.
        /// </summary>
        private static string toFileNamePart(string value)
        {
            if (value == null)
            {
                return "";
            }
            var invalid = Path.GetInvalidFileNameChars();
            return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Editing is always refused with an ERROR entry. The call still takes the lock, so it
        /// waits for any document or product operation already in progress.
        /// </summary>
        private Dictionary<string, string> editSubiektDocument(object ob)
        {
            lock (thisLock)
            {
                Dictionary<string, string> retList = new Dictionary<string, string>();
                Logger.DefaultLogger.Log("SubiektNexo: wywołanie edycji dokumetu. Operacja niedozwolona.");
                retList.Add("ERROR", "subiektNexo-Operacja edycji dokumentu jest niedozwolona.");
                return retList;
            }
        }

        /// <summary>
        /// Starts the worker on its own STA thread and returns at once. There is no lock, no event
        /// wait and no result.
        /// </summary>
        private void PustyPrzebiegNewDocument()
        {
            Thread pustyPrzebiegThread = new Thread(ThreadPustyPrzebiegNewSubiektDocument);
            pustyPrzebiegThread.SetApartmentState(ApartmentState.STA);
            pustyPrzebiegThread.Start();
        }

        /// <summary>
        /// Creates a new document through a worker thread. The checks run in a fixed order: Sfera
        /// mode, null, type cast, content type NEW, non-empty product list, then a warehouse Id
        /// above 0. The first one that fails decides the ERROR text.
        /// </summary>
        private Dictionary<string, string> setSubiektDocument(object ob)
        {
            lock (thisLock)
            {
                Dictionary<string, string> retList = new Dictionary<string, string>();
                // When bySfera is false, every document creation is refused before the argument is
                // even looked at.
                if (!bySfera)
                {
                    Logger.DefaultLogger.Log("SubiektNexo: Tworzenie dokumentów tylko przez Sferę.");
                    retList.Add("ERROR", "Odmowa: Operacje na dokumentach tylko przez Sferę.");
                    return retList;
                }
                if (ob == null)
                {
                    Logger.DefaultLogger.Log("SubiektNexo: null dokument.");
                    retList.Add("ERROR", "subiektNexo-null dokument");
                    return retList;
                }
                try
                {
                    privovioInsertedDoc = (PrivovioDocument)ob;
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "SubiektNexo: object not privovioDocument type");
                    retList.Add("ERROR", "object not privovioDocument type");
                    return retList;
                }
                if (privovioInsertedDoc.ContentDocType != ContentDocumentType.NEW)
                {
                    Logger.DefaultLogger.Log("SubiektNexo: zły typ dokumentu:" + privovioInsertedDoc.ContentDocType.ToString() + "; Oczekiwano typu NEW.");
                    retList.Add("ERROR", "subiektNexo-zły typ dokumentu:" + privovioInsertedDoc.ContentDocType.ToString());
                    return retList;
                }
                if (privovioInsertedDoc.PrivovioProducts == null || privovioInsertedDoc.PrivovioProducts.Count == 0)
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo: Dokument {0} nie zawiera pozycji.", privovioInsertedDoc.Number));
                    retList.Add("ERROR", "dokument nie zawiera pozycji.");
                    return retList;
                }
                if (privovioInsertedDoc.WarehouseId <= 0)
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo: Dokument {0} nie zawiera magazynu docelowego.", privovioInsertedDoc.Number));
                    retList.Add("ERROR", "dokument nie zawiera magazynu docelowego.");
                    return retList;
                }
                int mag = 0;
                // For MM and RMM the ContractorId has to parse as an integer target warehouse Id.
                // When it does not parse, TryParse leaves mag at 0, so the log line reports Id 0.
                if (privovioInsertedDoc.DocType == DocumentTypes.MM || privovioInsertedDoc.DocType == DocumentTypes.RMM)
                {
                    if (!int.TryParse(privovioInsertedDoc.ContractorId, out mag))
                    {
                        Logger.DefaultLogger.Log("SubiektNexo: Brak magazynu docelowego o Id: " + mag.ToString() + " dla dokumentu typu MM");
                        retList.Add("ERROR", "Błąd odczytu magazynu docelowego z SubiektNexo dla dokumentu typu MM.");
                        return retList;
                    }
                }
                Logger.DefaultLogger.Log(string.Format("SubiektNexo: Tworzenie dokumentu ({0}):{1}", privovioInsertedDoc.DocType, privovioInsertedDoc.Number));
                connectionBuilder = new SqlConnectionStringBuilder
                {
                    ConnectionString = sqlConnString
                };
                // The worker reports back through these two fields, which are read only after the
                // event is signalled. They are reset here so that a worker which never sets them
                // reads as failure with an empty message.
                ThreadProcInsertedDocResult = false;
                ThreadProcInsertedDocResultDocNumber = "";
                Thread newDocumentThread = new Thread(ThreadNewSubiektDocument);
                newDocumentThread.SetApartmentState(ApartmentState.STA);
                // The event is reset before the worker starts. The wait is the same one hour as
                // for completion.
                syncEventInsertedDoc.Reset();
                newDocumentThread.Start();
                // If the worker has not signalled within an hour, it is aborted and "timeOut" is
                // returned. Otherwise the result fields decide between OK and ERROR, and the text
                // is either the document number or the failure message.
                if (!syncEventInsertedDoc.WaitOne(3600000))
                {
                    newDocumentThread.Abort();
                    Logger.DefaultLogger.Log(string.Format("Wątek utworzenia dokumentu w SubiektNexo został przerwany ze względu na timeout."));
                    retList.Add("ERROR", "timeOut");
                    return retList;
                }
                if (ThreadProcInsertedDocResult)
                {
                    retList.Add("OK", ThreadProcInsertedDocResultDocNumber);
                }
                else
                {
                    retList.Add("ERROR", ThreadProcInsertedDocResultDocNumber);
                }
                return retList;
            }
        }

        /// <summary>
        /// The privovio argument names a document type as its text before the first dot, for example
        /// "WZ.xml" gives WZ. "PRIVOVIO", or any text that does not parse, leaves the type as
        /// NONE because the parse exception is swallowed. The document type decides which price
        /// goes into Price.
        /// </summary>
        private XmlDocument getProducts(string privovio, string key = "", string val1 = "", string val2 = "")
        {
            lock (thisLock)
            {
                // Any failure in the block below, including a null privovio that makes ToUpper
                // throw, leaves the type at NONE, and the lookup then uses the record (evidence)
                // price.
                var whatDoc = DocumentTypes.NONE;
                try
                {
                    if (privovio.ToUpper() != "PRIVOVIO")
                    {
                        privovio = privovio.Split('.')[0];
                        whatDoc = (DocumentTypes)Enum.Parse(typeof(DocumentTypes), privovio);
                    }
                }
                catch (Exception)
                {
                }
                XmlDocument retDoc = new XmlDocument();
                var okKey = new List<string> { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" };
                // A key passes when its upper-case form appears anywhere inside one of the listed
                // keys. So "", "ean" and "Warehouse+Ean" all pass, and the check is
                // case-insensitive.
                bool ok = okKey.Any(k => k.Contains(key.ToUpper()));
                if (!ok)
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektNexoPlugin error: Błędny argument /{0}", key));
                    retDoc.LoadXml("<error>Błędny argument url</error>");
                    return retDoc;
                }
                // The first character of sferaBit chooses the route. '1' means the Sfera worker
                // thread, and anything else means the direct SQL query.
                if (sferaBit[0] == '1')
                {
                    return getXmlProductsBySfera(whatDoc, key, val1, val2);
                }
                else
                {
                    return getXmlProducts(whatDoc, key, val1, val2);
                }
            }
        }

        /// <summary>
        /// Builds product XML straight from the ERP database using FOR XML. The root is
        /// PrivovioProduct, with one PrivovioProducts element per row. The Sfera path produces the
        /// same shape.
        /// </summary>
        private XmlDocument getXmlProducts(DocumentTypes privovioDocType, string key = "", string val1 = "", string val2 = "")
        {
            XmlDocument retDoc = new XmlDocument();
            // When the database cannot be opened, the method returns an error document without
            // running any query.
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("SubiektNexoPlugin error: Błąd otwarcia bazy");
                retDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                return retDoc;
            }
            // By default Price is the record price CenaEwidencyjna, labelled 'CenyEw.'. For WZ,
            // ZWZ, MW, FS and POS it is the gross price-list price, labelled 'CenySprz.Brutto'.
            // PriceZak and PriceSp always hold the two prices regardless of type.
            string cenaPole = @"a.CenaEwidencyjna as Price, ";
            string whatPricesField = "'CenyEw.' as WhatPrices, ";
            if (privovioDocType == DocumentTypes.WZ || privovioDocType == DocumentTypes.ZWZ || privovioDocType == DocumentTypes.MW
                || privovioDocType == DocumentTypes.FS || privovioDocType == DocumentTypes.POS)
            {
                cenaPole = @"pc.CenaBrutto as Price, ";
                whatPricesField = "'CenySprz.Brutto' as WhatPrices, ";
            }
            string stoWarehouses = "";
            // Without a warehouse filter, each product gets one Info element per row of Magazyny.
            // Each Info holds three Note elements: the warehouse name with the available quantity,
            // the reserved total (dispatched plus both reservation kinds), and the minimum and
            // optimal stock. str(x,10,2) pads each number to 10 characters with 2 decimals, so
            // 12.5 becomes "     12.50". " (jp)" is appended for additional-barcode rows.
            if (!key.ToUpper().Contains("WAREHOUSE"))
            {
                stoWarehouses = @"(
select
  (select mm.Nazwa + '|' + str(isnull(ss.IloscDostepna, 0), 10, 2) + ' ' + jm.Symbol + IIF(s.IsAdditionalBarcode = 'True', ' (jp)', '')
  from [ModelDanychContainer].[StanyMagazynowe] ss 
  left join [ModelDanychContainer].[JednostkiMiarAsortymentow] jma on jma.Id = s.Id
  left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = jma.JednostkaMiary_Id
  where ss.Magazyn_Id = mm.Id and ss.Asortyment_Id = s.Id
  FOR XML path('Note'), ELEMENTS, TYPE),

  (select 'Zarezerwowane:|' + str(ss.IloscZadysponowana + ss.IloscZarezerwowanaDostawowo + ss.IloscZarezerwowanaIlosciowo, 10, 2) + ' ' + jm.Symbol + IIF(s.IsAdditionalBarcode = 'True', ' (jp)', '')
  from [ModelDanychContainer].[StanyMagazynowe] ss 
  left join [ModelDanychContainer].[JednostkiMiarAsortymentow] jma on jma.Id = s.Id
  left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = jma.JednostkaMiary_Id
  where ss.Magazyn_Id = mm.Id and ss.Asortyment_Id = s.Id
  FOR XML path('Note'), ELEMENTS, TYPE),
  
  (select 'StanMin:' + str(isnull(z.StanMinimalny, 0), 10, 2) + ' ' + jm.Symbol + '|StanOpt:' + str(isnull(z.StanOptymalny, 0), 10, 2) + ' ' + jm.Symbol
  from [ModelDanychContainer].[StanWMagazynieZakresy] z 
  left join [ModelDanychContainer].[JednostkiMiarAsortymentow] jma on jma.Id = s.Id
  left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = jma.JednostkaMiary_Id
  where z.Magazyn_Id = mm.Id and z.Asortyment_Id = s.Id
  FOR XML path('Note'), ELEMENTS, TYPE)
from [ModelDanychContainer].[Magazyny] mm 
FOR XML path('Info'), ELEMENTS, TYPE
), ";
            }
            // The custom-field number is spliced into a column name, so it must be non-empty and
            // contain only letters, digits or '_'. Otherwise Additives is an empty string. Quotes
            // in the label are doubled. For example, number "3" with label "Kolor" yields 'Kolor:'
            // + pw.PoleWlasne3.
            string addFields = string.IsNullOrEmpty(poleWlasneNrDef) || !poleWlasneNrDef.All(c => char.IsLetterOrDigit(c) || c == '_') ? "'' as Additives, " :
                string.Format(@"'{0}:' + pw.PoleWlasne{1} as Additives, ", (poleWlasneNameDef ?? "").Replace("'", "''"), poleWlasneNrDef);
            // The inner query yields one row for each barcode, price-list entry and stock row. It
            // keeps only the price list whose title equals @priceListName. Vat is the rate times
            // 100, so 0.23 becomes 23. When the barcode's unit has no base-product or base-unit
            // link, the row is flagged as an additional barcode and its Description is replaced by
            // a barcode looked up in KodyKreskowe.
            string st1 = @"select
                                a.Id as Id,
                                a.Nazwa as Name,
	                            a.Symbol as Symbol,
                                'True' as IsProductBatch,
                                case 
								  when isnull(ja.AsortymentPodstawowej_Id, -1) = -1 or isnull(kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id, -1) = -1 then 'True'
								  else 'False'
								end as IsAdditionalBarcode,
                                isnull(prz.LiczbaJednostkiNadrzednej, 0) as QuantityTimes,
                                case 
								  when isnull(ja.AsortymentPodstawowej_Id, -1) = -1 or isnull(kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id, -1) = -1 then (select tmp.Kod from [ModelDanychContainer].[KodyKreskowe] tmp where tmp.JednostkaMiaryAsortymentuZKodemPodstawowym_Id = ja.Asortyment_Id)
								  else a.Opis
								end as [Description],  " +
                              cenaPole + whatPricesField + addFields + @"a.CenaEwidencyjna as PriceZak,
                                pc.CenaBrutto as PriceSp,
	                            kk.Kod as Barcode,
                                jm.Symbol as Jm,                            
                                stv.Stawka * 100 as Vat,
                                m.Id as mag,
	                            sm.IloscDostepna as WarehouseState
                             from [ModelDanychContainer].[KodyKreskowe] kk
                             left join [ModelDanychContainer].[JednostkiMiarAsortymentow] ja on kk.JednostkaMiaryAsortymentu_Id = ja.Id 
                             left join [ModelDanychContainer].[Asortymenty] a on ja.Asortyment_Id = a.Id
                             left join [ModelDanychContainer].[StawkiVat] stv on stv.Id = a.StawkaVatSprzedaz_Id
                             left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = ja.JednostkaMiary_Id
                             left join [ModelDanychContainer].[PozycjeCennika] pc on pc.Asortyment_Id = a.Id
                             left join [ModelDanychContainer].[Cenniki] cenniki on cenniki.Id = pc.Cennik_Id
                             left join [ModelDanychContainer].[StanyMagazynowe] sm on sm.Asortyment_Id = a.Id
                             left join [ModelDanychContainer].[Magazyny] m on m.Id = sm.Magazyn_Id
                             left join [ModelDanychContainer].[Asortymenty_PolaWlasneAsortyment] pw on pw.Id = a.Id
                             left join [ModelDanychContainer].[PrzelicznikiJednostekMiarAsortymentu] prz on prz.JednostkaPodrzedna_Id = ja.Id
                             where cenniki.Tytul = @priceListName ";
            // The filters apply to the inner query's output columns through the alias s. Each one
            // is added when its word occurs in the key, so "WAREHOUSE+EAN" adds both the warehouse
            // and the barcode condition.
            string whereStr = "where 1=1 ";
            if (key.ToUpper().Contains("FROMNAME"))
            {
                whereStr += "and s.Name like @name ";
            }
            if (key.ToUpper().Contains("SYMBOL"))
            {
                whereStr += "and s.Symbol like @symbol ";
            }
            // MM lookups never filter by warehouse. For other types, rows with a null mag
            // (products with no stock record) are kept alongside the requested warehouse.
            if (key.ToUpper().Contains("WAREHOUSE") && privovioDocType != DocumentTypes.MM)
            {
                whereStr += "and (s.mag = @mag or s.mag is null) ";
            }
            if (key.ToUpper().Contains("EAN"))
            {
                // Only the exact key FROMEAN matches a barcode prefix through LIKE. "EAN" and
                // "WAREHOUSE+EAN" need an exact barcode match.
                if (key.ToUpper() == "FROMEAN")
                {
                    whereStr += "and s.Barcode like @ean ";
                }
                else
                {
                    whereStr += "and s.Barcode = @ean ";
                }
            }
            string order = @"order by s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            // When a name or symbol search text is given, results are sorted first by where the
            // text occurs. CHARINDEX is 1-based, so with search "ab" the name "abz" (idx 1) comes
            // before "xabc" (idx 2).
            if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
            {
                order = @"order by idx, s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            }
            if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
            {
                order = @"order by idx, s.Symbol FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            }
            // idx is a constant 0 unless a search text is given, in which case it is the match
            // position in Name or Symbol.
            string st0 = "select 0 as idx, ";
            if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != ""))
            {
                st0 = "select CHARINDEX(@strname, s.Name) as idx, ";
            }
            else if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != ""))
            {
                st0 = "select CHARINDEX(@strname, s.Symbol) as idx, ";
            }
            // Grouping on every column except stock collapses the per-warehouse rows, so
            // WarehouseState becomes the sum of available quantity over the warehouses that remain
            // after filtering.
            string stWarehouse = st0 + stoWarehouses +
                         @"s.Id, s.Barcode, s.Symbol, s.Name, sum(s.WarehouseState) as WarehouseState, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch 
                         from (" + st1 + ") as s " + whereStr +
                         @"group by s.Id, s.Barcode, s.Symbol, s.Name, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch ";
            // The fallback query reports stock as 0 and removes the warehouse condition by an
            // exact text Replace. That condition string must therefore stay identical to the one
            // added to whereStr above.
            string stNoWarehouse = st0 + stoWarehouses +
                         @"s.Id, s.Barcode, s.Symbol, s.Name, 0 as WarehouseState, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch 
                         from (" + st1 + ") as s " + whereStr.Replace("and (s.mag = @mag or s.mag is null) ", "") +
                       @"group by s.Id, s.Barcode, s.Symbol, s.Name, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch ";
            using (SqlCommand cmd = new SqlCommand(stWarehouse + order, sqlConn))
            {
                // The query is allowed 60 seconds.
                cmd.CommandTimeout = 60;
                // A null price-list name is sent as "", so only a price list with an empty title
                // can match.
                cmd.Parameters.AddWithValue("@priceListName", (object)priceListName ?? "");
                // @strname is bound under the same key and non-empty-text conditions that put
                // CHARINDEX(@strname, ...) into st0. The parameter exists exactly when the query
                // uses it.
                if (key.ToUpper() == "FROMNAME" || key.ToUpper() == "SYMBOL")
                {
                    if (val1 != "")
                    {
                        cmd.Parameters.AddWithValue("@strname", val1);
                    }
                }
                if (key.ToUpper() == "WAREHOUSE+FROMNAME" || key.ToUpper() == "WAREHOUSE+SYMBOL")
                {
                    if (val2 != "")
                    {
                        cmd.Parameters.AddWithValue("@strname", val2);
                    }
                }
                // Each key binds the parameters its filters reference. The empty key binds none
                // and returns the whole price list. For keys starting with WAREHOUSE, val1 is the
                // warehouse Id and val2 is the search value.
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
                    bool isWarehouse = true;
                    using (var sr = cmd.ExecuteReader())
                    {
                        if (sr != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            // SQL Server returns a large FOR XML result as several rows of text,
                            // so all rows are concatenated before parsing.
                            while (sr.Read())
                            {
                                sb.Append(sr[0]);
                            }
                            string xmlstr = sb.ToString();
                            // An empty result for a warehouse key triggers the fallback query. An
                            // empty result for any other key leaves retDoc without a root element.
                            if (key.ToUpper().Contains("WAREHOUSE") && String.IsNullOrEmpty(xmlstr))
                            {
                                isWarehouse = false;
                            }
                            else if (!String.IsNullOrEmpty(xmlstr))
                            {
                                retDoc.LoadXml(xmlstr);
                            }
                        }
                    }
                    if (!isWarehouse)
                    {
                        //jeżeli nie zwrócono produktów po magazynie, to szukaj w produktach bez podanego magazynu
                        cmd.CommandText = stNoWarehouse + order;
                        using (var sr = cmd.ExecuteReader())
                        {
                            if (sr != null)
                            {
                                StringBuilder sb = new StringBuilder();
                                while (sr.Read())
                                {
                                    sb.Append(sr[0]);
                                }
                                string xmlstr = sb.ToString();
                                if (!String.IsNullOrEmpty(xmlstr))
                                {
                                    retDoc.LoadXml(xmlstr);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                    Logger.DefaultLogger.Log(cmd.CommandText);
                    // Any failure in the query or in XML parsing produces this error document,
                    // after the exception and the full SQL text have been logged.
                    retDoc.LoadXml("<error>Niedozwolony znak ASCII w produkcie - patrz logi</error>");
                }
            }
            // The logged count is the number of children of the root. A product list with 3 rows
            // logs 3. The one-text-node error document "<error>…</error>" logs 1, and an empty
            // document logs 0.
            var lng = retDoc.ChildNodes.Count > 0 ? retDoc.ChildNodes[0].ChildNodes.Count : retDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(string.Format("SubiektNexoPlugin zwróconych ilość pozycji:{0}", lng));
            return retDoc;
        }

        /// <summary>
        /// The lookup parameters are passed to getProductsThread through shared fields, and its
        /// results come back the same way. Here the call is only reached from getProducts under
        /// thisLock, which keeps those fields consistent for one request at a time.
        /// </summary>
        private XmlDocument getXmlProductsBySfera(DocumentTypes privovioDocType, string key = "", string val1 = "", string val2 = "")
        {
            ThreadProcParamDocType = privovioDocType;
            XmlDocument retDoc = new XmlDocument();
            connectionBuilder = new SqlConnectionStringBuilder
            {
                ConnectionString = sqlConnString
            };
            ThreadProcResult = false;
            ThreadProcParamKey = key;
            try
            {
                // val1 is also offered as an integer. "12" gives 12, while "" or "abc" makes
                // Convert throw, so the value is 0.
                ThreadProcParamValInt = Convert.ToInt32(val1);
            }
            catch (Exception)
            {
                ThreadProcParamValInt = 0;
            }
            ThreadProcParamValStr = val1;
            ThreadProcParamVal2Str = val2;
            Thread productsThread = new Thread(getProductsThread);
            productsThread.SetApartmentState(ApartmentState.STA);
            syncEventgetProducts.Reset();
            productsThread.Start();
            // Unlike document creation, the wait here is three minutes. On timeout the worker is
            // aborted and a "<error>TimeOut</error>" document is returned.
            if(!syncEventgetProducts.WaitOne(180000)) //timeout 3 minuty
            {
                productsThread.Abort();
                Logger.DefaultLogger.Log(string.Format("Wątek utworzenia sfery w SubiektNexo został przerwany ze względu na timeout."));
                retDoc.LoadXml("<error>TimeOut</error>");
                return retDoc;
            }
            // A result flag left false and a null product list each produce their own error
            // document and log message.
            if(!ThreadProcResult)
            {
                Logger.DefaultLogger.Log(string.Format("SubiektNexoPlugin sfera error: nie pobrano produktów."));
                retDoc.LoadXml("<error>nie pobrano produktów</error>");
                return retDoc;
            }
            if(ThreadProcResultProducts == null)
            {
                Logger.DefaultLogger.Log(string.Format("SubiektNexoPlugin sfera error: null products object."));
                retDoc.LoadXml("<error>null products object</error>");
                return retDoc;
            }
            // The root and element names match the SQL FOR XML output. Each product gets idx,
            // name, prices, barcode, stock and related fields, with no Id, Additives,
            // IsProductBatch or Info elements.
            var xdoc = new System.Xml.Linq.XDocument(
                    new System.Xml.Linq.XElement("PrivovioProduct", from prod in ThreadProcResultProducts
                                                                select new System.Xml.Linq.XElement("PrivovioProducts",
                                                                                                    new System.Xml.Linq.XElement("Name", prod.Name),
                                                                                                    new System.Xml.Linq.XElement("idx", prod.idx),
                                                                                                    new System.Xml.Linq.XElement("Jm", prod.Jm),
                                                                                                    new System.Xml.Linq.XElement("Vat", prod.Vat),
                                                                                                    new System.Xml.Linq.XElement("Symbol", prod.Symbol),
                                                                                                    new System.Xml.Linq.XElement("Price", prod.Price),
                                                                                                    new System.Xml.Linq.XElement("PriceZak", prod.PriceZak),
                                                                                                    new System.Xml.Linq.XElement("PriceSp", prod.PriceSp),
                                                                                                    new System.Xml.Linq.XElement("IsAdditionalBarcode", prod.IsAdditionalBarcode),
                                                                                                    new System.Xml.Linq.XElement("QuantityTimes", prod.QuantityTimes),
                                                                                                    new System.Xml.Linq.XElement("Description", prod.Description),
                                                                                                    new System.Xml.Linq.XElement("Barcode", prod.Barcode),
                                                                                                    new System.Xml.Linq.XElement("WhatPrices", prod.WhatPrices),
                                                                                                    new System.Xml.Linq.XElement("WarehouseState", prod.WarehouseState)
                                                                                                    )
                                           )
                    );
            // The LINQ-to-XML tree is loaded into an XmlDocument through a reader, so both routes
            // return the same type.
            using (var xmlReader = xdoc.CreateReader())
            {
                retDoc.Load(xmlReader);
            }
            return retDoc;
        }

        private InsERT.Moria.Sfera.Uchwyt _sfera { get; set; }
    }

}
