/*
 * Runs inside a Subiekt nexo Sfera session and reports back through shared fields and wait
 * handles. SferaKompletujPZ and SferaKompletujWZ look up an existing document by the full
 * signature in privovioCompleteDok and refuse it if it is missing or already linked. Otherwise
 * they copy its warehouse, party and positions into a new purchase or sales invoice, save that
 * invoice and delete the source. SferaZapiszWZ builds a new goods-issue document from the products
 * in privovioInsertedDoc. Results land in
 * completeSubiektDocumentResultStr/completeSubiektDocumentIsOK or the ThreadProcInsertedDocResult
 * fields, and each normal exit sets syncEventConfirmationDoc or syncEventInsertedDoc so a waiting
 * thread can read them.
 */
using System;
using System.Linq;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Magazyny;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Podmioty;
using InsERT.Moria.Producenci;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;
using Microsoft.Win32;
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using InsERT.Mox.Validation;
using System.Diagnostics.CodeAnalysis;


namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Reads privovioCompleteDok, so that field must be filled before the call. This method
        /// only ever sets completeSubiektDocumentIsOK to true and never clears it.
        /// </summary>
        void SferaKompletujPZ(Uchwyt sfera)
        {
            // Kept so that Znajdz can later turn the found data row into a business object whose
            // Usun deletes the receipt.
            var dokFactory = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>();

            // Matches on PelnaSygnatura; if several documents share that signature, FirstOrDefault
            // takes the first one returned.
            DokumentPZ dok = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>().Dane
                        .Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == privovioCompleteDok.Number).FirstOrDefault();

            // A missing document still signals the event, so the waiting side is released with the
            // message set and IsOK untouched.
            if (dok == null)
            {
                Logger.DefaultLogger.Log($"SubiektNexo Sfera: Nie znaleziono dokumentu {privovioCompleteDok.Number} do kompletacji typu:{privovioCompleteDok.DocType}");
                completeSubiektDocumentResultStr = $"Nie znaleziono dokumentu {privovioCompleteDok.Number} do kompetacji";
                syncEventConfirmationDoc.Set();
                return;
            }

            // A non-null DokumentPowiazany means the receipt was already settled, so it is not
            // completed a second time.
            if (dok.DokumentPowiazany != null)
            {
                Logger.DefaultLogger.Log($"SubiektNexo Sfera: Do dokumentu {privovioCompleteDok.Number} wystawiono już dokument powiązany");
                completeSubiektDocumentResultStr = $"Do dokumentu {privovioCompleteDok.Number} wystawiono już dokument powiązany";
                syncEventConfirmationDoc.Set();
                return;
            }

            // The wrapped object's Dane supplies warehouse, party and positions for the new
            // invoice.
            var MOXdok = dokFactory.Znajdz(dok);

            var mag = sfera.PodajObiektTypu<IAsortymenty>();
            var cfg = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>().DaneDomyslne.FakturaZakupuVAT;
            using (var newDok = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu>().Utworz(cfg))
            {
                newDok.Dane.Magazyn = MOXdok.Dane.Magazyn;
                newDok.Dane.Podmiot = MOXdok.Dane.Podmiot;
                // The source signature is stored as the external number, linking the invoice back
                // to the completed receipt.
                newDok.Dane.NumerZewnetrzny = privovioCompleteDok.Number;
                if (!string.IsNullOrEmpty(privovioCompleteDok.Uwagi))
                {
                    // Notes get a "kompletacja:" prefix; with empty Uwagi the invoice keeps its
                    // default notes.
                    newDok.Dane.Uwagi = $"kompletacja:{privovioCompleteDok.Uwagi}";
                }
                // ps drives the progress text: the third of five positions gives "pozycja 3 / 5".
                // psCnt counts every source position, including ones skipped below.
                int ps = 0, psCnt = MOXdok.Dane.Pozycje.Count;
                foreach (var pozycja in MOXdok.Dane.Pozycje)
                {
                    ps++;
                    DocumentService.CauseInfo2 = $"pozycja {ps} / {psCnt}";

                    var asor = pozycja.AsortymentAktualny;
                    // A position without current assortment is left out of the invoice and only
                    // logged, so the invoice can end up with fewer lines than the source.
                    if (asor == null)
                    {
                        Logger.DefaultLogger.Log($"SubiektNexo Sfera: Brak asortymentu:{"?????"}");
                        continue;
                    }
                    // Quantity is copied, but the unit is always the product's JednostkaSprzedazy,
                    // not the unit used on the source position.
                    var poz = newDok.Pozycje.Dodaj(asor, pozycja.Ilosc, asor.JednostkaSprzedazy);
                    // The source net price after discount becomes the new price before discount.
                    // For example, 100 with a 10% discount on the receipt enters the invoice as
                    // 90.
                    poz.Cena.NettoPrzedRabatem = pozycja.Cena.NettoPoRabacie;
                }
                // automatycznie dodaj platnosc dokumentu
                newDok.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                // Zapisz runs first and the && short-circuits, so the receipt is removed only after
                // the invoice has been saved; if Zapisz returns false, Usun is never called and
                // the error branch runs.
                if (newDok.Zapisz() && MOXdok.Usun())
                {
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Utworzono FZ dokument:{newDok.Dane.NumerWewnetrzny.PelnaSygnatura} jako realizacja {privovioCompleteDok.Number}");
                    completeSubiektDocumentResultStr = $"Rozliczono dokumentem: {newDok.Dane.NumerWewnetrzny.PelnaSygnatura}";
                    completeSubiektDocumentIsOK = true;
                    // The history write is optional. Any exception is swallowed so it cannot
                    // change the success already reported.
                    try
                    { 
                        if (PrivovioSerwisDBContext.IsConnectionAvail)
                        {
                            using (POCOScenario ctx = new POCOScenario())
                            {
                                ctx.AddDocumentsCompletionHistory(privovioCompleteDok.Number, newDok.Dane.NumerWewnetrzny.PelnaSygnatura, "jednostopniowa", "", "");
                            }
                        }
                    }
                    catch { }
                }
                else
                {
                    // This branch also runs when the invoice saved but Usun returned false. In
                    // that case the invoice is already stored, and Bledy may hold no errors,
                    // leaving the message empty.
                    completeSubiektDocumentResultStr = "";
                    var bledy = newDok.Bledy.ToList();
                    // Only the first entry of Bledy is inspected. The count check guards the
                    // index, and the key of the first member error becomes the message while every
                    // key is logged.
                    if ((bledy.Count() > 0) && bledy[0].HasErrors)
                    {
                        foreach (var kvBlad in bledy[0].MemberErrors)
                        {
                            if (completeSubiektDocumentResultStr == "")
                            {
                                completeSubiektDocumentResultStr = kvBlad.Key.ToString();
                            }
                            Logger.DefaultLogger.Log($"SubiektNexo Sfera: {kvBlad.Key.ToString()}");
                        }
                    }

                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Błąd kompletacji dokumentu:{privovioCompleteDok.Number}");
                }
            }
            // Signalled after the using block has disposed the new invoice.
            syncEventConfirmationDoc.Set();
        }

        /// <summary>
        /// The caller supplies configuration, warehouse and party. The product list and notes come
        /// from privovioInsertedDoc.
        /// </summary>
        void SferaZapiszWZ(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Podmiot kontrahent)
        {
            var dokFactory = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaZewnetrzne>();
            var mag = sfera.PodajObiektTypu<IAsortymenty>();
            using (var dok = dokFactory.Utworz(konf))
            {
                dok.Dane.Magazyn = magazyn;
                dok.Dane.Podmiot = kontrahent;
                if (!string.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                {
                    // Notes always carry the "op.mobilna" marker. "pilne" becomes "op.mobilna:
                    // pilne", text already containing the marker is kept as is, and empty notes
                    // become just "op.mobilna".
                    dok.Dane.Uwagi = (privovioInsertedDoc.Uwagi.Contains("op.mobilna"))?privovioInsertedDoc.Uwagi: $"op.mobilna: {privovioInsertedDoc.Uwagi}";
                }
                else
                {
                    dok.Dane.Uwagi = $"op.mobilna";
                }
                int ps = 0;
                foreach (var product in privovioInsertedDoc.PrivovioProducts)
                {
                    ps++;
                    DocumentService.CauseInfo2 = $"pozycja {ps} / {privovioInsertedDoc.PrivovioProducts.Count}";
                    // Products are matched by Symbol with a fresh query per product. The log line
                    // reports Barcode, and an unmatched product is skipped.
                    var mm_product = mag.Dane.Wszystkie().Where(t => t.Symbol == product.Symbol).FirstOrDefault();
                    if (mm_product == null)
                    {
                        Logger.DefaultLogger.Log($"SubiektNexo Sfera: Brak produktu:{product.Barcode}");
                        continue;
                    }
                    // The unit is matched by symbol against the product's units. If none matches,
                    // the sales unit is used instead and the change is logged.
                    var asor_jm = mm_product.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == product.Jm).FirstOrDefault();
                    if (asor_jm == null)
                    {
                        asor_jm = mm_product.JednostkaSprzedazy;
                        Logger.DefaultLogger.Log($"SubiektNexo Sfera: Brak jm={product.Jm} Nastąpiła zmiana jed.miary na podstawową.");
                    }
                    // Quantity is taken unchanged from the incoming product.
                    dok.Pozycje.Dodaj(mm_product, product.Quantity, asor_jm);
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: dodano produkt:{product.Barcode}");
                }
                // On success the text field holds a "Zapisano dokument:" message with the new
                // signature rather than a bare number.
                if (dok.Zapisz())
                {
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Zapisano dokument:{privovioInsertedDoc.Number} jako {dok.Dane.NumerWewnetrzny.PelnaSygnatura}");
                    ThreadProcInsertedDocResultDocNumber = $"Zapisano dokument:{dok.Dane.NumerWewnetrzny.PelnaSygnatura}";
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    // On failure the same text field is reused for the first member error key, or
                    // stays empty if Bledy holds none.
                    ThreadProcInsertedDocResultDocNumber = "";
                    var bledy = dok.Bledy.ToList();
                    if ((bledy.Count() > 0) && bledy[0].HasErrors)
                    {
                        foreach (var kvBlad in bledy[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "")
                            {
                                ThreadProcInsertedDocResultDocNumber = kvBlad.Key.ToString();

                            }
                            Logger.DefaultLogger.Log($"SubiektNexo Sfera: {kvBlad.Key.ToString()}");
                        }
                    }

                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Błąd zapisania dokumentu:{privovioInsertedDoc.Number}");
                }
            }
            // Releases the thread waiting for the inserted-document result after the document
            // object is disposed.
            syncEventInsertedDoc.Set();
        }

        /// <summary>
        /// Follows the same steps as SferaKompletujPZ, but turns a goods-issue document into a
        /// sales invoice with a set status and a different price rule.
        /// </summary>
        void SferaKompletujWZ(Uchwyt sfera)
        {
            var dokFactory = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaZewnetrzne>();

            DokumentWZ dok = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaZewnetrzne>().Dane
                        .Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == privovioCompleteDok.Number).FirstOrDefault();

            if (dok == null)
            {
                Logger.DefaultLogger.Log($"SubiektNexo Sfera: Nie znaleziono dokumentu {privovioCompleteDok.Number} do kompletacji typu:{privovioCompleteDok.DocType}");
                completeSubiektDocumentResultStr = $"Nie znaleziono dokumentu {privovioCompleteDok.Number} do kompetacji";
                syncEventConfirmationDoc.Set();
                return;
            }

            if (dok.DokumentPowiazany != null)
            {
                Logger.DefaultLogger.Log($"SubiektNexo Sfera: Do dokumentu {privovioCompleteDok.Number} wystawiono już dokument powiązany");
                completeSubiektDocumentResultStr = $"Do dokumentu {privovioCompleteDok.Number} wystawiono już dokument powiązany";
                syncEventConfirmationDoc.Set();
                return;
            }

            var MOXdok = dokFactory.Znajdz(dok);

            var mag = sfera.PodajObiektTypu<IAsortymenty>();
            // Default statuses supply the completed-sale status assigned to the new invoice.
            var statusFactory = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IStatusyDokumentow>();
            var statusDomyslne = statusFactory.DaneDomyslne;
            var cfg = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>().DaneDomyslne.FakturaVAT;
            using (var newDok = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentySprzedazy>().Utworz(cfg))
            {
                newDok.Dane.Magazyn = MOXdok.Dane.Magazyn;
                newDok.Dane.Podmiot = MOXdok.Dane.Podmiot;
                newDok.Dane.NumerZewnetrzny = privovioCompleteDok.Number;
                // Sprzedaz_WydanoWykonano is set before positions are added and is saved along
                // with the invoice.
                newDok.Dane.StatusDokumentu = statusDomyslne.Sprzedaz_WydanoWykonano;
                if (!string.IsNullOrEmpty(privovioCompleteDok.Uwagi))
                {
                    newDok.Dane.Uwagi = $"kompletacja:{privovioCompleteDok.Uwagi}";
                }
                int ps = 0, psCnt = MOXdok.Dane.Pozycje.Count;
                foreach (var pozycja in MOXdok.Dane.Pozycje)
                {
                    ps++;
                    DocumentService.CauseInfo2 = $"pozycja {ps} / {psCnt}";

                    var asor = pozycja.AsortymentAktualny;
                    if (asor == null)
                    {
                        Logger.DefaultLogger.Log($"SubiektNexo Sfera: Brak asortymentu:{"?????"}");
                        continue;
                    }
                    var poz = newDok.Pozycje.Dodaj(asor, pozycja.Ilosc, asor.JednostkaSprzedazy);
                    // Unlike SferaKompletujPZ, the price comes from the new position's own
                    // CenaEwidencyjna, not from the source document's price.
                    poz.Cena.NettoPrzedRabatem = poz.CenaEwidencyjna;
                }
                // automatycznie dodaj platnosc dokumentu
                newDok.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();
                // Zapisz runs first and the && short-circuits, so the goods-issue document is
                // removed only after the invoice has been saved; if Zapisz returns false, Usun is
                // never called and the error branch runs.
                if (newDok.Zapisz() && MOXdok.Usun())
                {
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Utworzono FS dokument:{newDok.Dane.NumerWewnetrzny.PelnaSygnatura} jako realizacja {privovioCompleteDok.Number}");
                    completeSubiektDocumentResultStr = $"Rozliczono dokumentem: {newDok.Dane.NumerWewnetrzny.PelnaSygnatura}";
                    completeSubiektDocumentIsOK = true;
                    try
                    {
                        // History is recorded only when the service database connection is
                        // reported available. Any failure here is ignored.
                        if (PrivovioSerwisDBContext.IsConnectionAvail)
                        {
                            using (POCOScenario ctx = new POCOScenario())
                            {
                                ctx.AddDocumentsCompletionHistory(privovioCompleteDok.Number, newDok.Dane.NumerWewnetrzny.PelnaSygnatura, "jednostopniowa", "", "");
                            }
                        }
                    }
                    catch { }
                }
                else
                {
                    // Failure handling matches SferaKompletujPZ. A saved invoice with a failed
                    // Usun also ends here, with possibly no error keys.
                    completeSubiektDocumentResultStr = "";
                    var bledy = newDok.Bledy.ToList();
                    if ((bledy.Count() > 0) && bledy[0].HasErrors)
                    {
                        foreach (var kvBlad in bledy[0].MemberErrors)
                        {
                            if (completeSubiektDocumentResultStr == "")
                            {
                                completeSubiektDocumentResultStr = kvBlad.Key.ToString();

                            }
                            Logger.DefaultLogger.Log($"SubiektNexo Sfera: {kvBlad.Key.ToString()}");
                        }
                    }
                    Logger.DefaultLogger.Log($"SubiektNexo Sfera: Błąd kompletacji dokumentu:{privovioCompleteDok.Number}");
                }
            }
            // Signalled on every non-early path, after newDok has been disposed.
            syncEventConfirmationDoc.Set();
        }
    }
}
