/*
 * Writes documents into Subiekt nexo through a Sfera session handle. SferaZapiszZD and
 * SferaZapiszZK turn privovioInsertedDoc into a supplier or customer order by copying the header,
 * adding one position per product found by Symbol, and saving. They leave the outcome in
 * ThreadProcInsertedDocResult and ThreadProcInsertedDocResultDocNumber and then set
 * syncEventInsertedDoc. SferaKompletujZD looks up an open supplier order by the full signature in
 * privovioCompleteDok.Number and saves an external receipt (PZ) for it. It reports through
 * completeSubiektDocumentResultStr and completeSubiektDocumentIsOK, then sets
 * syncEventConfirmationDoc; the result fields are written before each Set so the waiting side
 * reads final values.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using InsERT.Mox.Core;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Mox.Serialization;
using InsERT.Mox.Validation;
using InsERT.Mox.Waluty;
using InsERT.Moria.API.Konstruktory;
using InsERT.Moria.API.Konstruktory.AMWyszukiwarka;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.DaneDomyslne;
using InsERT.Moria.Dokumenty;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Firmy;
using InsERT.Moria.Kontrahenci;
using InsERT.Moria.KontrolaDanych;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Moria.Sprzedaz;
using InsERT.Moria.Sprzedaz.Logistyka;
using InsERT.Moria.Techniczne;

using Privovio.CommonLib;

//SubiektNexo
namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Builds a supplier order from privovioInsertedDoc and reports the outcome through
        /// ThreadProcInsertedDocResult* fields, then signals syncEventInsertedDoc so the waiting
        /// thread can read them.
        /// </summary>
        private void SferaZapiszZD(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Podmiot kontrahent)
        {
            var dostawy = sfera.PodajObiektTypu<IZamowieniaDoDostawcow>();
            var asortymenty = sfera.PodajObiektTypu<IAsortymenty>();

            // The order is disposed when this block ends, so its internal signature is read inside
            // the block, right after a successful save.
            using (var zd = dostawy.Utworz(konf))
            {
                zd.Dane.Magazyn = magazyn;
                zd.Dane.Podmiot = kontrahent;
                // The incoming document number goes into the external number field; Subiekt
                // assigns the internal number, which is read back only after Zapisz succeeds.
                zd.Dane.NumerZewnetrzny = privovioInsertedDoc.Number;
                if (!string.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                {
                    // Remarks get an "op.mobilna: " prefix unless they already contain
                    // "op.mobilna" anywhere. For example, "pilne" becomes "op.mobilna: pilne",
                    // while "zwrot op.mobilna" stays as it is; null or empty remarks become just
                    // "op.mobilna".
                    zd.Dane.Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : string.Format("op.mobilna: {0}", privovioInsertedDoc.Uwagi);
                }
                else
                {
                    zd.Dane.Uwagi = "op.mobilna";
                }

                int idx = 0;

                foreach (var p in privovioInsertedDoc.PrivovioProducts)
                {
                    idx++;
                    // The counter is 1-based progress text, so the third of five products shows
                    // "pozycja 3 / 5".
                    DocumentService.CauseInfo2 = string.Format("pozycja {0} / {1}", idx, privovioInsertedDoc.PrivovioProducts.Count);
                    // Each product scans the whole assortment for a matching Symbol and takes the
                    // first match. An unmatched product is only logged by barcode and skipped, so
                    // the order may be saved with fewer positions than requested, or with none.
                    var asortymentToAdd = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol).FirstOrDefault();
                    if (asortymentToAdd == null)
                    {
                        Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak produktu:{0}", p.Barcode));
                        continue;
                    }

                    // The unit is matched by unit symbol among the item's units. If nothing
                    // matches, the item's sales unit is used and p.Quantity is kept unchanged, so
                    // that number is then counted in the sales unit.
                    var jmA = asortymentToAdd.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();

                    if (jmA == null)
                    {
                        jmA = asortymentToAdd.JednostkaSprzedazy;
                        Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak jm={0} Nastąpiła zmiana jed.miary na podstawową.", p.Jm));
                    }

                    var pozycjaDokSprzedazy = zd.Pozycje.Dodaj(asortymentToAdd, p.Quantity, jmA);
                    // The net price before discount is set to the position's record price
                    // (CenaEwidencyjna); the customer-order path does not set it.
                    pozycjaDokSprzedazy.Cena.NettoPrzedRabatem = pozycjaDokSprzedazy.CenaEwidencyjna;

                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: dodano produkt:{0}", p.Barcode));
                }
                if (zd.Zapisz())
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Zapisano dokument:{0} jako {1}", privovioInsertedDoc.Number, zd.Dane.NumerWewnetrzny.PelnaSygnatura));
                    ThreadProcInsertedDocResultDocNumber = string.Format("Zapisano dokument:{0}", zd.Dane.NumerWewnetrzny.PelnaSygnatura);
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    ThreadProcInsertedDocResultDocNumber = "";

                    // Only the first error-info entry is inspected. Each of its member-error keys
                    // is logged, and the first key becomes the result text; with no errors
                    // reported, the text stays empty.
                    var dataErrorInfos = zd.Bledy.ToList();
                    if (dataErrorInfos.Count() > 0 && dataErrorInfos[0].HasErrors)
                    {
                        foreach (var errGrp in dataErrorInfos[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "") ThreadProcInsertedDocResultDocNumber = errGrp.Key.ToString();
                            Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", errGrp.Key));
                        }
                    }
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd zapisania dokumentu:{0}", privovioInsertedDoc.Number));
                }
            }
        // Signalled after the result fields are written, so the waiting thread sees the saved
        // number or the first error key.
        syncEventInsertedDoc.Set();
        }

        /// <summary>
        /// Completes the supplier order whose full signature equals privovioCompleteDok.Number by
        /// creating a goods receipt (PZ). Every return path sets syncEventConfirmationDoc.
        /// </summary>
        void SferaKompletujZD(Uchwyt sfera)
        {
            var dostawy = sfera.PodajObiektTypu<IZamowieniaDoDostawcow>();

            // Scans all supplier orders for one whose internal full signature equals the incoming
            // number; the first match is used.
            var zd = dostawy.Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == privovioCompleteDok.Number).FirstOrDefault();

            if (zd == null)
            {
                Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Nie znaleziono dokumentu {0} do kompletacji typu:{1}", privovioCompleteDok.Number, privovioCompleteDok.DocType));
                completeSubiektDocumentResultStr = string.Format("Nie znaleziono dokumentu {0} do kompletacji", privovioCompleteDok.Number);
                syncEventConfirmationDoc.Set();
                return;
            }

            // A closed order is rejected before any PZ is created, and the reason is left in the
            // result string.
            if (zd.Zamkniety)
            {
                Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Dokument {0} jest już zamkniety", privovioCompleteDok.Number));
                completeSubiektDocumentResultStr = string.Format("Dokument {0} jest już zamknięty", privovioCompleteDok.Number);
                syncEventConfirmationDoc.Set();
                return;
            }

            // The found record is looked up again through the orders service; its Dane supplies
            // the positions, warehouse and party copied to the PZ.
            var zdok = dostawy.Znajdz(zd);
            var sfKonf = sfera.PodajObiektTypu<IKonfiguracje>();
            var konf = sfKonf.DaneDomyslne.PrzyjecieZewnetrzne;

            // The PZ is created with the default external-receipt configuration, not the one used
            // for orders.
            using (var pz = sfera.PodajObiektTypu<IPrzyjeciaZewnetrzne>().Utworz(konf))
            {
                // Positions are filled from the order first; the header fields set below are then
                // taken from the same order.
                pz.WypelnijNaPodstawieZD(zdok.Dane.Pozycje, zd);
                pz.Dane.Magazyn = zdok.Dane.Magazyn;
                pz.Dane.Podmiot = zdok.Dane.Podmiot;
                pz.Dane.Odebral = "-";

                if (!string.IsNullOrEmpty(privovioCompleteDok.Uwagi))
                {
                    pz.Dane.Uwagi = "kompletacja:" + privovioCompleteDok.Uwagi;
                }

                // For DocumentTransfer, each PZ quantity is replaced by the incoming product with
                // the same Symbol, and positions without a match drop to 0. For example, if the
                // order has A=10 and B=5 and only A=7 arrives, the PZ holds A=7 and B=0. Incoming
                // products not on the PZ are ignored, and other content types keep the order's
                // quantities.
                if (privovioCompleteDok.ContentDocType == Model.ContentDocumentType.DocumentTransfer)
                {
                    foreach (var pozycja in pz.Dane.Pozycje)
                    {
                        var productToInsert = privovioCompleteDok.PrivovioProducts.Find(i => i.Symbol == pozycja.AsortymentAktualny.Symbol);

                        if (productToInsert == null)
                        {
                            pozycja.Ilosc = 0M;
                            continue;
                        }
                        pozycja.Ilosc = productToInsert.Quantity;
                    }
                }

                if (pz.Zapisz())
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Utworzono PZ dokument:{0} jako realizacja {1}", pz.Dane.NumerWewnetrzny.PelnaSygnatura, privovioCompleteDok.Number));
                    completeSubiektDocumentResultStr = string.Format("Utworzono PZ dokument:{0} jako realizacja {1}", pz.Dane.NumerWewnetrzny.PelnaSygnatura, privovioCompleteDok.Number);
                    completeSubiektDocumentIsOK = true;
                    // The history entry is written only after the PZ is saved. Any exception here
                    // is swallowed, so completeSubiektDocumentIsOK stays true even if the history
                    // write fails.
                    try
                    {
                        if (PrivovioSerwisDBContext.IsConnectionAvail)
                        {
                            // DocumentTransfer maps to "wielostopniowa" and
                            // DocumentCreationAndComplete to "jednostopniowa"; any other content
                            // type is recorded with an empty completion type.
                            string completionType = "";

                            if (privovioCompleteDok.ContentDocType == Model.ContentDocumentType.DocumentTransfer)
                            {
                                completionType = "wielostopniowa";
                            }
                            if (privovioCompleteDok.ContentDocType == Model.ContentDocumentType.DocumentCreationAndComplete)
                            {
                                completionType = "jednostopniowa";
                            }

                            using (var ss = new POCOScenario())
                            {
                                ss.AddDocumentsCompletionHistory(privovioCompleteDok.Number, pz.Dane.NumerWewnetrzny.PelnaSygnatura, completionType, "", "");
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    // The failure path works like the order paths: only the first error-info entry
                    // is read, and its first member-error key becomes the result string.
                    completeSubiektDocumentResultStr = "";

                    var dataErrorInfos = pz.Bledy.ToList();
                    if (dataErrorInfos.Count() > 0 && dataErrorInfos[0].HasErrors)
                    {
                        foreach (var errGrp in dataErrorInfos[0].MemberErrors)
                        {
                            if (completeSubiektDocumentResultStr == "") completeSubiektDocumentResultStr = errGrp.Key.ToString();
                            Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", errGrp.Key));
                        }
                    }
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd kompletacji dokumentu:{0}", privovioCompleteDok.Number));
                }
            }
        syncEventConfirmationDoc.Set();
        }

        /// <summary>
        /// Follows the same steps as SferaZapiszZD but creates a customer order through
        /// IZamowieniaOdKlientow, and it leaves each position's net price unchanged.
        /// </summary>
        private void SferaZapiszZK(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Podmiot kontrahent)
        {
            var zamowienie = sfera.PodajObiektTypu<IZamowieniaOdKlientow>();
            var asortymenty = sfera.PodajObiektTypu<IAsortymenty>();

            using (var zd = zamowienie.Utworz(konf))
            {
                zd.Dane.Magazyn = magazyn;
                zd.Dane.Podmiot = kontrahent;
                zd.Dane.NumerZewnetrzny = privovioInsertedDoc.Number;
                if (!string.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                {
                    zd.Dane.Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : string.Format("op.mobilna: {0}", privovioInsertedDoc.Uwagi);
                }
                else
                {
                    zd.Dane.Uwagi = "op.mobilna";
                }

                int idx = 0;

                foreach (var p in privovioInsertedDoc.PrivovioProducts)
                {
                    idx++;
                    DocumentService.CauseInfo2 = string.Format("pozycja {0} / {1}", idx, privovioInsertedDoc.PrivovioProducts.Count);

                    // Products are looked up by Symbol, first match wins; a missing product is
                    // logged by barcode and skipped rather than failing the order.
                    var asortymentToAdd = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol).FirstOrDefault();
                    if (asortymentToAdd == null)
                    {
                        Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak produktu:{0}", p.Barcode));
                        continue;
                    }

                    // When no unit symbol matches, the sales unit is used with the quantity
                    // unchanged.
                    var jmA = asortymentToAdd.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();

                    if (jmA == null)
                    {
                        jmA = asortymentToAdd.JednostkaSprzedazy;
                        Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak jm={0} Nastąpiła zmiana jed.miary na podstawową.", p.Jm));
                    }

                    PozycjaDokumentu pozycjaDokSprzedazy = zd.Pozycje.Dodaj(asortymentToAdd, p.Quantity, jmA);

                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: dodano produkt:{0}", p.Barcode));
                }

                if (zd.Zapisz())
                {
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Zapisano dokument:{0} jako {1}", privovioInsertedDoc.Number, zd.Dane.NumerWewnetrzny.PelnaSygnatura));
                    ThreadProcInsertedDocResultDocNumber = string.Format("Zapisano dokument:{0}", zd.Dane.NumerWewnetrzny.PelnaSygnatura);
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    ThreadProcInsertedDocResultDocNumber = "";

                    // Only the first error-info entry is examined; its first member-error key
                    // becomes the reported result.
                    var dataErrorInfos = zd.Bledy.ToList();
                    if (dataErrorInfos.Count() > 0 && dataErrorInfos[0].HasErrors)
                    {
                        foreach (var errGrp in dataErrorInfos[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "") ThreadProcInsertedDocResultDocNumber = errGrp.Key.ToString();
                            Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", errGrp.Key));
                        }
                    }
                    Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd zapisania dokumentu:{0}", privovioInsertedDoc.Number));
                }
            }
        // Set after the result fields are filled, matching the supplier-order path so the same
        // waiting code can read either outcome.
        syncEventInsertedDoc.Set();
        }
    }
}
