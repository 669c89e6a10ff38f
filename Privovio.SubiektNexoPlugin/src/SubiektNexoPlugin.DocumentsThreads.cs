/*
 * Background thread bodies for the Subiekt nexo plugin that talk to the Sfera API. Each method
 * reads its inputs from shared instance fields, writes its outputs to other fields and then sets a
 * synchronization event so the waiting caller can pick up the result. getDocumentsThread lists
 * warehouse documents and filters them by a key/value pair. ThreadConfirmationSubiektDocument
 * routes a document to the completion routine for its type. Callers must fill the parameter fields
 * before starting a thread and read the result fields only after the matching event is signalled.
 */
using System;
using System.Collections.Generic;

using InsERT.Mox.Core;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Moria.Sfera;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.API;
using InsERT.Moria.DaneDomyslne;
using InsERT.Moria.Dokumenty;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Klienci;

using System.Linq;

using System.Reflection;

using System.Linq.Expressions;



using Privovio.Model;
using Privovio.CommonLib;

using System.Data.SqlClient;



namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        #region metody prywatne wątkuj

        /// <summary>
        /// Builds ThreadProcResultDocuments from documents in warehouse
        /// ThreadProcDocumentsParamInMagazyn whose status name contains "Do realizacji". It then
        /// filters them by ThreadProcDocumentsParamInKey and ThreadProcDocumentsParamInVal.
        /// syncEventgetDocuments is set on every exit path.
        /// </summary>
        private void getDocumentsThread()
        {
            // The event is still set on this early exit so the waiting caller is released, but
            // ThreadProcDocumentsResult is left unchanged.
            if (connectionBuilder == null)
            {
                Privovio.CommonLib.Logger.DefaultLogger.Log("SubiektNexoPlugin: Nie odczytano właściwości w app.config/connectionString PrivovioSerwisu !");
                syncEventgetDocuments.Set();
                return;
            }

            try
            {
                var documents = UruchomSfere().PodajObiektTypu<IDokumenty>().Dane.Wszystkie()
                    .Where(m => m.MagazynId == ThreadProcDocumentsParamInMagazyn && m.StatusDokumentu.Nazwa.Contains("Do realizacji"));

                // Products are expanded only for the exact-number keys (NUMBER, SUPERNUMBER,
                // SHOW). For every other key PrivovioProducts stays null.
                bool readMembers = (ThreadProcDocumentsParamInKey.ToUpper() == "NUMBER" || ThreadProcDocumentsParamInKey.ToUpper() == "SUPERNUMBER" || ThreadProcDocumentsParamInKey.ToUpper() == "SHOW");

                // Projects each document to a flat record and sorts it by Id ascending. ToList
                // materializes the result so the filters below can shrink it in place with
                // RemoveAll.
                var docs = documents.Select(d => new
                {
                    Id = d.Id,//id//0
                    Number = d.NumerWewnetrzny.PelnaSygnatura,//Number//1
                    ContentDocType = "NONE",//ContentDocType//2
                    DocType = d.Symbol,//DocType//3
                    Date = d.DataWprowadzenia,//Date//4
                    ContractorNIP = d.Podmiot.NIP,//ContractorNIP//5
                    ContractorName = d.Podmiot.NazwaSkrocona,//ContractorName//6
                    ContractorCity = d.Podmiot.AdresPodstawowy.Szczegoly.Miejscowosc,//ContractorCity//7
                    IsDocUpdateInWarehouse = false,//IsDocUpdateInWarehouse//8
                    WarehouseId = d.MagazynId,//WarehouseId//9
                    ProductsCount = d.Pozycje.Count,//ProductsCount//10
                    PrivovioProducts = d.Pozycje.Select(p =>
                        new
                        {
                            Name = p.AsortymentAktualny.Nazwa,
                            Symbol = p.AsortymentAktualny.Symbol,
                            Description = p.AsortymentAktualny.Opis,
                            Price = p.AsortymentAktualny.CenaEwidencyjna,
                            Barcode = p.AsortymentAktualny.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod,
                            Quantity = p.Ilosc
                        })
                }).OrderBy(n => n.Id).ToList();


                //filter:
                switch (ThreadProcDocumentsParamInKey.ToUpper())
                {

                    // The key is matched case-insensitively through ToUpper. These three keys need
                    // an exact, case-sensitive match of the full signature. Any key not listed in
                    // this switch leaves the list unfiltered.
                    case "NUMBER":
                    case "SUPERNUMBER":
                    case "SHOW":
                        docs.RemoveAll((n) =>
                        {
                            return n.Number == null;
                        });
                        docs.RemoveAll((n) =>
                        {
                            return n.Number != ThreadProcDocumentsParamInVal;
                        });
                        break;

                    case "ANYNUMBER"://szukanie po "zawiera", jak w operatorze LIKE w SQL (podobnie jest niżej dla parametru contractor)
                        // Null numbers are removed first because the next predicate calls ToUpper
                        // on Number and would throw on null.
                        docs.RemoveAll((n) =>
                        {
                            return n.Number == null;
                        });
                        docs.RemoveAll((n) =>
                        {
                            return !(n.Number.ToUpper().Contains(ThreadProcDocumentsParamInVal.ToUpper()));
                        });
                        break;


                    case "CONTRACTOR":
                        // Works like ANYNUMBER but on the contractor's short name. The null pass
                        // comes first for the same reason.
                        docs.RemoveAll((n) =>
                        {
                            return n.ContractorName == null;
                        });
                        docs.RemoveAll((n) =>
                        {
                            return !(n.ContractorName.ToUpper().Contains(ThreadProcDocumentsParamInVal.ToUpper()));
                            
                        });
                        break;


                    case "DATE":
                        // Stays DateTime.Now if the value cannot be parsed, so on bad input only
                        // documents entered from this moment on survive.
                        DateTime paramDate = DateTime.Now;
                        try
                        {
                            // Normalizes the value to eight yyyyMMdd digits. Longer values are
                            // cut, and shorter ones are completed with the characters of this
                            // template at the same positions. For example "202312" becomes
                            // "20231201" and "2023" becomes "20230101". This overwrites the shared
                            // parameter field.
                            string additional = "20000101";
                            if (ThreadProcDocumentsParamInVal.Length > 8)
                            {
                                ThreadProcDocumentsParamInVal = ThreadProcDocumentsParamInVal.Substring(0, 8);
                            }
                            if (ThreadProcDocumentsParamInVal.Length < 8)
                            {
                                for (int i = ThreadProcDocumentsParamInVal.Length; i < 8; i++)
                                {
                                    ThreadProcDocumentsParamInVal += additional[i];
                                }
                            }
                            // Two inserts turn "20230101" into "2023-0101" and then "2023-01-01",
                            // which Convert.ToDateTime can parse. A null value throws at Length
                            // inside this try and ends up in the catch.
                            ThreadProcDocumentsParamInVal = ThreadProcDocumentsParamInVal.Insert(4, "-");
                            ThreadProcDocumentsParamInVal = ThreadProcDocumentsParamInVal.Insert(7, "-");

                            paramDate = Convert.ToDateTime(ThreadProcDocumentsParamInVal);
                        }
                        catch
                        {
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexoPlugin Sfera: Nieprawidłowy format daty (yyyyMMdd):{0}", ThreadProcDocumentsParamInVal));
                        }
                        docs.RemoveAll((n) =>
                        {
                            return n.Date == null;
                        });
                        // Keeps documents entered on or after paramDate. With "2023-01-01" parsed
                        // as midnight, a document from 2023-01-01 10:00 stays.
                        docs.RemoveAll((n) =>
                        {
                            return n.Date < paramDate;
                        });

                        break;



                }




                Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexoPlugin Sfera: Pobrano {0} dokumentów", docs.Count));

                // A new list replaces any result from a previous run.
                ThreadProcResultDocuments = new List<PrivovioDocument>();

                foreach(var d in docs)
                {
                    // Enum.IsDefined with a string is case-sensitive, so a symbol is mapped only
                    // when it exactly equals a DocumentTypes member name. Anything else becomes
                    // NONE.
                    DocumentTypes docTyp = Enum.IsDefined(typeof(DocumentTypes), d.DocType) ? (DocumentTypes)Enum.Parse(typeof(DocumentTypes), d.DocType) : DocumentTypes.NONE;
                    DateTime saveDate = DateTime.Now;
                    // The date goes through a string round-trip and is then stored as text in
                    // yyyy-MM-dd form.
                    saveDate = Convert.ToDateTime(d.Date.ToString());
                    string dateStr = saveDate.ToString("yyyy-MM-dd");

                    //create list of products:
                    List<Privovio.Model.Product> expandedProducts = null;

                    // When products are not expanded, PrivovioProducts stays null rather than
                    // becoming an empty list, while ProductsCount still holds the real position
                    // count.
                    if(readMembers)//czy wczytac produkty
                    {
                        expandedProducts = new List<Privovio.Model.Product>();
                        foreach(var prod in d.PrivovioProducts)
                        {
                            expandedProducts.Add(new Privovio.Model.Product() { Name = prod.Name, Symbol = prod.Symbol, Barcode = prod.Barcode, Description = prod.Description, Price = prod.Price, Quantity = prod.Quantity });
                        }
                    }

                    // ContentDocType is always Products here, not the "NONE" carried in the
                    // projection. WarehouseId is unwrapped with .Value.
                    ThreadProcResultDocuments.Add(new PrivovioDocument()
                    {
                        DocType = docTyp,
                        WarehouseId = d.WarehouseId.Value,
                        ContentDocType = ContentDocumentType.Products,//pobiermay wszystkie dokumenty z produktami
                        Number = d.Number,
                        Date = dateStr,
                        ContractorNIP = d.ContractorNIP,
                        ContractorName = d.ContractorName,
                        ContractorCity = d.ContractorCity,
                        IsDocUpdateInWarehouse = false,
                        ProductsCount = d.ProductsCount,

                        PrivovioProducts = expandedProducts
                    });
                }
                
                // This flag is set to true only on this success path. The catch below signals the
                // event without touching it.
                ThreadProcDocumentsResult = true;
                syncEventgetDocuments.Set();
                

                
            }
            catch (Exception ex)
            {
                // Exceptions from the query, the projection or the conversions end here.
                // ThreadProcResultDocuments may then hold a partly filled list.
                Privovio.CommonLib.Logger.DefaultLogger.LogException(ex, "SubiektNexo: getDocumentsThread()");
                syncEventgetDocuments.Set();
            }



        }

        /// <summary>
        /// Dispatches privovioCompleteDok to the completion routine for its document type, passing
        /// a freshly started Sfera handle.
        /// </summary>
        private void ThreadConfirmationSubiektDocument()
        {
            
                // The configuration error text goes into completeSubiektDocumentResultStr before
                // the event is released, so the caller reads a message rather than a stale value.
                if (connectionBuilder == null)
                {
                    Privovio.CommonLib.Logger.DefaultLogger.Log("Nie odczytano właściwości w app.config/connectionString !");
                    completeSubiektDocumentResultStr = "Błąd konfiguracji PrivovioSerwis.";
                    syncEventConfirmationDoc.Set();
                    return;
                }
                try
                {
                    Uchwyt uchwyt = UruchomSfere();

                    // In the five handled types this method sets neither
                    // completeSubiektDocumentResultStr nor syncEventConfirmationDoc itself. Both
                    // are left to the called SferaKompletuj routine.
                    switch (privovioCompleteDok.DocType)
                    {
                        case DocumentTypes.PZ:
                            SferaKompletujPZ(uchwyt);
                            break;

                        case DocumentTypes.FS:
                            SferaKompletujFS(uchwyt);
                            break;

                        case DocumentTypes.WZ:
                            SferaKompletujWZ(uchwyt);
                            break;

                        case DocumentTypes.ZK:
                            SferaKompletujZK(uchwyt);
                            break;

                        case DocumentTypes.ZD:
                            SferaKompletujZD(uchwyt);
                            break;

                        default:
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak implementacji typu dokumentu:{0} do kompletacji.", privovioCompleteDok.DocType));
                            // The log names the type but the returned text names the document
                            // number.
                            completeSubiektDocumentResultStr = string.Format("Brak implementacji typu dokumentu:{0}", privovioCompleteDok.Number);
                            syncEventConfirmationDoc.Set();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // This also catches failures raised inside the SferaKompletuj routines. The
                    // exception message is returned to the caller prefixed with "Błąd:".
                    Privovio.CommonLib.Logger.DefaultLogger.LogException(ex, "SubiektNexo: CompleteDocumentThread()");
                    completeSubiektDocumentResultStr = string.Format("Błąd: {0}", ex.Message);
                    syncEventConfirmationDoc.Set();
                }
                
        }

        /// <summary>
        /// Starts Sfera and resolves the IPodmioty object, then discards both. Any exception is
        /// swallowed and no event is signalled, so no caller can wait on this method.
        /// </summary>
        private void ThreadPustyPrzebiegNewSubiektDocument()
        {
            try
            {
                var uchwyt = UruchomSfere();

                var podmiotAPI = uchwyt.PodajObiektTypu<IPodmioty>();
            }
            catch
            {
            }
        }
        #endregion

    }
}
