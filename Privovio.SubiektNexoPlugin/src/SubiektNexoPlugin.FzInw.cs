/*
 * These methods write the pending mobile documents into the Subiekt nexo database through a Sfera
 * handle. They can save a purchase document, save an inventory count, or turn an existing purchase
 * document into an external goods receipt. Input comes from the shared fields privovioInsertedDoc
 * and privovioCompleteDok. Results go back through shared result fields, and each path that
 * returns normally then sets syncEventInsertedDoc or syncEventConfirmationDoc, so a waiting thread
 * can read them. The two save methods build the notes the same way, look products up by Symbol,
 * fall back to the sales unit when the unit is unknown, and on a failed save report the first
 * member error key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Saves the pending purchase document (privovioInsertedDoc) as a purchase document for the
        /// given warehouse and contractor. It always signals syncEventInsertedDoc at the end, and
        /// the result goes to ThreadProcInsertedDocResult and ThreadProcInsertedDocResultDocNumber.
        /// The result flag is only ever set to true here, so the caller must reset it before each
        /// call.
        /// </summary>
        private void SferaZapiszFZ(InsERT.Moria.Sfera.Uchwyt sfera, InsERT.Moria.ModelDanych.Konfiguracja konf, InsERT.Moria.ModelDanych.Magazyn magazyn, InsERT.Moria.ModelDanych.Podmiot kontrahent)
        {
            
            // Each business-object service comes from the same sfera handle. The templates service
            // is needed only when a missing product has to be created.
            InsERT.Moria.Asortymenty.IAsortymenty asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            InsERT.Moria.Asortymenty.ISzablonyAsortymentu szablony = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.ISzablonyAsortymentu>();
            InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu iDokumentyZakupu = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu>();
            InsERT.Moria.Klienci.IPodmioty podmioty = sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>();

            // The document is disposed when this block ends, which is before syncEventInsertedDoc
            // is set.
            using (var dok = iDokumentyZakupu.Utworz(konf))
            {
                ((InsERT.Moria.ModelDanych.Dokument)dok.Dane).Magazyn = magazyn;
                ((InsERT.Moria.ModelDanych.Dokument)dok.Dane).Podmiot = kontrahent;
                // Notes that already contain "op.mobilna" anywhere are kept unchanged. Otherwise
                // the marker is added in front, so "dostawa" becomes "op.mobilna: dostawa", and
                // empty or null notes become just "op.mobilna".
                if (!string.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                    ((InsERT.Moria.ModelDanych.Dokument)dok.Dane).Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : "op.mobilna: " + privovioInsertedDoc.Uwagi;
                else
                    ((InsERT.Moria.ModelDanych.Dokument)dok.Dane).Uwagi = "op.mobilna";

                // pID counts every input product, including ones skipped later. The progress text
                // therefore shows the position in the input list, for example "pozycja 3 / 5".
                int pID = 0;
                foreach (Product privovioProduct in privovioInsertedDoc.PrivovioProducts)
                {
                    pID++;
                    DocumentService.CauseInfo2 = "pozycja " + pID + " / " + privovioInsertedDoc.PrivovioProducts.Count;
                    bool wasProductAddToSubiekt = false;

                    // The product is matched on Symbol, not on barcode, and the first match wins.
                    // A separate query over all products runs for each position.
                    var prod = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == privovioProduct.Symbol).FirstOrDefault();
                    // An unknown symbol leads to a new product. It is built from the default goods
                    // template with an automatic symbol, the input name, and the input barcode as
                    // the primary barcode of its basic unit.
                    if (prod == null)
                    {
                        Logger.DefaultLogger.Log("SubiektNexo Sfera: Brak produktu:" + privovioProduct.Barcode);

                        using (InsERT.Moria.Asortymenty.IAsortyment asortyment = asortymenty.Utworz())
                        {
                            Logger.DefaultLogger.Log("SubiektNexo Sfera: Procedura tworzenia nowego produktu:" + privovioProduct.Name);


                            asortyment.WypelnijNaPodstawieSzablonu(szablony.DaneDomyslne.Towar);
                            asortyment.AutoSymbol();
                            ((InsERT.Moria.ModelDanych.Asortyment)asortyment.Dane).Nazwa = privovioProduct.Name;

                            // The generated symbol is read before saving so the saved product can
                            // be found again. The input Symbol is not put on the new product.
                            string kInserted = ((InsERT.Moria.ModelDanych.Asortyment)asortyment.Dane).Symbol;

                            InsERT.Moria.ModelDanych.KodKreskowy barcodeKodKreskowy = new InsERT.Moria.ModelDanych.KodKreskowy();
                            barcodeKodKreskowy.Kod = privovioProduct.Barcode;
                            ((InsERT.Moria.ModelDanych.Asortyment)asortyment.Dane).PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Add(barcodeKodKreskowy);
                            ((InsERT.Moria.ModelDanych.Asortyment)asortyment.Dane).PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy = barcodeKodKreskowy;

                            Logger.DefaultLogger.Log("SubiektNexo Sfera: Zapisanie nowego produktu o symbolu:" + kInserted);

                            InsERT.Moria.ModelDanych.Asortyment prodAfter = null;

                            // Once the save succeeds, the product is looked up again by the
                            // generated symbol, and that entity is used as the position's product.
                            if (((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)asortyment).Zapisz())
                            {
                                prodAfter = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == kInserted).FirstOrDefault();
                                if (prodAfter == null)
                                {
                                    Logger.DefaultLogger.Log("SubiektNexo Sfera: Brak produktu o symbolu:" + kInserted);
                                    // continue still disposes asortyment through the using block.
                                    // The document is saved without this position.
                                    continue;
                                }
                                prod = prodAfter;
                                wasProductAddToSubiekt = true;
                            }
                            else
                            {
                                // Only the member errors of the first error-info entry are logged.
                                // The position is then skipped, and the rest of the document
                                // continues.
                                List<InsERT.Mox.Validation.ITypedDataErrorInfo> Bledy = ((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)asortyment).Bledy.ToList();
                                if (Bledy.Count() > 0 && Bledy[0].HasErrors)
                                {
                                    foreach (var item in Bledy[0].MemberErrors)
                                    {
                                        Logger.DefaultLogger.Log("SubiektNexo Sfera: " + item.Key);
                                    }
                                }
                                continue;
                            }
                        }

                    }
                    // The unit is matched by its symbol against the input Jm. If no unit matches,
                    // the product's sales unit is used instead.
                    InsERT.Moria.ModelDanych.JednostkaMiaryAsortymentu jednostka = prod.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == privovioProduct.Jm).FirstOrDefault();
                    if (jednostka == null)
                    {
                        jednostka = prod.JednostkaSprzedazy;
                        Logger.DefaultLogger.Log("SubiektNexo Sfera: Brak jm="+privovioProduct.Jm+" Nastąpiła zmiana jed.miary na podstawową.");
                    }
                    // The quantity is taken from the input as given and is added in the chosen
                    // unit.
                    InsERT.Moria.ModelDanych.PozycjaDokumentu newElement = dok.Pozycje.Dodaj(prod, privovioProduct.Quantity, jednostka);
                    // Every position starts with its net price before discount equal to the record
                    // price. Only products created in this call then get their gross price before
                    // discount replaced by the input Price.
                    newElement.Cena.NettoPrzedRabatem = newElement.CenaEwidencyjna;
                    if (wasProductAddToSubiekt)
                        newElement.Cena.BruttoPrzedRabatem = privovioProduct.Price; 
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: dodano produkt:" + privovioProduct.Barcode);
                }

                // The immediate payment is added after all positions, on the document amount.
                dok.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                ((InsERT.Moria.ModelDanych.Dokument)dok.Dane).NumerZewnetrzny = privovioInsertedDoc.Number;
                if (((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)dok).Zapisz())
                {
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: Zapisano dokument:" + privovioInsertedDoc.Number + " jako " + ((InsERT.Moria.ModelDanych.Dokument)dok.Dane).NumerWewnetrzny.PelnaSygnatura);
                    // On success the result text includes the internal full number, and the result
                    // flag is set.
                    ThreadProcInsertedDocResultDocNumber = "Zapisano dokument:" + ((InsERT.Moria.ModelDanych.Dokument)dok.Dane).NumerWewnetrzny.PelnaSygnatura;
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    // On failure the result text becomes the key of the first member error, or
                    // stays empty when no error info reports errors.
                    ThreadProcInsertedDocResultDocNumber = "";
                    List<InsERT.Mox.Validation.ITypedDataErrorInfo> Bledy = ((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)dok).Bledy.ToList();
                    if (Bledy.Count() > 0 && Bledy[0].HasErrors)
                    {
                        foreach(var item in Bledy[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "")
                                ThreadProcInsertedDocResultDocNumber = item.Key.ToString();
                            Logger.DefaultLogger.Log("SubiektNexo Sfera: " + item.Key);
                        }
                    }
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: Błąd zapisania dokumentu:" + privovioInsertedDoc.Number);
                }
            }
            // The event is set outside the using block, so the waiting thread resumes only after
            // the document has been disposed.
            syncEventInsertedDoc.Set();
        }

        /// <summary>
        /// Turns the purchase document whose full number equals privovioCompleteDok.Number into an
        /// external goods receipt. Each path sets completeSubiektDocumentResultStr and signals
        /// syncEventConfirmationDoc. completeSubiektDocumentIsOK is only ever set to true here.
        /// </summary>
        private void SferaKompletujFZ(InsERT.Moria.Sfera.Uchwyt sfera)
        {

            InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu dokumentyZakupu = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu>();
            // The purchase document is found by comparing the full signature of its internal
            // number with the input Number, and the first match is used.
            InsERT.Moria.ModelDanych.DokumentDZ dokToFind = dokumentyZakupu.Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == privovioCompleteDok.Number).FirstOrDefault();

            if (dokToFind == null)
            {
                // A missing document sets a readable result text, releases the waiter and stops,
                // with completeSubiektDocumentIsOK left unchanged.
                Logger.DefaultLogger.Log("SubiektNexo Sfera: Nie znaleziono dokumentu " + privovioCompleteDok.Number + " do kompletacji typu:"+privovioCompleteDok.DocType);
                completeSubiektDocumentResultStr = "Nie znaleziono dokumentu " + privovioCompleteDok.Number + " do kompletacji";
                syncEventConfirmationDoc.Set();
                return;
            }
            // A purchase document that already has a linked document is refused. This way a second
            // receipt is never issued for it.
            if (dokToFind.DokumentPowiazany != null)
            {
                Logger.DefaultLogger.Log("SubiektNexo Sfera: Do dokumentu " + privovioCompleteDok.Number + " wystawiono już dokument powiązany");
                completeSubiektDocumentResultStr = "Do dokumentu " + privovioCompleteDok.Number + " wystawiono już dokument powiązany";
                syncEventConfirmationDoc.Set();
                return;
            }
            // Znajdz returns the business object for the found entity, which can then act as the
            // copy source below.
            var dok = dokumentyZakupu.Znajdz(dokToFind);

            InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne przyjeciaZewnetrzne = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>();
            InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
            // The receipt uses the default external-receipt configuration rather than one passed
            // in by the caller.
            InsERT.Moria.ModelDanych.Konfiguracja konfiguracja = konfiguracje.DaneDomyslne.PrzyjecieZewnetrzne;
            using (InsERT.Moria.Dokumenty.Logistyka.IPrzyjecieZewnetrzne docNew = przyjeciaZewnetrzne.Utworz(konfiguracja))
            {
                (docNew as InsERT.Moria.IObiektPowielalny).WypelnijNaPodstawie((InsERT.Moria.IObiektPowielalny)dok);
                docNew.Dane.Magazyn = dok.Dane.Magazyn;
                docNew.Dane.Podmiot = dok.Dane.Podmiot;

                if (((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)docNew).Zapisz())
                {
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: Utworzono PZ dokument:" + docNew.Dane.NumerWewnetrzny.PelnaSygnatura + " jako realizacja " + privovioCompleteDok.Number);
                    // On success the result text is the new receipt's full number, not a sentence
                    // like the one the save methods produce.
                    completeSubiektDocumentResultStr = docNew.Dane.NumerWewnetrzny.PelnaSygnatura;
                    completeSubiektDocumentIsOK = true;
                    // The completion history is written only when the service database connection
                    // is available. Any exception there is swallowed, so a failed history write
                    // leaves the successful result unchanged.
                    try
                    {
                        if (PrivovioSerwisDBContext.IsConnectionAvail)
                        {
                            using (POCOScenario db = new POCOScenario())
                            {
                                db.AddDocumentsCompletionHistory(privovioCompleteDok.Number, docNew.Dane.NumerWewnetrzny.PelnaSygnatura, "jednostopniowa", "", "");
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // The error text follows the same rule as the save methods: the first member
                    // error key, or empty.
                    completeSubiektDocumentResultStr = "";
                    List<InsERT.Mox.Validation.ITypedDataErrorInfo> Bledy = ((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)docNew).Bledy.ToList();
                    if (Bledy.Count() > 0 && Bledy[0].HasErrors)
                    {
                        foreach (var item in Bledy[0].MemberErrors)
                        {
                            if (completeSubiektDocumentResultStr == "")
                                completeSubiektDocumentResultStr = item.Key.ToString();
                            Logger.DefaultLogger.Log("SubiektNexo Sfera: " + item.Key);
                        }
                    }
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: Błąd kompletacji dokumentu:" + privovioCompleteDok.Number);
                }
            }
            // This is reached after both a successful and a failed save of the receipt.
            syncEventConfirmationDoc.Set();
        }

        /// <summary>
        /// Saves the pending document as an inventory count sheet for the given warehouse. It uses
        /// the same notes rule, result fields and event as the purchase save, but takes no
        /// contractor. The result flag is only ever set to true here.
        /// </summary>
        private void SferaZapiszINW(InsERT.Moria.Sfera.Uchwyt sfera, InsERT.Moria.ModelDanych.Konfiguracja konf, InsERT.Moria.ModelDanych.Magazyn magazyn)
        {
            InsERT.Moria.Asortymenty.IAsortymenty asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            // The count-sheet service is obtained inline, and the sheet it creates is disposed at
            // the end of the block.
            using (var dok = sfera.PodajObiektTypu<InsERT.Moria.Inwentaryzacja.ISpisyInwentaryzacyjne>().Utworz(konf))
            {
                dok.Dane.Magazyn = magazyn;
                if (!string.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                    dok.Dane.Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : "op.mobilna: " + privovioInsertedDoc.Uwagi;
                else
                    dok.Dane.Uwagi = "op.mobilna";

                // Progress is counted over all input products, in the same way as in the purchase
                // save.
                int pID = 0;
                foreach (Product privovioProduct in privovioInsertedDoc.PrivovioProducts)
                {
                    pID++;
                    DocumentService.CauseInfo2 = "pozycja " + pID + " / " + privovioInsertedDoc.PrivovioProducts.Count;
                    // Unlike the purchase save, an unknown symbol is only logged and the position
                    // is skipped. No product is created.
                    var prod = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == privovioProduct.Symbol).FirstOrDefault();
                    if (prod == null)
                    {
                        Logger.DefaultLogger.Log("SubiektNexo Sfera: Brak produktu:" + privovioProduct.Barcode);
                        continue;
                    }
                    // The unit fallback matches the purchase save: the sales unit is used when the
                    // symbol is not found.
                    InsERT.Moria.ModelDanych.JednostkaMiaryAsortymentu jednostka = prod.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == privovioProduct.Jm).FirstOrDefault();
                    if (jednostka == null)
                    {
                        jednostka = prod.JednostkaSprzedazy;
                        Logger.DefaultLogger.Log("SubiektNexo Sfera: Brak jm="+privovioProduct.Jm+" Nastąpiła zmiana jed.miary na podstawową.");
                    }
                    // Count positions carry only product, quantity and unit, with no prices set.
                    dok.Pozycje.Dodaj(prod, privovioProduct.Quantity, jednostka);
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: dodano produkt:" + privovioProduct.Barcode);
                }

                if (((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)dok).Zapisz())
                {
                    // The saved sheet's number comes from NumerSpisu rather than from an internal
                    // document number.
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: Zapisano dokument:" + privovioInsertedDoc.Number + " jako " + dok.Dane.NumerSpisu.PelnaSygnatura);
                    ThreadProcInsertedDocResultDocNumber = "Zapisano dokument:" + dok.Dane.NumerSpisu.PelnaSygnatura;
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    // On failure the result text becomes the first member error key, or stays
                    // empty.
                    ThreadProcInsertedDocResultDocNumber = "";
                    List<InsERT.Mox.Validation.ITypedDataErrorInfo> Bledy = ((InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy)dok).Bledy.ToList();
                    if (Bledy.Count() > 0 && Bledy[0].HasErrors)
                    {
                        foreach(var item in Bledy[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "")
                                ThreadProcInsertedDocResultDocNumber = item.Key.ToString();
                            Logger.DefaultLogger.Log("SubiektNexo Sfera: " + item.Key);
                        }
                    }
                    Logger.DefaultLogger.Log("SubiektNexo Sfera: Błąd zapisania dokumentu:" + privovioInsertedDoc.Number);
                }
            }
            // The same event as in the purchase save is set, so both save paths release the same
            // waiter.
            syncEventInsertedDoc.Set();
        }


    }
}
