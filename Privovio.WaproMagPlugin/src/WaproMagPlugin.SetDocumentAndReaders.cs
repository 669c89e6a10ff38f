/*
 * Validates an incoming warehouse document and either builds it through a per-type builder or
 * marks an existing one as completed, and reads warehouses, products and contractors of the
 * current company from SQL Server as XML. Every method takes thisLock and checks isDBopen before
 * using the shared sqlConn, so these calls never run at the same time on this instance.
 * setDocument returns a dictionary with a single entry keyed "OK" or "ERROR" whose value is the
 * message. The three readers return an XmlDocument produced by FOR XML queries filtered by
 * companyId, or a document whose root is <error> when the database is unavailable.
 */
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Privovio.WaproMagPlugin
{
    public partial class WaproMagPlugin: IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Checks run in a fixed order and the first failure returns at once with one "ERROR"
        /// entry. The task "edit" is always rejected, "set" builds a new document and "complete"
        /// finishes an existing one. Any other task that passes validation reaches the end with
        /// result false and an empty message, so it yields an "ERROR" entry with an empty value.
        /// </summary>
        private Dictionary<string, string> setDocument(object ob, string task)
        {
            // Serializes this call with the XML readers, which share the same connection and lock.
            lock (thisLock)
            {
                Dictionary<string, string> status = new Dictionary<string, string>();
                DateTime AIntegDate = new DateTime(1900, 1, 1);
                // Computed once from the current clock and passed unchanged to every builder
                // called below.
                TimeSpan AIntegDateDiff = (DateTime.Now - AIntegDate);
                NumberFormatInfo provider = new NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";
                provider.NumberDecimalDigits = 2;

                // Tested before the null check, so an "edit" call with a null document still gets
                // the edit error.
                if (task == "edit")
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin : Brak mozliwości edycji dokumentu.");
                    status.Add("ERROR", "WaproMag-Brak mozliwości edycji dokumentu");
                    return status;
                }

                if (ob == null)
                {

                    Logger.DefaultLogger.Log("WaproMagPlugin: null dokument.");
                    status.Add("ERROR", "WaproMag-null dokument");
                    return status;
                }

                PrivovioDocument document = null;
                try
                {
                    // A direct cast, so any object that is not an PrivovioDocument throws
                    // InvalidCastException and is reported as an error instead of reaching the
                    // builders.
                    document = (PrivovioDocument)ob;

                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.LogException(ex, "WaproMagPlugin: Convert to PrivovioDocument error.");
                    status.Add("ERROR", "PrivovioDocument error");
                    return status;
                }

                // Model_2 content is refused for every task, including "complete".
                if (document.ContentDocType == ContentDocumentType.Model_2)
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin : Nieobsługiwany typ (ContentDocumentType) dokumentu.");
                    status.Add("ERROR", "WaproMag-Nieobsługiwany typ dokumentu");
                    return status;
                }

                // For any task other than "complete", only nine types are accepted: FZ, RW, PZ,
                // INW, FPF, ZO, WZ, MM and ZD. "complete" skips this check, so a document of any
                // type can reach the completion branch.
                if ((task != "complete") && ((document.DocType != DocumentTypes.FZ) && (document.DocType != DocumentTypes.RW) && (document.DocType != DocumentTypes.PZ) && (document.DocType != DocumentTypes.INW)
                    && (document.DocType != DocumentTypes.FPF) && (document.DocType != DocumentTypes.ZO) && (document.DocType != DocumentTypes.WZ) && (document.DocType != DocumentTypes.MM) && (document.DocType != DocumentTypes.ZD)))
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin : Nieobsługiwany typ (DocumentTypes) dokumentu.");
                    status.Add("ERROR", "WaproMag-Nieobsługiwany typ dokumentu.");
                    return status;
                }

                // An empty product list is refused for every task, including "complete", even
                // though completion of non-ZO documents does not read the products.
                if ((document.PrivovioProducts == null) || (document.PrivovioProducts.Count() == 0))
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin: Dokument nie zawiera pozycji.");
                    status.Add("ERROR", "Dokument nie zawiera pozycji");
                    return status;
                }

                // Only negative ids are refused, so a WarehouseId of 0 passes.
                if ((document.WarehouseId < 0))
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin: Brak id magazynu.");
                    status.Add("ERROR", "Brak id magazynu");
                    return status;
                }

                // For MM the ContractorId field must hold the target warehouse id as an Int32. For
                // example, "12" passes and "A12" fails. Only the success of the parse matters
                // here, and the parsed value is not kept.
                if (document.DocType == DocumentTypes.MM)
                {
                    Int32 ct = 0;
                    if (String.IsNullOrEmpty(document.ContractorId) || !Int32.TryParse(document.ContractorId, out ct))
                    {
                        Logger.DefaultLogger.Log("WaproMagPlugin: Brak id magazynu docelowego");
                        status.Add("ERROR", "Brak id magazynu docelowego.");
                        return status;
                    }
                }

                // The connection is checked after every field check, so a malformed document is
                // reported without touching the database.
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin: Brak dostępu do bazy danych.");
                    status.Add("ERROR", "WaproMag-brak dostępu do bazy");
                    return status;
                }

                //End validation =============

                bool result = false;
                string mess = "";

                if (task == "set")
                {

                    // INW and MM need no contractor. MM reuses ContractorId for the target
                    // warehouse, which was already checked above.
                    if ((document.DocType != DocumentTypes.INW) && (document.DocType != DocumentTypes.MM) && String.IsNullOrEmpty(document.ContractorId))
                    {
                        Logger.DefaultLogger.Log("WaproMagPlugin: Brak kontrahenta w dokumencie " + document.Number);
                        status.Add("ERROR", "Brak kontrahenta w dokumencie " + document.Number);
                        return status;
                    }

                    // Each accepted type maps to exactly one builder, and the builder names do not
                    // follow the type names: RW goes to goFS and FPF goes to goRW. The ifs are
                    // independent, but only one can match because DocType holds a single value.
                    // Each builder returns success and sets mess.
                    if (document.DocType == DocumentTypes.INW)
                    {
                        result = CreateStocktakeDocument(document, AIntegDateDiff, out mess);
                    }

                    if (document.DocType == DocumentTypes.RW)
                    {
                        result = goFS(document, AIntegDateDiff, out mess);
                    }

                    if (document.DocType == DocumentTypes.FZ)
                    {
                        result = goFZ(document, AIntegDateDiff, out mess);
                    }

                    if (document.DocType == DocumentTypes.PZ)
                    {
                        result = goPZ(document, AIntegDateDiff, out mess);
                    }

                    if (document.DocType == DocumentTypes.FPF)
                    {
                        result = goRW(document, AIntegDateDiff, out mess);

                    }

                    if(document.DocType == DocumentTypes.ZO)
                    {
                        result = CreateZoDocument(document, AIntegDateDiff, out mess);
                    }

                    if (document.DocType == DocumentTypes.ZD)
                    {
                        result = CreateOrderDocument(document, AIntegDateDiff, out mess);
                    }

                    if (document.DocType == DocumentTypes.WZ)
                    {
                        // Called here in its plain form. The completion branch calls the same
                        // builder with true, a ZK position id and an id map.
                        result = CreateWzDocument(document, AIntegDateDiff, out mess, false, 0, null);
                    }

                    if (document.DocType == DocumentTypes.MM)
                    {
                        result = CreateMmDocument(document, AIntegDateDiff, out mess);
                    }
                }

                // Completion has two paths. ZO is settled against its order and a settling WZ is
                // created. Every other type only has a column set on the stored document that
                // matches by number.
                if (task == "complete")
                {
                    if (document.DocType == DocumentTypes.ZO)
                    {
                        String CID = "";
                        String magId = "";
                        Int32 magId_Int = 0;
                        Dictionary<Int32, Int32> HlIdZoIdPair = new Dictionary<int, int>();
                        Int32 ZKDpId = 0;

                        // On success, goCorrectZK supplies the contractor id, the warehouse id as
                        // a string, a map of ids and ZKDpId. The document is rewritten with these
                        // before the WZ is built from it. If the call fails, result stays false
                        // and its own mess is what gets logged and returned.
                        if (goCorrectZK(document, AIntegDateDiff, out mess, out CID, out magId, out HlIdZoIdPair, out ZKDpId) == true)
                        {
                            document.ContractorId = CID;
                            // A non-numeric warehouse id leaves the WarehouseId from the request
                            // unchanged.
                            if (Int32.TryParse(magId, out magId_Int))
                                document.WarehouseId = magId_Int;

                            String firstMess = String.Format("Skompletowano dokument {0}", document.Number);

                            // The final status follows the WZ result. When the WZ fails, the
                            // status is "ERROR" even though the order was already settled, and the
                            // message says so.
                            result = CreateWzDocument(document, AIntegDateDiff, out mess, true, ZKDpId, HlIdZoIdPair);
                            if (result)
                                mess = firstMess + " oraz Utworzono dokument rozliczający WZ";
                            else
                                mess = firstMess + " ale nie utworzono dokumentu rozliczającego WZ - patrz logi";
                        }
                    }
                    else
                    {
                        // Finds the stored document by its number, together with its position
                        // count, and then flags it as completed.
                        using (SqlCommand sqlCmd = new SqlCommand())
                        {
                            sqlCmd.Connection = sqlConn;
                            sqlCmd.Parameters.Clear();
                            sqlCmd.CommandType = CommandType.Text;

                            // No ORDER BY is given, so if several documents share a number, the
                            // query does not fix which of them is picked.
                            sqlCmd.CommandText =
                                @"select top 1
                                                             ID_DOK_MAGAZYNOWEGO,
                                                             (SELECT COUNT(*) from POZYCJA_DOKUMENTU_MAGAZYNOWEGO pd where d.ID_DOK_MAGAZYNOWEGO = pd.ID_DOK_MAGAZYNOWEGO) as ProductsCount                                
                                                          from DOKUMENT_MAGAZYNOWY d                             
                                                          where d.NUMER = @number";
                            // A null Number is sent as an empty string rather than as DBNull.
                            sqlCmd.Parameters.AddWithValue("@number", document.Number ?? "");

                            Int32 idEntered = 0;
                            Boolean idIsSet = false;

                            // The reader is disposed before the same command and connection run
                            // the update, because a connection cannot run a second command while a
                            // reader is open on it, unless multiple active result sets are
                            // enabled.
                            using (SqlDataReader r = sqlCmd.ExecuteReader())
                            {
                                if (r.Read())
                                {
                                    String idS = r["ID_DOK_MAGAZYNOWEGO"].ToString();
                                    String prodCount = r["ProductsCount"].ToString();

                                    // If no row matches or the id is not an Int32, idIsSet stays
                                    // false, no update runs and result stays false.
                                    if (Int32.TryParse(idS, out idEntered))
                                        idIsSet = true;
                                }
                            }

                            if (idIsSet)
                            {
                                // The id is formatted in from a parsed Int32, so only digits and a
                                // sign can reach the statement text. The @number parameter left on
                                // the command has no effect on this text.
                                sqlCmd.CommandText =
                                    String.Format("update dokument_magazynowy set ODEBRAL='Zrealizowany przez kolektor' where id_dok_magazynowego={0}", idEntered);
                                sqlCmd.ExecuteNonQuery();
                                result = true;
                            }

                        }
                        // This message names the document type rather than the number.
                        mess = result ? String.Format("skompetowano dokument {0}", document.DocType) : String.Format("nie skompletowano dokumentu {0}", document.DocType);
                    }

                }
                // Every path that reaches this point logs once and adds exactly one entry, keyed
                // by the final result.
                Logger.DefaultLogger.Log("WaproMagPlugin: " + mess);
                status.Add((result ? "OK" : "ERROR"), mess);

                return status;
            }
        }

        /// <summary>
        /// Reads the active warehouses of companyId, ordered by id, as one XML document of Id/Name
        /// items. The name argument does not enter the query.
        /// </summary>
        private XmlDocument getXmlWarehouses(string name = "")
        {

            lock (thisLock)
            {
                XmlDocument xmlDoc = new XmlDocument();
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin error: Błąd otwarcia bazy");
                    xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return xmlDoc;
                }

                string Q1 = @"SELECT 
                                    ID_MAGAZYNU as Id,
                                    Nazwa as Name
                                from Magazyn ";
                string Q2 = String.Format("where NIEAKTYWNY = 0 and ID_FIRMY = {0}", companyId);
                // FOR XML path/root returns one document of PrivovioWarehouseItems under
                // PrivovioWarehoses. The root spelling is part of the output contract, so consumers
                // depend on it.
                string Q3 = @"order by ID_MAGAZYNU FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')";

                using (SqlCommand sqlCmd = new SqlCommand(Q1 + Q2 + Q3, sqlConn))
                {
                    // FOR XML output is streamed through an XmlReader. Read positions it on the
                    // first node and Load consumes the rest. When Read returns false, the returned
                    // document stays empty.
                    using (XmlReader sqlReader = sqlCmd.ExecuteXmlReader())
                    if (sqlReader.Read())
                    {
                        xmlDoc.Load(sqlReader);
                    }
                }

                // Counts the children of the first top-level node, that is the item elements under
                // the root. For example, three warehouses give 3, and an empty document gives 0.
                int rows = (xmlDoc.ChildNodes.Count > 0) ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("WaproMagPlugin(getWarehouses) ilość zwróconych pozycji:{0}", rows));

                return xmlDoc;
            }
        }

        /// <summary>
        /// Searches the barcodes of products in the company's warehouses and returns one XML item
        /// per barcode and price label. privovio names a document type and selects which prices are
        /// shown. key selects the filter mode and decides whether val1, val2 or both are used.
        /// CIDstr is a contractor id that is used only by keys ending in "_AND_CONTRACTOR". The SQL
        /// is an inner per-barcode-row select wrapped by an outer grouping select.
        /// </summary>
        private XmlDocument getXmlProducts(string privovio, string key = "", string val1 = "", string val2 = "", string CIDstr = "")
        {

            lock (thisLock)
            {
                XmlDocument xmlDoc = new XmlDocument();

                DocumentTypes docType = DocumentTypes.NONE;
                try
                {
                    // "PRIVOVIO" (any case) or an unparseable name leaves docType as NONE, which
                    // selects sale prices below. Enum.Parse is case-sensitive for other names.
                    if (privovio.ToUpper() != "PRIVOVIO")
                        docType = (DocumentTypes)Enum.Parse(typeof(DocumentTypes), privovio);
                }
                catch { }

                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin error: Błąd otwarcia bazy");
                    xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return xmlDoc;
                }

                Boolean includeIfWithCId = false;
                Int32 intCId = 0;
                // Contractor-specific prices apply only to sales types (RW, FS, WZ, ZO). A missing
                // or non-positive contractor id falls back to the default prices.
                if (key.ToUpper().Contains("_AND_CONTRACTOR") && ((docType == DocumentTypes.RW) || (docType == DocumentTypes.FS) || (docType == DocumentTypes.WZ) || (docType == DocumentTypes.ZO)))
                {
                    //sprzedaż - obowiązują indywid ceny sprzedaży
                    Int32.TryParse(CIDstr, out intCId);
                    includeIfWithCId = intCId > 0;
                }

                // The same value is compared below with the promotion start and end columns and
                // passed to the contractor price function.
                Int32 todayInt = GetDateAsInt();
                // When contractor pricing applies, the Price CASE first calls
                // AP_Func_PobierzCeneArtKontr and uses its gross price if it is positive.
                // Otherwise it falls through to the promotion price or the default gross sale
                // price. When pricing does not apply, the string is empty and the CASE starts
                // directly with the promotion test.
                string ifPartPrice = includeIfWithCId ? String.Format(@"when (select top 1 cena_brutto from AP_Func_PobierzCeneArtKontr(kk.ID_ARTYKULU, 0, {0}, 1, 0, 1, {1}, '')) > 0 then (select top 1 cena_brutto from AP_Func_PobierzCeneArtKontr(kk.ID_ARTYKULU, 0, {0}, 1, 0, 1, {1}, ''))", intCId, todayInt) : "";
                // Uses the same condition as the price branch, but yields opis_pochodzenie. It
                // feeds the Additives column, so the source of a contractor price replaces the
                // promotion or location text.
                string ifPartInfo = includeIfWithCId ? String.Format(@"when (select top 1 cena_brutto from AP_Func_PobierzCeneArtKontr(kk.ID_ARTYKULU, 0, {0}, 1, 0, 1, {1}, '')) > 0 then (select top 1 opis_pochodzenie from AP_Func_PobierzCeneArtKontr(kk.ID_ARTYKULU, 0, {0}, 1, 0, 1, {1}, ''))", intCId, todayInt) : "";
                // The CASE matches on every day from the promotion start day to the end day,
                // both included.
                string Q0_0_r1_IfPart1 = String.Format(
                    @"case {0}
                                                 when {1} between a.PromocjaDataOd and a.PromocjaDataDo then a.PromocyjnaCenaBrutto
					                         else a.CenaBruttoSprzedazyDomyslna
                                               end as Price, ", ifPartPrice, todayInt);


                string Q0_0_r1_IfPart1_2 = "'CenySprz.brutto' as WhatPrices, ";
                // Purchase-side types replace the whole sale price CASE with the net purchase
                // price and its label. Contractor pricing can never be active for these types,
                // because it is limited to sales types above.
                switch (docType)
                {
                    case (DocumentTypes.PZ):
                    case (DocumentTypes.FZ):
                    case (DocumentTypes.PW):
                    case (DocumentTypes.INW):
                    case (DocumentTypes.ZD):
                    case (DocumentTypes.MM):
                        Q0_0_r1_IfPart1 = "a.CenaNettoZakupu as Price, "; //zakup
                        Q0_0_r1_IfPart1_2 = "'CenyZak.netto' as WhatPrices, ";
                        break;
                }

                string Q0 = "";

                string Q0_2 = "select ";
                string Q9 = "";
                // A name or symbol search with a non-empty term adds an idx column holding the
                // position of the term in the name or catalogue number. For example, the term "ab"
                // gives 1 for "abc" and 2 for "xabc", so "abc" is listed first.
                if ((key.ToUpper() == "FROMNAME" && val1 != "") || (key.ToUpper().Contains("WAREHOUSE+FROMNAME") && val2 != ""))
                {
                    Q0_2 = "select CHARINDEX(@strname, a.NazwaPelna) as idx, ";
                }
                else if ((key.ToUpper() == "SYMBOL" && val1 != "") || (key.ToUpper().Contains("WAREHOUSE+SYMBOL") && val2 != ""))
                {
                    Q0_2 = "select CHARINDEX(@strname, a.NrKatalogowy) as idx, ";
                }
                Boolean idxIsSet = Q0_2.Contains("idx");

                string Q9_2 = "";
                // Only for keys without a warehouse filter, each barcode gets an XML fragment
                // listing, per company warehouse holding it, the name, available quantity and
                // minimum and maximum stock. The parts are joined by '|' and formatted with STR to
                // width 10 with 2 decimals, so 5 becomes "      5.00". With more than one
                // warehouse the elements are named Info, otherwise Infor.
                if (!key.ToUpper().Contains("WAREHOUSE"))
                {
                    Q9_2 = @",case
  when (select count(*) from KOD_KRESKOWY kk2 left join Magazyn mg on mg.ID_MAGAZYNU = kk2.ID_MAGAZYNU where kk2.KOD_KRESKOWY = r.Barcode and mg.ID_FIRMY = " + companyId + @" ) > 1
  then (select mg.NAZWA + '|' + Str(a2.IloscDostepna, 10, 2) + '|' + Str(a2.StanMinimalny, 10, 2) + '|' + Str(a2.StanMaksymalny, 10, 2)
        from KOD_KRESKOWY kk2 
        left join Magazyn mg on mg.ID_MAGAZYNU = kk2.ID_MAGAZYNU 
        left join WIDOK_ARTYKUL a2 on a2.IdArtykulu = kk2.ID_ARTYKULU 
        where kk2.KOD_KRESKOWY = r.Barcode and mg.ID_FIRMY = " + companyId + @" FOR XML path('Info'), ELEMENTS, TYPE)
  else (select mg.NAZWA + '|' + Str(a2.IloscDostepna, 10, 2) + '|' + Str(a2.StanMinimalny, 10, 2) + '|' + Str(a2.StanMaksymalny, 10, 2)
        from KOD_KRESKOWY kk2 
        left join Magazyn mg on mg.ID_MAGAZYNU = kk2.ID_MAGAZYNU 
        left join WIDOK_ARTYKUL a2 on a2.IdArtykulu = kk2.ID_ARTYKULU 
        where kk2.KOD_KRESKOWY = r.Barcode and mg.ID_FIRMY = " + companyId + @" FOR XML path('Infor'), ELEMENTS, TYPE)
end ";
                }

                // idx must appear in both the outer select and the GROUP BY, because it is not
                // aggregated.
                string Q9_3 = (idxIsSet) ? ",r.idx " : "";

                //idx is used for sorting only, it is valid only for single documents
                string Q9_1 = @"select
max(r.Name) as Name, 
max(r.QuantityTimes) as QuantityTimes, 
max(r.IsAdditionalBarcode) as IsAdditionalBarcode, 
r.Barcode, 
max(r.Symbol) as Symbol, 
max(r.Price) as Price, 
r.WhatPrices, 
max(r.PriceZak) as PriceZak, 
sum(r.WarehouseState) as WarehouseState, 
max(r.PriceSp) as PriceSp, 
max(r.Additives) as Additives, 
max(r.Jm) as Jm, 
max(r.Vat) as Vat, 
max(r.Description) as Description " + Q9_3 + Q9_2 + "from ( ";

                // The outer query merges the inner rows of one barcode, one per warehouse holding
                // it, into a single item. WarehouseState is summed, so 3 and 4 in two warehouses
                // give 7, and the other columns take their MAX. In the inner select,
                // IsAdditionalBarcode is 'False' only when the barcode equals the article's
                // non-empty main code. Description shows the main code only when the scanned
                // barcode is a different one.
                Q0 = Q9_1 + Q0_2 + @"a.NazwaPelna as Name, 
                        0 as QuantityTimes,
                        case
						  when kk.KOD_KRESKOWY = a.KodKreskowy and a.KodKreskowy <> '' then 'False'
				          else 'True'
						end as IsAdditionalBarcode,
                        a.KodKreskowy as KodKreskowy,
                        kk.KOD_KRESKOWY as Barcode, 
                        a.CenaNettoZakupu as PriceZak, 
                        a.IloscDostepna as WarehouseState,
                        a.NrKatalogowy as Symbol, " + Q0_0_r1_IfPart1 + Q0_0_r1_IfPart1_2 + String.Format(
                @"case {1}                          
						  when {0} between a.PromocjaDataOd and a.PromocjaDataDo then a.PromocyjnaCenaBrutto
						  else a.CenaBruttoSprzedazyDomyslna
                        end as PriceSp,
                        case {2}                          
						  when {0} between a.PromocjaDataOd and a.PromocjaDataDo then 'Promocja:' + convert(varchar(10), a.PromocjaDataCzasOd, 126) + '->' + convert(varchar(10), a.PromocjaDataCzasDo, 126)
						  else case
                                 when coalesce(a.Lokalizacja, '') <> '' then 'Lokalizacja:'+a.Lokalizacja
                                 else ''
                               end
                        end as Additives,
                        j.skrot as Jm,
                        case
						  when ISNUMERIC(a.VATSprzedazy) = 1 then a.VATSprzedazy
						  else 0
						end as Vat, 
                        case
                          when a.KodKreskowy = kk.KOD_KRESKOWY then ''
                          else a.KodKreskowy
                        end as [Description]                        
                    from KOD_KRESKOWY kk
                    left join WIDOK_ARTYKUL a on a.IdArtykulu = kk.ID_ARTYKULU
                    left join Magazyn mgg on mgg.ID_MAGAZYNU = kk.ID_MAGAZYNU
                    left join JEDNOSTKA j on j.ID_JEDNOSTKI = a.IdJednostkiPodstawowej ", todayInt, ifPartPrice, ifPartInfo);

                // The company filter goes through the warehouse of the barcode row, not through
                // the article view.
                string Q2 = String.Format("where mgg.ID_FIRMY = {0} ", companyId);

                // Filters are chosen by substring of key, so composite keys such as
                // "WAREHOUSE+FROMNAME_AND_CONTRACTOR" add both the name and the warehouse clause.
                if (key.ToUpper().Contains("FROMNAME"))
                {
                    Q2 += "and a.NazwaPelna like @name ";
                }

                if (key.ToUpper().Contains("SYMBOL"))
                {
                    Q2 += "and a.NrKatalogowy like @symbol ";
                }

                if (key.ToUpper().Contains("WAREHOUSE"))
                {
                    Q2 += "and a.IdMagazynu = @mag ";
                }

                if (key.ToUpper().Contains("EAN"))
                {
                    // Only the exact key "FROMEAN" uses a prefix LIKE. Every other key containing
                    // "EAN" compares the barcode for equality.
                    if (key.ToUpper() == "FROMEAN")
                        Q2 += "and kk.KOD_KRESKOWY like @ean ";
                    else
                        Q2 += "and kk.KOD_KRESKOWY = @ean ";
                }

                // Grouping by the price label as well keeps one row per barcode, because the label
                // is constant within a single query.
                string Q5 = "group by r.Barcode,r.WhatPrices " + Q9_3;
                string Q6 = "order by Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                // Ordering by idx first puts the items where the term appears earliest at the top,
                // and Name or Symbol breaks ties.
                if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper().Contains("WAREHOUSE+FROMNAME") && val2 != "")
                {
                    Q6 = "order by idx, Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                }
                if (key.ToUpper() == "SYMBOL" && val1 != "" || key.ToUpper().Contains("WAREHOUSE+SYMBOL") && val2 != "")
                {
                    Q6 = "order by idx, Symbol FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
                }

                using (SqlCommand sqlCmd = new SqlCommand(Q0 + Q2 + ") r " + Q5 + Q6, sqlConn))
                {

                    // These two conditions are the same ones that added CHARINDEX(@strname, ...),
                    // so @strname is bound exactly when the query refers to it.
                    if (key.ToUpper() == "FROMNAME" || key.ToUpper() == "SYMBOL")
                    {
                        if (val1 != "")
                            sqlCmd.Parameters.AddWithValue("@strname", val1);
                    }
                    if (key.ToUpper().Contains("WAREHOUSE+FROMNAME") || key.ToUpper().Contains("WAREHOUSE+SYMBOL"))
                    {
                        if (val2 != "")
                            sqlCmd.Parameters.AddWithValue("@strname", val2);
                    }

                    // Matched on the whole key. Name and symbol terms are wrapped in % on both
                    // sides for a contains search, FROMEAN adds a trailing % for a prefix search,
                    // and EAN and WAREHOUSE bind the raw value. Combined keys take the warehouse
                    // id from val1 and the search term from val2.
                    switch (key.ToUpper())
                    {
                        case ("FROMNAME"):
                            sqlCmd.Parameters.AddWithValue("@name", "%" + val1 + "%");
                            break;
                        case ("SYMBOL"):
                            sqlCmd.Parameters.AddWithValue("@symbol", "%" + val1 + "%");
                            break;
                        case ("WAREHOUSE"):
                            sqlCmd.Parameters.AddWithValue("@mag", val1);
                            break;
                        case ("EAN"):
                            sqlCmd.Parameters.AddWithValue("@ean", val1);
                            break;
                        case ("FROMEAN"):
                            sqlCmd.Parameters.AddWithValue("@ean", val1 + "%");
                            break;
                        case ("WAREHOUSE+EAN"):
                        case ("WAREHOUSE+EAN_AND_CONTRACTOR"):
                            sqlCmd.Parameters.AddWithValue("@mag", val1);
                            sqlCmd.Parameters.AddWithValue("@ean", val2);
                            break;
                        case ("WAREHOUSE+FROMNAME"):
                        case ("WAREHOUSE+FROMNAME_AND_CONTRACTOR"):
                            sqlCmd.Parameters.AddWithValue("@mag", val1);
                            sqlCmd.Parameters.AddWithValue("@name", "%" + val2 + "%");
                            break;
                        case ("WAREHOUSE+SYMBOL"):
                        case ("WAREHOUSE+SYMBOL_AND_CONTRACTOR"):
                            sqlCmd.Parameters.AddWithValue("@mag", val1);
                            sqlCmd.Parameters.AddWithValue("@symbol", "%" + val2 + "%");
                            break;
                    }

                    try
                    {
                        // SQL Server can split a long FOR XML result over several rows of one
                        // column, so all rows are appended before parsing. An empty result leaves
                        // the document empty.
                        using (SqlDataReader r = sqlCmd.ExecuteReader())
                        {
                            if (r != null)
                            {
                                StringBuilder sb = new StringBuilder();
                                while (r.Read())
                                    sb.Append(r[0]);

                                string infosXml = sb.ToString();
                                if (!String.IsNullOrEmpty(infosXml))
                                    xmlDoc.LoadXml(infosXml);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.DefaultLogger.LogException(ex, "ExecuteXmlReader");
                        Logger.DefaultLogger.Log(sqlCmd.CommandText);
                        xmlDoc.LoadXml("<error>Niedozwolony znak ASCII w produkcie - patrz logi</error>");
                    }

                }

                // Counts the product items under the root. An empty document gives 0, and the
                // error document gives its single text node as 1.
                int rows = (xmlDoc.ChildNodes.Count > 0) ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("WaproMagPlugin ilość zwróconych pozycji do kontrolera:{0}", rows));

                return xmlDoc;
            }
        }

        /// <summary>
        /// Lists contractors of companyId as XML items with id, full name, short name, NIP and
        /// address. key "NAME" filters on the full name, "NIP" filters on the NIP prefix, and any
        /// other key returns all contractors of the company sorted by name.
        /// </summary>
        private XmlDocument getXmlContractors(string key = "", string arg = "")
        {
            lock (thisLock)
            {
                XmlDocument xmlDoc = new XmlDocument();
                if (!isDBopen())
                {
                    Logger.DefaultLogger.Log("WaproMagPlugin error: Błąd otwarcia bazy");
                    xmlDoc.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return xmlDoc;
                }

                string Q1 = "select ";

                if (key.ToUpper() == "NAME" && arg != "")
                {
                    // As in the product search, Idx is the position of arg in the full name and is
                    // used only for sorting.
                    Q1 = "select CHARINDEX(@strname, K.NAZWA_PELNA) as Idx, ";
                }

                // Address joins locality, " ul." and street with +. Under the SQL Server default
                // where concatenating NULL yields NULL, a missing part makes the whole Address
                // NULL.
                string Q2 = Q1 + @"K.ID_KONTRAHENTA as ContractorIdInWarehouse, K.NAZWA_PELNA as Name, K.NAZWA as Symbol, K.NIP as NIP, K.MIEJSCOWOSC + ' ul.' + K.ULICA_LOKAL as Address from Kontrahent K ";
                string Q3 = String.Format("where K.ID_FIRMY = {0} ", companyId);

                string Q4 = "";
                // This switch compares key exactly, while the Idx check above upper-cases it
                // first.
                switch (key)
                {
                    case ("NAME"):
                        Q3 += "and K.NAZWA_PELNA like @name ";
                        // With a non-empty term, names where the term appears earliest come first.
                        // With an empty term, "%%" matches every name and the list is sorted by
                        // name only.
                        Q4 = ((arg != "") ? @"order by Idx, K.NAZWA_PELNA FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" : @"order by K.NAZWA_PELNA FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')");
                        break;
                    case ("NIP"):
                        Q3 += "and K.NIP like @nip ";
                        Q4 = "order by K.NIP FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                        break;
                    default:
                        Q4 = "order by K.NAZWA_PELNA FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                        break;
                }

                using (SqlCommand sqlCmd = new SqlCommand(Q2 + Q3 + Q4, sqlConn))
                {

                    if (key.ToUpper() == "NAME" && arg != "")
                        sqlCmd.Parameters.AddWithValue("@strname", arg);

                    switch (key)
                    {

                        case ("NAME"):
                            sqlCmd.Parameters.AddWithValue("@name", "%" + arg + "%");
                            break;
                        case ("NIP"):
                            // A prefix match, so "526" matches every NIP that starts with 526.
                            sqlCmd.Parameters.AddWithValue("@nip", arg + "%");
                            break;
                    }

                    // The rows of the FOR XML result are concatenated before parsing, as in the
                    // product search.
                    using (SqlDataReader r = sqlCmd.ExecuteReader())
                    {
                        if (r != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (r.Read())
                                sb.Append(r[0]);

                            string infosXml = sb.ToString();
                            if (!String.IsNullOrEmpty(infosXml))
                                xmlDoc.LoadXml(infosXml);
                        }
                    }
                }

                // Counts the contractor items under the root, giving 0 for an empty result.
                int rows = (xmlDoc.ChildNodes.Count > 0) ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("WaproMagPlugin(getContractors) ilość zwróconych pozycji:{0}", rows));

                return xmlDoc;
            }
        }

    }
}
