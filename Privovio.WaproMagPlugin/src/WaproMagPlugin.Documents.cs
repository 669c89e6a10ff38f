/*
 * Looks up warehouse, sales and order documents in a SQL Server database and returns them as an
 * XmlDocument built from the server's FOR XML output. The key picks one of two modes.
 * Single-document mode (SHOW, NUMBER, SUPERNUMBER) fetches the documents with a given number, with
 * their product lines, from the one source that info selects. List mode (empty key, ANYNUMBER,
 * CONTRACTOR, DATE) unions header rows from all three sources and then filters them. Every call
 * runs under thisLock on the shared sqlConn, and each validation failure returns an XmlDocument
 * holding a single error element instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Serialization;
using Privovio.CommonLib;
using static Privovio.CommonLib.Logger;
using System.Linq;
using System.Xml;
using System.Data.SqlTypes;
using System.Security;

namespace Privovio.WaproMagPlugin
{
    public partial class WaproMagPlugin : IBasePlugin, IWarehousePlugin
    {
        #region IWarehousePlugin

        /// <summary>
        /// Builds and runs one query, then parses the XML text it returns. key is matched
        /// case-insensitively, info case-sensitively, and val is the search text. magazynId must
        /// parse as a non-negative int, so the default -1 is always rejected and callers must pass
        /// a real warehouse id. An empty result yields an XmlDocument with no nodes.
        /// </summary>
        private XmlDocument getXmlDocuments(string key =  "", string val = "", string magazynId = "-1", string info = "")
        {
            // Holding thisLock for the whole method stops the open check, command execution and
            // reading on sqlConn from interleaving with other calls that take the same lock.
            lock(thisLock)
            {
                var documents = new XmlDocument();

                // This check runs before any argument is validated, so a closed database is
                // reported even when the arguments are also bad.
                if (!isDBopen())
                {
                    DefaultLogger.Log($"WaproMagPlugin error: Błąd otwarcia bazy");
                    // Each error branch loads a fixed document whose only element is error, so
                    // callers can spot a failure by the root element's name.
                    documents.LoadXml("<error>Błąd otwarcia bazy</error>");
                    return documents;
                }

                // The empty string is a valid key and selects list mode with no extra filter.
                var keyList = new List<string>() { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR", "DATE" };
                // key must not be null, because ToUpper is called on it here and in every later
                // comparison.
                if (!keyList.Contains(key.ToUpper())) 
                {
                    DefaultLogger.Log($"WaproMagPlugin error: Błędny argument /{key}");
                    documents.LoadXml("<error>Błędny argument url</error>");
                    return documents;
                }

                int IdMagazyn = 0;
                // Zero passes this check. Only non-numeric text such as "abc" and negative values
                // such as "-1" fail.
                if (!int.TryParse(magazynId, out IdMagazyn) || IdMagazyn < 0)
                {
                    DefaultLogger.Log($"WaproMagPlugin error: Błędny argument: IdMagazyn= {magazynId}");
                    documents.LoadXml("<error>Błędny argument url</error>");
                    return documents;
                }

                // query holds the SELECT and clause an optional WHERE that only list mode adds.
                // order holds the ORDER BY plus the FOR XML suffix, and the three are joined when
                // the command is built.
                string query = "";

                string clause = "";
                string order = "";
                // For these three keys the WHERE on number and warehouse is written into query
                // itself, so clause stays empty and the three keys behave identically.
                if(key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
                { 
                    // info picks the source table: DM reads DOKUMENT_MAGAZYNOWY, DH reads
                    // DOKUMENT_HANDLOWY and DZ reads ZAMOWIENIE. Any other value is rejected
                    // below.
                    if(info == "DM")
                    {
						// Product lines are matched on ID_DOK_MAGAZYNOWEGO, and the type signature
						// ZO is reported as ZK. Only documents whose NUMER matches exactly in the
						// given warehouse are returned.
						query = @"select      
                                d.ID_MAGAZYNU as WarehouseId,
                               'False' as IsDocUpdateInWarehouse,
                               'False' as AllowIncomplete,
                                cast (d.DATA - 36163 as datetime) as [Date],
                                d.NUMER as number,
                                case t.SYGNATURA 
                                   when 'ZO' then 'ZK'               
	                               else t.SYGNATURA                               
                                end as DocType,
                                d.WARTOSC_BRUTTO as Brutto,
                                k.NAZWA as ContractorName,
                                k.MIEJSCOWOSC as ContractorCity,
                                k.NIP as ContractorNIP,
                                (SELECT COUNT(*) from POZYCJA_DOKUMENTU_MAGAZYNOWEGO pd where d.ID_DOK_MAGAZYNOWEGO = pd.ID_DOK_MAGAZYNOWEGO) as ProductsCount,                                
                                ( 
                                   select
                                       t.NazwaPelna as Name, 
                                       t.NrKatalogowy as Symbol, 
                                       t.KodKreskowy as Barcode,   
                                       t.IdArtykulu AS [Description],
                                       case
	                                     when ISNUMERIC(t.VATSprzedazy) = 1 then t.VATSprzedazy
	                                     else 0
	                                   end as Vat,
                                       case
                                         when coalesce(t.Lokalizacja, '') <> '' then 'Lokalizacja:'+t.Lokalizacja
                                         else ''
                                       end as Additives,
                                       pp.JEDNOSTKA as Jm,
                                       pp.CENA_BRUTTO as Price,
                                       pp.ILOSC as Quantity
                                   from POZYCJA_DOKUMENTU_MAGAZYNOWEGO pp
                                   inner join WIDOK_ARTYKUL t on t.IdArtykulu = pp.ID_ARTYKULU
                                   where pp.ID_DOK_MAGAZYNOWEGO = d.ID_DOK_MAGAZYNOWEGO
                                   FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
                                ) 
                            from DOKUMENT_MAGAZYNOWY d 
                            left join TYP_DOKUMENTU_MAGAZYNOWEGO t on t.ID_TYPU = d.ID_TYPU 
                            left join KONTRAHENT k on k.ID_KONTRAHENTA = d.ID_KONTRAHENTA 
                            where d.NUMER = @number and d.ID_MAGAZYNU = @magazyn ";
						// FOR XML path emits one PrivovioDocument element per matching row with no
						// root element. The TYPE subquery nests its items as PrivovioProducts
						// elements instead of escaped text.
						order = "order by d.ID_DOK_MAGAZYNOWEGO FOR XML path('PrivovioDocument')";
					}
                    else if (info == "DH")
                    {
                        // The columns match the DM query, with three differences: the date comes
                        // from DATA_SPRZEDAZY, FV is reported as FS, and both ProductsCount and
                        // the product lines are joined through ID_DOK_HANDLOWEGO.
                        query = @"select 
                                      d.ID_MAGAZYNU as WarehouseId,                               
                                      'False' as IsDocUpdateInWarehouse,
                                      'False' as AllowIncomplete,
                                      cast (d.DATA_SPRZEDAZY - 36163 as datetime) as [Date],
                                      d.NUMER as number,
                                      case t.SYGNATURA 
                                        when 'FV' then 'FS'               
	                                    else t.SYGNATURA                               
                                      end as DocType,
                                      d.WARTOSC_BRUTTO as Brutto,
                                      k.NAZWA as ContractorName,
                                      k.MIEJSCOWOSC as ContractorCity,
                                      k.NIP as ContractorNIP,
                                      (SELECT COUNT(*) from POZYCJA_DOKUMENTU_MAGAZYNOWEGO pd where d.ID_DOKUMENTU_HANDLOWEGO = pd.ID_DOK_HANDLOWEGO) as ProductsCount,
                                      ( 
                                        select
                                          t.NazwaPelna as Name, 
                                          t.NrKatalogowy as Symbol, 
                                          t.KodKreskowy as Barcode,   
                                          t.IdArtykulu AS [Description],
                                          case
	                                        when ISNUMERIC(t.VATSprzedazy) = 1 then t.VATSprzedazy
	                                        else 0
	                                      end as Vat,
                                          case
                                            when coalesce(t.Lokalizacja, '') <> '' then 'Lokalizacja:'+t.Lokalizacja
                                            else ''
                                          end as Additives,                                          
                                          pp.JEDNOSTKA as Jm,
                                          pp.CENA_BRUTTO as Price,
                                          pp.ILOSC as Quantity
                                        from POZYCJA_DOKUMENTU_MAGAZYNOWEGO pp
                                        inner join WIDOK_ARTYKUL t on t.IdArtykulu = pp.ID_ARTYKULU
                                        where pp.ID_DOK_HANDLOWEGO = d.ID_DOKUMENTU_HANDLOWEGO
                                        FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
                                      ) 
                                      from DOKUMENT_HANDLOWY d
                                      left join TYP_DOKUMENTU_HANDLOWEGO t on t.ID_TYPU = d.ID_TYPU
                                      left join KONTRAHENT k on k.ID_KONTRAHENTA = d.ID_KONTRAHENTA 
                                      where d.NUMER = @number and d.ID_MAGAZYNU = @magazyn ";
                        // Rows are sorted by ascending document id, so documents that share a
                        // number come out in id order.
                        order = "order by d.ID_DOKUMENTU_HANDLOWEGO FOR XML path('PrivovioDocument')";
                    }
                    else if (info == "DZ")
					{
                        // Orders report only what is still outstanding. ProductsCount and the
                        // nested lines both skip positions where ZREALIZOWANO has reached
                        // ZAMOWIONO, and Quantity is the remainder: ordered 10 and realised 4
                        // gives Quantity 6, while a line with 10 and 10 is left out. Price is the
                        // net price and PriceSp the gross one, DocType comes from the numeric typ
                        // (1 ZK, 2 ZD, else NONE), and only this branch sets AllowIncomplete to
                        // True.
                        query = @"select      
                                d.ID_MAGAZYNU as WarehouseId,
                               'False' as IsDocUpdateInWarehouse,
                               'True' as AllowIncomplete,
                                cast (d.DATA - 36163 as datetime) as [Date],
                                d.NUMER as number,
                                case d.typ
                                    when 1 then 'ZK'  
                                    when 2 then 'ZD'
	                                else 'NONE'                               
                                end as DocType,
                                d.WARTOSC_BRUTTO as Brutto,
                                k.NAZWA as ContractorName,
                                k.MIEJSCOWOSC as ContractorCity,
                                k.NIP as ContractorNIP,
                                (SELECT COUNT(*) from POZYCJA_ZAMOWIENIA pd where d.ID_ZAMOWIENIA = pd.ID_ZAMOWIENIA and pd.ZAMOWIONO - pd.ZREALIZOWANO > 0 ) as ProductsCount,                                
                                ( 
                                   select
                                       t.NazwaPelna as Name, 
                                       t.NrKatalogowy as Symbol, 
                                       t.KodKreskowy as Barcode,   
                                       t.IdArtykulu AS [Description],
                                       case
	                                     when ISNUMERIC(t.VATSprzedazy) = 1 then t.VATSprzedazy
	                                     else 0
	                                   end as Vat,
                                       case
                                         when coalesce(t.Lokalizacja, '') <> '' then 'Lokalizacja:'+t.Lokalizacja
                                         else ''
                                       end as Additives,                                       
                                       pp.JEDNOSTKA as Jm,
                                       pp.CENA_NETTO as Price,
                                       pp.CENA_BRUTTO as PriceSp,
                                       pp.ZAMOWIONO - pp.ZREALIZOWANO as Quantity
                                   from POZYCJA_ZAMOWIENIA pp
                                   inner join WIDOK_ARTYKUL t on t.IdArtykulu = pp.ID_ARTYKULU
                                   where pp.ID_ZAMOWIENIA = d.ID_ZAMOWIENIA 
                                   and pp.ZAMOWIONO - pp.ZREALIZOWANO > 0 
                                   FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
                                ) 
                            from ZAMOWIENIE d                             
                            left join KONTRAHENT k on k.ID_KONTRAHENTA = d.ID_KONTRAHENTA 
                            where d.NUMER = @number and d.ID_MAGAZYNU = @magazyn ";
						order = "order by d.ID_ZAMOWIENIA FOR XML path('PrivovioDocument')";
					}
                    else
                    {
                        // Only single-document keys reach this branch; list mode never reads info.
                        DefaultLogger.Log($"WaproMagPlugin error: Błędny argument: info= {info}");
                        documents.LoadXml("<error>Błędny argument url</error>");
                        return documents;
                    }
                }
                // This is not an else branch, but the two key groups do not overlap, so exactly
                // one of the two blocks runs for any key that passed the keyList check.
                if (key.ToUpper() == "" || key.ToUpper() == "ANYNUMBER" || key.ToUpper() == "CONTRACTOR" || key.ToUpper() == "DATE")
                {
                    // Each branch of the UNION yields the same header columns without product
                    // lines, tagged with DocInfo (DM, DH or DZ) and its own Id, so rows from
                    // different sources stay distinct when UNION removes duplicates. TOP selectTop
                    // applies to the outer query after the date sort, so it returns the newest
                    // rows. Here the order branch counts all of an order's positions, and
                    // ContentDocType is INCOMPLETE only for orders whose STAN_REALIZ is C. The
                    // per-source filters on blocked flags, currency, settlement and state Z run
                    // before the outer filter.
                    query = $"select top {selectTop} * "+
                        @"from
                             (select  
                                 d.ID_MAGAZYNU as WarehouseId,
                                 d.ID_DOK_MAGAZYNOWEGO as Id,
                                'NONE' as ContentDocType,
                                'DM' as DocInfo,
                                'False' as IsDocUpdateInWarehouse,
                                 cast (d.DATA - 36163 as datetime) as [Date],
                                 d.NUMER as number,                    
                                 case t.SYGNATURA 
                                   when 'ZO' then 'ZK'               
	                               else t.SYGNATURA                               
                                 end as DocType,
                                 d.WARTOSC_BRUTTO as Brutto,
                                 k.NAZWA as ContractorName,
                                 k.MIEJSCOWOSC as ContractorCity,
                                 k.NIP as ContractorNIP,
                                 (SELECT COUNT(*) from POZYCJA_DOKUMENTU_MAGAZYNOWEGO pd where d.ID_DOK_MAGAZYNOWEGO = pd.ID_DOK_MAGAZYNOWEGO) as ProductsCount
                            from DOKUMENT_MAGAZYNOWY d
                            left join TYP_DOKUMENTU_MAGAZYNOWEGO t on t.ID_TYPU = d.ID_TYPU
                            left join KONTRAHENT k on k.ID_KONTRAHENTA = d.ID_KONTRAHENTA
                            where d.DOK_ZABLOKOWANY = 0 and isnull(d.SYM_WAL_VAT, 'PLN') = 'PLN' 
                            union
                            select 
                                d.ID_MAGAZYNU as WarehouseId,
                                d.ID_DOKUMENTU_HANDLOWEGO as Id,
                                'NONE' as ContentDocType,
                                'DH' as DocInfo,
                                'False' as IsDocUpdateInWarehouse,
                                cast (d.DATA_SPRZEDAZY - 36163 as datetime) as [Date],
                                d.NUMER as number,
                                case t.SYGNATURA 
                                    when 'FV' then 'FS'               
	                                else t.SYGNATURA                               
                                end as DocType,
                                d.WARTOSC_BRUTTO as Brutto,
                                k.NAZWA as ContractorName,
                                k.MIEJSCOWOSC as ContractorCity,
                                k.NIP as ContractorNIP,
                                (SELECT COUNT(*) from POZYCJA_DOKUMENTU_MAGAZYNOWEGO pd where d.ID_DOKUMENTU_HANDLOWEGO = pd.ID_DOK_HANDLOWEGO) as ProductsCount
                            from DOKUMENT_HANDLOWY d
                            left join TYP_DOKUMENTU_HANDLOWEGO t on t.ID_TYPU = d.ID_TYPU
                            left join KONTRAHENT k on k.ID_KONTRAHENTA = d.ID_KONTRAHENTA
                            where d.ROZLICZONY = 0 and d.DOK_ZABLOKOWANY = 0 and d.DOK_WAL = 0 
                            union
                            select      
                                d.ID_MAGAZYNU as WarehouseId,
                                d.ID_ZAMOWIENIA as Id,
                                case d.STAN_REALIZ
                                  when 'C' then 'INCOMPLETE'
                                  else 'NONE'
                                end as ContentDocType,
                                'DZ' as DocInfo,
                                'False' as IsDocUpdateInWarehouse,
                                cast (d.DATA - 36163 as datetime) as [Date],
                                d.NUMER as number,
                                case d.typ
                                    when 1 then 'ZK'  
                                    when 2 then 'ZD'
	                                else 'NONE'                               
                                end as DocType,
                                d.WARTOSC_BRUTTO as Brutto,
                                k.NAZWA as ContractorName,
                                k.MIEJSCOWOSC as ContractorCity,
                                k.NIP as ContractorNIP,
                                (SELECT COUNT(*) from POZYCJA_ZAMOWIENIA pd where d.ID_ZAMOWIENIA = pd.ID_ZAMOWIENIA) as ProductsCount
                            from ZAMOWIENIE d                            
                            left join KONTRAHENT k on k.ID_KONTRAHENTA = d.ID_KONTRAHENTA
                            where d.STAN_REALIZ <> 'Z' and d.DOK_ZABLOKOWANY = 0 and d.DOK_WAL = 0
                            ) s ";
                    // Newest first. Unlike single-document mode, the rows are wrapped in one
                    // PrivovioDocuments root.
                    order = "order by s.Date desc FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments')";
                    // The filter uses the outer alias s, so documentsFilter is compared with
                    // mapped DocType values such as ZK or FS, not the raw signatures. Its text is
                    // placed directly into the SQL, so it must already be a comma-separated list
                    // of quoted values.
                    clause = $"where s.WarehouseId = @magazyn and s.DocType in ({documentsFilter}) ";

                    // An empty key adds nothing here, leaving only the warehouse and type filter.
                    switch (key.ToUpper())
                    {
                        case "CONTRACTOR":
                            clause += "and s.ContractorName like @name ";
                            break;
                        case "ANYNUMBER":
                            clause += "and number like @number ";
                            break;
                        case "DATE":
                            // Style 126 starts with yyyy-mm-dd, and cutting it to ten characters
                            // and removing the dashes gives an eight-digit yyyymmdd string. val
                            // must use the same form, because the comparison is textual and orders
                            // correctly only between eight-digit values.
                            clause += "and replace(convert(varchar(10),  s.Date, 126), '-', '') >= @date ";
                            break;
                    }
                }                              
               
                // sqlConn is taken to be open here because isDBopen succeeded earlier under the
                // same lock.
                using (var command = new SqlCommand(query+clause+order, sqlConn))
                { 
                    // Every mode uses @magazyn, and the other parameter names match the
                    // placeholders that the chosen branch wrote into query or clause.
                    command.Parameters.AddWithValue("@magazyn", IdMagazyn);

                    switch(key.ToUpper())
                    {
                        case "SHOW":
                            command.Parameters.AddWithValue("@number", val);
                            break;
                        case "NUMBER":
                            command.Parameters.AddWithValue("@number", val);                            
                            break;
                        case "SUPERNUMBER":
                            command.Parameters.AddWithValue("@number", val);
                            break;
                        // A trailing wildcard makes this a prefix match, so val "FS" matches any
                        // number that starts with FS.
                        case "ANYNUMBER":
                            command.Parameters.AddWithValue("@number", val + "%");
                            break;
                        // Wildcards on both sides make this a substring match anywhere in the
                        // contractor name.
                        case "CONTRACTOR":
                            command.Parameters.AddWithValue("@name", "%" + val + "%");
                            break;
                        // val is passed as plain text and compared with the yyyymmdd string built
                        // in the clause.
                        case "DATE":
                            command.Parameters.AddWithValue("@date", val);
                            break;
                    }                    
                    
                    // FOR XML results come back as rows of a single text column.
                    using (SqlDataReader reader = command.ExecuteReader())
                    { 
                        if (reader != null) 
                        { 
                            StringBuilder sb = new StringBuilder(); 
                            // The server may split long FOR XML output across several rows, so
                            // appending column 0 of every row in order rebuilds the full XML
                            // string.
                            while (reader.Read()) 
                            { 
                                sb.Append(reader[0]); 
                            } 

                            string xml = sb.ToString(); 
                            // When no rows match, the string is empty and LoadXml is skipped, so
                            // the document stays empty instead of failing to parse.
                            if (!string.IsNullOrEmpty(xml)) 
                            { 
                                documents.LoadXml(xml); 
                            } 
                        }                        
                    }
                }

                int iloscPozycji = 0;
                // In list mode the first child is the PrivovioDocuments root, so this counts the
                // PrivovioDocumentItems rows. In single mode it counts the child elements of the
                // first PrivovioDocument. With no result the document has no children, and the
                // count is 0.
                if (documents.ChildNodes.Count > 0)
                    iloscPozycji = documents.ChildNodes[0].ChildNodes.Count;
                else
                    iloscPozycji = documents.ChildNodes.Count;
                DefaultLogger.Log($"WaproMagPlugin(getDocuments) ilość zwróconych pozycji:{iloscPozycji}");
                // The same XmlDocument type is returned for success, empty and error results, so
                // callers must inspect its content to tell them apart.
                return documents;
            }
        }           
        #endregion
    }
}
