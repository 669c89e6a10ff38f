/*
 * Fetches contractors and documents from the Subiekt nexo database and returns them as XmlDocument
 * trees. Each path either runs a SQL Server FOR XML query on sqlConn or starts an STA worker
 * thread (the Sfera path), chosen by one character of sferaBit. Both public-facing methods hold
 * thisLock for the whole call, which keeps calls from overlapping while they share the ThreadProc*
 * fields that carry parameters to the worker and results back. Failures are not thrown. They come
 * back as a document whose root is <error> with a message, and they are written to DefaultLogger.
 */
using static Privovio.CommonLib.Logger;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Privovio.CommonLib;

namespace Privovio.SubiektNexoPlugin
{
    [PluginName("SubiektNexo")]
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Fields shared with the worker threads: the caller writes the parameters and resets the
        /// result flag before starting a thread, and reads the result flag and list only after the
        /// thread's event is signalled.
        /// </summary>
        private bool ThreadProcContractorsResult;
        private List<PrivovioContractor> ThreadProcResultContractors;
        private bool ThreadProcDocumentsResult;
        /// <summary>
        /// Warehouse id passed to getDocumentsThread. It has already been checked and, when zero,
        /// replaced by myMagazyn in getDocuments.
        /// </summary>
        private int ThreadProcDocumentsParamInMagazyn;
        private List<PrivovioDocument> ThreadProcResultDocuments;
        private bool completeSubiektDocumentIsOK;
        private PrivovioDocument privovioCompleteDok;
        private bool ThreadProcInsertedDocResult;
        private PrivovioDocument privovioInsertedDoc;
        private bool ThreadProcResult;
        private int ThreadProcParamValInt;
        private DocumentTypes ThreadProcParamDocType;
        private List<Product> ThreadProcResultProducts;
        /// <summary>
        /// Rebuilt from sqlConnString at the start of every Sfera call, so it always reflects the
        /// current connection string.
        /// </summary>
        private SqlConnectionStringBuilder connectionBuilder;
        private bool ThreadProcWarehouseResult;
        private List<PrivovioWarehouse> ThreadProcResultWarehouses;

        /// <summary>
        /// Returns contractors filtered by key ("NAME", "SYMBOL", "NIP", or anything else for no
        /// filter) and arg, in either the Sfera shape or the FOR XML shape. The lock is held across
        /// the whole worker wait, which can take up to three minutes.
        /// </summary>
        private XmlDocument getContractors(String key = "", String arg = "", String contrType = "")
        {
            lock (thisLock)
            {
                // Character '1' at index 1 of sferaBit selects the Sfera path for contractors. Any
                // other character there selects SQL, and in that case contrType is used.
                if (sferaBit[1] == '1')
                {
                    return getXmlContractorsBySfera(key, arg);
                }
                else
                {
                    return getXmlContractors(key, arg, contrType);
                }
            }
        }
        /// <summary>
        /// Starts getContractorsThread and waits for it, then converts its list into the same XML
        /// that the SQL path yields. key and arg reach the thread only through the
        /// ThreadProcContractorsParam* fields.
        /// </summary>
        private XmlDocument getXmlContractorsBySfera(string key, string arg)
        {
            XmlDocument xmlDokument = new XmlDocument();
            connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.ConnectionString = sqlConnString;
            // Cleared first so that a true left over from an earlier call cannot be read as
            // success if the thread never sets it.
            ThreadProcContractorsResult = false;
            ThreadProcContractorsParamIn = arg;
            ThreadProcContractorsParamKey = key;

            // The worker gets its own thread with a single-threaded apartment, and the caller
            // blocks until it finishes or times out.
            Thread nt = new Thread(getContractorsThread);
            nt.SetApartmentState(ApartmentState.STA);
            // Reset comes before Start so that a signal left from a previous run cannot satisfy
            // the wait below.
            syncEventgetContractors.Reset();
            nt.Start();
            // The timeout is 180000 ms, which is three minutes. On timeout the thread is aborted
            // and a TimeOut error document is returned.
            if (!syncEventgetContractors.WaitOne(180000))
            {
                nt.Abort();
                DefaultLogger.Log(string.Format("Wątek utworzenia sfery w SubiektNexo został przerwany ze względu na timeout."));
                xmlDokument.LoadXml("<error>TimeOut</error>");
                return xmlDokument;
            }

            if (!ThreadProcContractorsResult)
            {
                DefaultLogger.Log(string.Format("SubiektNexoPlugin sfera error: nie pobrano kontrahentów."));
                xmlDokument.LoadXml("<error>nie pobrano kontrahentów</error>");
                return xmlDokument;
            }
            if (ThreadProcResultContractors == null)
            {
                DefaultLogger.Log(string.Format("SubiektNexoPlugin sfera error: null contractors object."));
                xmlDokument.LoadXml("<error>null contractors object</error>");
                return xmlDokument;
            }

            // Builds the same PrivovioContractors/PrivovioContractorItems shape that the SQL FOR XML
            // path produces, so callers get one format whichever path ran.
            XDocument root = new XDocument(
                    new XElement("PrivovioContractors",
                        from c in ThreadProcResultContractors
                        select new XElement("PrivovioContractorItems",
                            new XElement("ContractorIdInWarehouse", c.ContractorIdInWarehouse),
                            new XElement("Idx", c.Idx),
                            new XElement("Name", c.Name),
                            new XElement("NIP", c.NIP),
                            new XElement("Address", c.Address),
                            new XElement("Symbol", c.Symbol)
                            )
                        )
                    );
            // Copies the LINQ to XML tree into the XmlDocument that callers expect, through a
            // reader.
            using (System.Xml.XmlReader xmlReader = root.CreateReader())
            {
                xmlDokument.Load(xmlReader);
            }
            return xmlDokument;
        }
        /// <summary>
        /// Builds one SELECT ... FOR XML statement from key, arg and contrType, runs it on sqlConn,
        /// and loads the concatenated XML. No rows leave xmlDokument empty, with no root element.
        /// </summary>
        private XmlDocument getXmlContractors(String key, String arg, String contrType = "")
        {
            XmlDocument xmlDokument = new XmlDocument();
            if (!isDBopen())
            {
                DefaultLogger.Log("SubiektNexoPlugin error: Błąd otwarcia bazy");
                xmlDokument.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDokument;
            }
            // Each Item2 is pasted as raw SQL text right before "p.Id as ...", so a non-empty
            // Item2 must end with its own comma.
            List<Tuple<String, String, String>> kindsOfContractors = getKindOfContractors(false);
            String addCols = "";
            foreach (var tup in kindsOfContractors)
            {
                addCols += tup.Item2;
            }
            String selectStmt = "select ";
            // With a search text, Idx is the 1-based position of arg inside the name. For example,
            // "kow" gives 1 for "kowal" and 5 for "nowakowski", so ordering by Idx lists names
            // that start with the text first.
            if (key.ToUpper() == "NAME" && arg != "")
            {
                selectStmt = "select CHARINDEX(@strname, p.NazwaSkrocona) as Idx, ";
            }
            if (key.ToUpper() == "SYMBOL" && arg != "")
            {
                selectStmt = "select CHARINDEX(@strname, p.Sygnatura_PelnaSygnatura) as Idx, ";
            }
            selectStmt +=
                    addCols +
                    @"p.Id as ContractorIdInWarehouse, 
                                    p.NazwaSkrocona as Name,
                                    p.NIP as NIP,
                                    (sz.Miejscowosc + ' '+ sz.KodPocztowy + ', ul.' + sz.Ulica) as Address,                                                                                                            
                                    p.Sygnatura_PelnaSygnatura as Symbol                                   
                                from ModelDanychContainer.Podmioty p
                                left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.Id
                                left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id 
                                left join ModelDanychContainer.PodmiotGrupa pg on pg.Podmioty_Id = p.Id
                                left join ModelDanychContainer.Grupy g on g.Id = pg.Grupy_Id ";
            // contrType is a raw SQL condition, joined with "and" to the filter for active
            // contractors.
            String selectWhere = contrType == "" ?
                "where p.Aktywny = 1 " :
                $"where p.Aktywny = 1 and {contrType} ";
            String selectOrder = "";
            switch (key.ToUpper())
            {
                case "NAME":
                    selectWhere += "and p.NazwaSkrocona like @name ";
                    // Idx exists only when arg is non-empty, so only that branch may order by it.
                    selectOrder = arg != "" ?
                        "order by Idx, p.NazwaSkrocona FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" :
                        "order by p.NazwaSkrocona FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                case "SYMBOL":
                    selectWhere += "and p.Sygnatura_PelnaSygnatura like @symbol ";
                    selectOrder = arg != "" ?
                        "order by Idx, p.Sygnatura_PelnaSygnatura FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')" :
                        "order by p.Sygnatura_PelnaSygnatura FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                case "NIP":
                    // Dashes and spaces are stripped from the stored NIP, and arg is matched as a
                    // prefix. For example, arg "123" matches "123-45-67", because that compares as
                    // "1234567".
                    selectWhere += "and replace(replace(p.NIP, '-', ''), ' ', '') like @nip ";
                    selectOrder = "order by p.NIP FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                default:
                    selectOrder = "order by p.NazwaSkrocona FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
            }

            using (SqlCommand command = new SqlCommand(selectStmt + selectWhere + selectOrder, sqlConn))
            {
                // NAME and SYMBOL both feed the CHARINDEX placeholder @strname. The LIKE
                // parameters below wrap arg in % on both sides, while NIP uses only a trailing %.
                if (key.ToUpper() == "NAME" && arg != "")
                {
                    command.Parameters.AddWithValue("@strname", arg);
                }
                if (key.ToUpper() == "SYMBOL" && arg != "")
                {
                    command.Parameters.AddWithValue("@strname", arg);
                }
                switch (key.ToUpper())
                {
                    case "NAME":
                        command.Parameters.AddWithValue("@name", "%" + arg + "%");
                        break;
                    case "SYMBOL":
                        command.Parameters.AddWithValue("@symbol", "%" + arg + "%");
                        break;
                    case "NIP":
                        command.Parameters.AddWithValue("@nip", arg + "%");
                        break;
                }
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader != null)
                    {
                        StringBuilder result = new StringBuilder();
                        // SQL Server returns long FOR XML output split over several rows of one
                        // column, so every row is appended before parsing.
                        while (reader.Read())
                        {
                            result.Append(reader[0]);
                        }
                        String xmlString = result.ToString();
                        if (!String.IsNullOrEmpty(xmlString))
                        {
                            xmlDokument.LoadXml(xmlString);
                        }
                    }
                }
            }
            // Counts the children of the root element, which for contractors is the number of
            // PrivovioContractorItems. An empty result gives 0.
            int indexVar = xmlDokument.ChildNodes.Count > 0 ?
                xmlDokument.ChildNodes[0].ChildNodes.Count :
                xmlDokument.ChildNodes.Count;
            DefaultLogger.Log(String.Format("SubiektNexoPlugin(getContractors) ilość zwróconych pozycji:{0}", indexVar));
            return xmlDokument;
        }

        /// <summary>
        /// Validates key and magazynId, resolves the warehouse id, and sends the call to the Sfera
        /// or SQL document path while holding thisLock.
        /// </summary>
        private XmlDocument getDocuments(String key = "", String val = "", String magazynId = "-1")
        {
            lock (thisLock)
            {
                XmlDocument xmlDokument = new XmlDocument();
                // The check passes when the upper-cased key is contained in any listed entry. ""
                // and any fragment of an entry (for example "DAT") are therefore accepted, and a
                // fragment then matches no filter case below.
                if (!(new List<String> { "", "SHOW", "SHOWIC", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "ANYNUMBERORYG", "CONTRACTOR", "DATE" })
                    .Any(s => s.Contains(key.ToUpper())))
                {
                    DefaultLogger.Log(String.Format("SubiektNexoPlugin error: Błędny argument /{0}", key));
                    xmlDokument.LoadXml("<error>Błędny argument url</error>");
                    return xmlDokument;
                }
                int IdMagazynu = 0;
                // magazynId must parse as a non-negative int. The default "-1" parses but is
                // rejected, so callers must pass a value.
                if (!int.TryParse(magazynId, out IdMagazynu) || IdMagazynu < 0)
                {
                    DefaultLogger.Log(String.Format("SubiektNexoPlugin error: Błędny argument: IdMagazyn= {0}", magazynId));
                    xmlDokument.LoadXml("<error>Błędny argument url</error>");
                    return xmlDokument;
                }
                // An ANYNUMBER call stores its warehouse id in myMagazyn. A later call with id 0
                // reuses it. For example, ANYNUMBER with "3" followed by DATE with "0" queries
                // warehouse 3.
                if (key.ToUpper() == "ANYNUMBER")
                {
                    myMagazyn = IdMagazynu;
                }
                else if (IdMagazynu == 0)
                {
                    IdMagazynu = myMagazyn;
                    DefaultLogger.Log(string.Format("SubiektNexoPlugin proteza: IdMagazyn={0}", IdMagazynu));
                }
                // Character '1' at index 3 of sferaBit selects the Sfera path for documents.
                if (sferaBit[3] == '1')
                {
                    return getXmlDocumentsBySfera(key, val, IdMagazynu);
                }
                else
                {
                    return getXmlDocuments(key, val, IdMagazynu);
                }
            }
        }

        /// <summary>
        /// Queries documents with FOR XML. NUMBER, SHOW and SUPERNUMBER yield one PrivovioDocument
        /// with nested PrivovioProducts, matched exactly by internal number. The other keys yield a
        /// PrivovioDocuments list with no products.
        /// </summary>
        private XmlDocument getXmlDocuments(String key, String val, int IdMagazynu)
        {
            XmlDocument xmlDokument = new XmlDocument();
            if (!isDBopen())
            {
                DefaultLogger.Log("SubiektNexoPlugin error: Błąd otwarcia bazy");
                xmlDokument.LoadXml("<error>Błąd otwarcia bazy</error>");
                return xmlDokument;
            }
            // SHOWIC is answered with the same single-document query as SHOW.
            if (key.ToUpper() == "SHOWIC")
            {
                key = "SHOW";
            }
            // DATE expects yyyyMMdd text. A shorter value is right-padded with '0', so a
            // six-character year and month gains "00" as its day. The >= comparison then includes
            // the whole month.
            if (key.ToUpper() == "DATE" && val.Length < 8)
            {
                DefaultLogger.Log(string.Format("SubiektNexoPlugin: Nieprawidłowy format daty (yyyyMMdd):{0}", val));
                val = val.PadRight(8, '0');
                DefaultLogger.Log(string.Format("SubiektNexoPlugin: zmiana formatu daty na:{0}", val));
            }
            String selectPart = "";
            String orderPart = "";
            String addWhere = "";
            Boolean singleDoc = false;
            // The Additives column is always present. It is read from the custom field whose
            // number is in poleWlasneNrDef, or is an empty string when no number is set.
            String productColumn = (String.IsNullOrEmpty(poleWlasneNrDef) ? "'' as Additives " : $"pw.PoleWlasne{poleWlasneNrDef} as Additives ");
            // Single-document keys return one PrivovioDocument with nested PrivovioProducts. The
            // other keys return a flat list wrapped in PrivovioDocuments.
            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                singleDoc = true;
                // Only symbols in the IN list keep their DocType, and all others become NONE. ZK
                // and ZD are flagged AllowIncomplete. Quantity is the ordered amount minus what is
                // already recorded in RealizacjePozycji, with no records counting as 0. Because of
                // the unit and barcode joins, the nested product subquery emits one row per
                // barcode of each position.
                selectPart = @"select 
	                            case 
	                              when d.Symbol in ('PZ', 'FZ', 'PW', 'WZ', 'FS', 'ZK', 'ZD') then d.Symbol
	                              else 'NONE'
	                            end as DocType,
                                case
                                  when d.Symbol in ('ZK', 'ZD') then 'True'
                                  else 'False'
                                end as AllowIncomplete,
                                d.MagazynId as WarehouseId,
	                            d.DataWprowadzenia as [Date],
	                            'NONE' as ContentDocType,
	                            d.NumerWewnetrzny_PelnaSygnatura as Number,	
	                            p.NIP as ContractorNIP,
	                            p.NazwaSkrocona as ContractorName,
	                            sz.Miejscowosc as ContractorCity,
                                'False' as IsDocUpdateInWarehouse,                                
                                (SELECT COUNT(*) from ModelDanychContainer.PozycjeDokumentu pd 
                                 left join ModelDanychContainer.Asortymenty aa on aa.Id = pd.AsortymentAktualnyId
                                 left join ModelDanychContainer.JednostkiMiarAsortymentow jaa on jaa.AsortymentPodstawowej_Id = aa.Id
                                 left join ModelDanychContainer.KodyKreskowe kka on kka.JednostkaMiaryAsortymentu_Id = jaa.Id
                                 where pd.Dokument_Id = d.id and kka.Kod is not null) as ProductsCount,
                                ( 
                                    select
                                      poz.Id,
                                      case
									    when poz.JednostkaMiaryAsId = kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id
										then 1
										else 0
									  end as Main,
                                      poz.Ilosc  - (select isnull(sum(rp.ilosc), 0) from ModelDanychContainer.RealizacjePozycji rp where rp.PozycjaRealizowanaId = poz.Id) as Quantity,                                      
                                      a.Nazwa as Name,
	                                  a.Symbol as Symbol,
                                      jmm.Symbol as Jm, 
	                                  'many' as [Description],	                                  
                                      poz.Cena_NettoPoRabacie as Price,
	                                  kk.Kod as Barcode, " + productColumn +  @"
                                    from ModelDanychContainer.PozycjeDokumentu poz                                     
                                    left join ModelDanychContainer.Asortymenty a on a.Id = poz.AsortymentAktualnyId                                  
                                    left join ModelDanychContainer.JednostkiMiarAsortymentow ja on ja.Asortyment_Id = a.Id 
                                    left join ModelDanychContainer.JednostkiMiar jmm on jmm.Id = ja.JednostkaMiary_Id
                                    left join ModelDanychContainer.KodyKreskowe kk on kk.JednostkaMiaryAsortymentu_Id = ja.Id
                                    left join ModelDanychContainer.Asortymenty_PolaWlasneAsortyment pw on pw.Id = a.Id
                                    where poz.Dokument_Id = d.id and kk.Kod is not null
                                    FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
                                )
                             from ModelDanychContainer.Dokumenty d  
                             left join ModelDanychContainer.StatusyDokumentow sd on sd.Id = d.StatusDokumentuId
                             left join ModelDanychContainer.Podmioty p on d.PodmiotId = p.Id
                             left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.id
                             left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id ";
                // Limits the address join to rows with a primary-address owner.
                addWhere = "and isnull(a.PodmiotAdresuPodstawowego_Id, 0) > 0 ";
                orderPart = "ORDER BY d.id FOR XML path('PrivovioDocument')";
            }
            else
            {
                // The inner query is wrapped as res so its computed aliases (ok, DocType, Number)
                // can be filtered in WHERE. ok is 1 for open ZD and ZK documents, for PZ and WZ
                // with no linked document, and for FS whose SkutekMagazynowy, with null taken as
                // 0, is below 3.
                selectPart = @"select * from (
                             select 
                                d.id as Id,
                                d.MagazynId as WarehouseId,
	                            case 
	                              when d.Symbol in ('PZ', 'FZ', 'WZ', 'FS', 'ZK', 'ZD') then d.Symbol
	                              else 'NONE'
	                            end as DocType,
                                case 
                                  when d.Symbol = 'ZD' and d.Zamkniety = 0 then 1
                                  when d.Symbol = 'ZK' and d.Zamkniety = 0 then 1     
                                  when d.Symbol = 'PZ' and isnull(d.Dokument_DokumentPowiazany_Id, 0) = 0 then 1
                                  when d.Symbol = 'WZ' and isnull(d.Dokument_DokumentPowiazany_Id, 0) = 0 then 1
                                  when d.Symbol = 'FS' and isnull(d.SkutekMagazynowy, 0) < 3 then 1
                                  else 0
                                end as ok,
	                            d.DataWprowadzenia as [Date],
                                case 
                                  when d.Symbol in ('ZK', 'ZD') and (select top 1 dd.DokumentyRealizowane_Id from ModelDanychContainer.DokumentDokument dd where dd.DokumentyRealizowane_Id = d.id) > 0 then 'INCOMPLETE'                                 
                                  else 'NONE'
                                end as ContentDocType,
	                            d.NumerWewnetrzny_PelnaSygnatura as Number,	
                                d.NumerZewnetrzny as NumberOryg,
	                            p.NIP as ContractorNIP,
	                            p.NazwaSkrocona as ContractorName,
	                            sz.Miejscowosc as ContractorCity,
                                'False' as IsDocUpdateInWarehouse,
	                            (select count(poz.Dokument_Id) from ModelDanychContainer.PozycjeDokumentu poz where poz.Dokument_Id = d.id) as ProductsCount
                             from ModelDanychContainer.Dokumenty d                              
                             left join ModelDanychContainer.StatusyDokumentow sd on sd.Id = d.StatusDokumentuId
                             left join ModelDanychContainer.Podmioty p on d.PodmiotId = p.Id
                             left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.id
                             left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id
                             where isnull(a.PodmiotAdresuPodstawowego_Id, 0) > 0) res ";
                // Ordering by res.Id descending lists the highest document ids first.
                orderPart = "ORDER BY res.Id desc FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments')";
                // The list is limited to the requested warehouse, to recognised document types,
                // and to rows whose ok is 1.
                addWhere = "and res.WarehouseId = @magazyn and res.DocType <> 'NONE' and res.ok = 1 ";
            }
            // "where 1=1" lets every filter below start with "and", whichever branch is taken.
            String selectWhere = "where 1=1 " + addWhere;
            switch (key.ToUpper())
            {
                case "ANYNUMBERORYG":
                    selectWhere += "and res.NumberOryg like @anynumberoryg ";
                    break;
                case "ANYNUMBER":
                    selectWhere += "and res.Number like @anynumber ";
                    break;
                case "CONTRACTOR":
                    selectWhere += "and res.ContractorName like @name ";
                    break;
                case "DATE":
                    // Both sides are compared as yyyyMMdd strings. Style 126 gives yyyy-MM-dd, and
                    // the dashes are removed.
                    selectWhere += "and replace(convert(varchar(10), res.Date, 126), '-', '') >= @date ";
                    break;
                case "SHOW":
                case "NUMBER":
                case "SUPERNUMBER":
                    selectWhere += "and d.NumerWewnetrzny_PelnaSygnatura = @number ";
                    break;
            }

            using (SqlCommand command = new SqlCommand(selectPart + selectWhere + orderPart, sqlConn))
            {
                // @magazyn is added for every key. Of the two queries, only the list query refers
                // to it.
                command.Parameters.AddWithValue("@magazyn", IdMagazynu);
                switch (key.ToUpper())
                {
                    case "ANYNUMBERORYG":
                        command.Parameters.AddWithValue("@anynumberoryg", "%" + val + "%");
                        break;
                    case "ANYNUMBER":
                        command.Parameters.AddWithValue("@anynumber", "%" + val + "%");
                        break;
                    case "CONTRACTOR":
                        command.Parameters.AddWithValue("@name", "%" + val + "%");
                        break;
                    case "DATE":
                        command.Parameters.AddWithValue("@date", val);
                        break;
                    case "SHOW":
                    case "NUMBER":
                    case "SUPERNUMBER":
                        command.Parameters.AddWithValue("@number", val);
                        break;
                }

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader != null)
                    {
                        StringBuilder result = new StringBuilder();
                        while (reader.Read())
                        {
                            result.Append(reader[0]);
                        }
                        String xmlString = result.ToString();
                        if (!String.IsNullOrEmpty(xmlString))
                        {
                            xmlDokument.LoadXml(xmlString);
                        }
                    }
                }
            }
            int indexVar = xmlDokument.ChildNodes.Count > 0 ?
                xmlDokument.ChildNodes[0].ChildNodes.Count :
                xmlDokument.ChildNodes.Count;
            DefaultLogger.Log(String.Format("SubiektNexoPlugin: ilość zwróconych dokumentów:{0}", indexVar));
            // The post-processing below applies only to the single-document shape. It collapses
            // the per-barcode product rows back to one row per position.
            if (singleDoc)
            {
                // A number that matches no document leaves the result empty; it is answered with
                // the same error as on the Sfera path.
                if (xmlDokument["PrivovioDocument"] == null)
                {
                    DefaultLogger.Log("SubiektNexoPlugin error: Nie pobrano dokumentu");
                    xmlDokument.LoadXml("<error>Nie pobrano dokumentu</error>");
                    return xmlDokument;
                }
                // Each PrivovioProducts node must have Id and Barcode text. The query excludes
                // rows with a null barcode.
                XmlNodeList producs = xmlDokument["PrivovioDocument"].SelectNodes("PrivovioProducts");
                Dictionary<String, String> uniqueIds = new Dictionary<string, string>();
                //produkty po sobie zawierają kody kreskowe - tworzę unikalną listę wszystkich kodów kreskowych
                foreach (XmlNode node in producs)
                {
                    String nwSkr = node["Id"].FirstChild.Value;
                    String nwKod = node["Barcode"].FirstChild.Value;
                    if (uniqueIds.ContainsKey(nwSkr))
                    {
                        uniqueIds[nwSkr] += "|" + nwKod;
                    }
                    else
                    {
                        uniqueIds.Add(nwSkr, nwKod);
                    }
                }
                //i wpisuję je do opisu i wskazuję że jest to kod z wieloma dopiskami
                foreach (XmlNode node in producs)
                {
                    String pozId = node["Id"].FirstChild.Value;
                    node["Description"].FirstChild.Value = uniqueIds[pozId];
                    if (uniqueIds[pozId].Split('|').Count() > 1)
                    {
                        node["Barcode"].FirstChild.Value += ", *";
                    }
                }
                List<int> idx = new List<int>();
                List<String> okIds = new List<string>();
                int p = 0;
                //elimiuję duble
                foreach (XmlNode node in producs)
                {
                    String pozId = node["Id"].FirstChild.Value;
                    if (node["Main"].FirstChild.Value == "1" && !okIds.Contains(pozId))
                    {
                        okIds.Add(pozId);
                        idx.Add(p);
                    }
                    p++;
                }
                // Rows are removed from the last index down, comparing each index against the
                // positions recorded in idx.
                for (int r = producs.Count - 1; r >= 0; r--)
                {
                    if (!idx.Contains(r)) //jeżeli to nie pierwszy główny kod kreskowy pozycji to wyrzucam
                    {
                        producs[r].ParentNode.RemoveChild(producs[r]);
                    }
                }
            }
            return xmlDokument;
        }

        /// <summary>
        /// Starts getDocumentsThread with key, val and the resolved warehouse id, waits for it, and
        /// builds XML shaped like the SQL path's output. The Sfera result has fewer fields, with no
        /// Id, NumberOryg, AllowIncomplete, Main or Additives.
        /// </summary>
        private XmlDocument getXmlDocumentsBySfera(string key, string val, int IdMagazynu)
        {
            XmlDocument xmlDokument = new XmlDocument();
            connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.ConnectionString = sqlConnString;
            // Cleared before the thread starts so that a stale success is never read after a
            // failed or aborted run.
            ThreadProcDocumentsResult = false;
            ThreadProcDocumentsParamInKey = key;
            ThreadProcDocumentsParamInVal = val;
            ThreadProcDocumentsParamInMagazyn = IdMagazynu;

            Thread nt = new Thread(getDocumentsThread);
            nt.SetApartmentState(ApartmentState.STA);
            syncEventgetDocuments.Reset();
            nt.Start();
            if (!syncEventgetDocuments.WaitOne(180000))
            {
                nt.Abort();
                DefaultLogger.Log(string.Format("Wątek utworzenia sfery w SubiektNexo został przerwany ze względu na timeout."));
                xmlDokument.LoadXml("<error>TimeOut</error>");
                return xmlDokument;
            }

            if (!ThreadProcDocumentsResult)
            {
                DefaultLogger.Log(string.Format("SubiektNexoPlugin Sfera error: nie pobrano dokumentów."));
                xmlDokument.LoadXml("<error>nie pobrano dokumentów</error>");
                return xmlDokument;
            }
            if (ThreadProcResultDocuments == null)
            {
                DefaultLogger.Log(string.Format("SubiektNexoPlugin Sfera error: null documents object."));
                xmlDokument.LoadXml("<error>null documents object</error>");
                return xmlDokument;
            }
            // A single-document key that finds nothing is answered with the same error text that
            // the SQL path uses.
            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                if (ThreadProcResultDocuments.Count == 0)
                {
                    DefaultLogger.Log(String.Format("SubiektNexoPlugin Sfera error: Nie pobrano dokumentu"));
                    xmlDokument.LoadXml("<error>Nie pobrano dokumentu</error>");
                    return xmlDokument;
                }
            }
            // An XDocument may hold only one root element. Rejecting more than one document here
            // lets the single-document branch below build its tree.
            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                if (ThreadProcResultDocuments.Count > 1)
                {
                    DefaultLogger.Log(String.Format("SubiektNexoPlugin Sfera error: oczekiwano jednego dokumentu a nie kolekcji."));
                    xmlDokument.LoadXml("<error>oczekiwano jednego dokumentu a nie kolekcji</error>");
                    return xmlDokument;
                }
            }
            // PrivovioDocument is the root of a single-document result. PrivovioDocumentItems is
            // each child of the PrivovioDocuments list.
            String root =
                key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER" ?
                "PrivovioDocument" :
                "PrivovioDocumentItems";
            // The single-document branch places the one document directly as the root, with its
            // products nested inside. The list branch wraps the documents in PrivovioDocuments and
            // leaves products out.
            using (System.Xml.XmlReader xmlReader =
                (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER" ?
                    (new XDocument(
                     from d in ThreadProcResultDocuments
                     select new XElement(root,
                            new XElement("Date", d.Date),
                            new XElement("ContentDocType", d.ContentDocType),
                            new XElement("ContractorCity", d.ContractorCity),
                            new XElement("ContractorName", d.ContractorName),
                            new XElement("ContractorNIP", d.ContractorNIP),
                            new XElement("DocType", d.DocType),
                            new XElement("WarehouseId", d.WarehouseId),
                            new XElement("IsDocUpdateInWarehouse", d.IsDocUpdateInWarehouse),
                            new XElement("Number", d.Number),
                            new XElement("ProductsCount", d.ProductsCount),
                            from p in d.PrivovioProducts
                            select new XElement("PrivovioProducts",
                                new XElement("Name", p.Name),
                                new XElement("Symbol", p.Symbol),
                                new XElement("Barcode", p.Barcode),
                                new XElement("Description", p.Description),
                                new XElement("Price", p.Price),
                                new XElement("Quantity", p.Quantity)
                                )
                            )
                        )).CreateReader() :
                    (new XDocument(
                     new XElement("PrivovioDocuments",
                        from d in ThreadProcResultDocuments
                        select new XElement(root,
                            new XElement("Date", d.Date),
                            new XElement("ContentDocType", d.ContentDocType),
                            new XElement("ContractorCity", d.ContractorCity),
                            new XElement("ContractorName", d.ContractorName),
                            new XElement("ContractorNIP", d.ContractorNIP),
                            new XElement("DocType", d.DocType),
                            new XElement("WarehouseId", d.WarehouseId),
                            new XElement("IsDocUpdateInWarehouse", d.IsDocUpdateInWarehouse),
                            new XElement("Number", d.Number),
                            new XElement("ProductsCount", d.ProductsCount)
                            )
                        )
                    )).CreateReader()))
            {
                xmlDokument.Load(xmlReader);
            }
            return xmlDokument;
        }
    }
}
