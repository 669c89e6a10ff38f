/*
 * Creates and updates warehouse documents in Subiekt nexo through the Sfera handle, using the
 * products and header of the shared privovioInsertedDoc. SferaZapiszRW and SferaZapiszPZ build new
 * documents from IRozchodyWewnetrzne and IPrzyjeciaZewnetrzne, and the PZ path can also create
 * missing products. SferaKompletujPW finds an existing IPrzychodyWewnetrzne document by its full
 * signature and overwrites position quantities. Results go into shared fields:
 * ThreadProcInsertedDocResult and ThreadProcInsertedDocResultDocNumber, or
 * completeSubiektDocumentResultStr on a failed PW save. On every path that returns normally, each
 * method finally sets syncEventInsertedDoc, so a waiting thread can read those fields.
 */
using System;
using System.Linq;
using InsERT.Moria.Sfera;
using Privovio.CommonLib;
using Privovio.Model;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Dokumenty;
using Unity;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Asortymenty;
using InsERT.Mox.Validation;
using static Privovio.CommonLib.Logger;
using System.Security;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Builds a document for magazyn and kontrahent from privovioInsertedDoc.PrivovioProducts
        /// and saves it. Products are matched by Symbol. Unmatched ones are logged by barcode and
        /// skipped, so the saved document can hold fewer positions than requested.
        /// </summary>
        private void SferaZapiszRW(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Podmiot kontrahent)
        {
            var asortymenty = sfera.PodajObiektTypu<IAsortymenty>();

            using (var rw = sfera.PodajObiektTypu<IRozchodyWewnetrzne>().Utworz(konf))
            {
                rw.Dane.Magazyn = magazyn;
                rw.Dane.Podmiot = kontrahent;
                // Uwagi rule: null or empty gives "op.mobilna", and text that already contains the
                // marker is kept as is. Any other text is prefixed, so "pilne" becomes
                // "op.mobilna: pilne".
                if (privovioInsertedDoc.Uwagi != null && privovioInsertedDoc.Uwagi != "")
                {
                    if (privovioInsertedDoc.Uwagi.Contains("op.mobilna"))
                        rw.Dane.Uwagi = privovioInsertedDoc.Uwagi;
                    else
                        rw.Dane.Uwagi = $"op.mobilna: {privovioInsertedDoc.Uwagi}";
                }
                else
                {
                    rw.Dane.Uwagi = "op.mobilna";
                }

                // i counts every input product, skipped ones included, so the third item shows
                // "pozycja 3 / 10" in CauseInfo2 whether or not it is added.
                int i = 0;
                foreach (var np in privovioInsertedDoc.PrivovioProducts)
                {
                    i++;
                    DocumentService.CauseInfo2 = $"pozycja {i} / {privovioInsertedDoc.PrivovioProducts.Count}";
                    // The lookup runs once per product with an exact Symbol match. If several
                    // products share the symbol, the first one returned is used.
                    var zmiennyTowar = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == np.Symbol).FirstOrDefault();
                    if (zmiennyTowar == null)
                    {
                        DefaultLogger.Log($"SubiektNexo Sfera: Brak produktu:{np.Barcode}");
                        continue;
                    }

                    // The unit is matched by JednostkaMiary.Symbol against np.Jm. When nothing
                    // matches, the product's JednostkaSprzedazy is used instead and the change is
                    // logged.
                    var jmAsortymentu = zmiennyTowar.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == np.Jm).FirstOrDefault();
                    if (jmAsortymentu == null)
                    {
                        jmAsortymentu = zmiennyTowar.JednostkaSprzedazy;
                        DefaultLogger.Log($"SubiektNexo Sfera: Brak jm={np.Jm} Nastąpiła zmiana jed.miary na podstawową.");
                    }
                    rw.Pozycje.Dodaj(zmiennyTowar, np.Quantity, jmAsortymentu);
                    DefaultLogger.Log($"SubiektNexo Sfera: dodano produkt:{np.Barcode}");
                }

                // On success the result text is "Zapisano dokument:" followed by the new full
                // signature.
                if (rw.Zapisz())
                {
                    DefaultLogger.Log($"SubiektNexo Sfera: Zapisano dokument:{privovioInsertedDoc.Number} jako {rw.Dane.NumerWewnetrzny.PelnaSygnatura}");
                    ThreadProcInsertedDocResultDocNumber = $"Zapisano dokument:{rw.Dane.NumerWewnetrzny.PelnaSygnatura}";
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    ThreadProcInsertedDocResultDocNumber = "";
                    // Only the first Bledy entry is inspected. Its first member-error key becomes
                    // the result text and every key is logged. If no errors are reported, the
                    // result stays "".
                    var bledySubiektBuild = rw.Bledy.ToList();
                    if (bledySubiektBuild.Count() > 0 && bledySubiektBuild[0].HasErrors)
                        foreach (var member in bledySubiektBuild[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "")
                                ThreadProcInsertedDocResultDocNumber = member.Key.ToString();
                            DefaultLogger.Log($"SubiektNexo Sfera: {member.Key}");
                        }
                    DefaultLogger.Log($"SubiektNexo Sfera: Błąd zapisania dokumentu:{privovioInsertedDoc.Number}");
                }
            }

            // The event is set after the using block, so the document object is already disposed
            // when the waiting thread is released.
            syncEventInsertedDoc.Set();
        }

        /// <summary>
        /// Looks up the existing document whose full signature equals privovioInsertedDoc.Number.
        /// It then sets each position's quantity from the product with the same barcode and saves
        /// the document.
        /// </summary>
        private void SferaKompletujPW(Uchwyt sfera)
        {
            var pw = sfera.PodajObiektTypu<IPrzychodyWewnetrzne>();
            var documentToComplete = sfera.PodajObiektTypu<IPrzychodyWewnetrzne>().Dane.Wszystkie()
                .Where(n => n.NumerWewnetrzny.PelnaSygnatura == privovioInsertedDoc.Number).FirstOrDefault();

            // The not-found path writes only a message into ThreadProcInsertedDocResultDocNumber.
            // It leaves ThreadProcInsertedDocResult untouched, signals the event and returns
            // before opening the document.
            if (documentToComplete == null)
            {
                DefaultLogger.Log($"SubiektNexo Sfera: Nie znaleziono dokumentu {privovioInsertedDoc.Number} do kompletacji typu:{privovioInsertedDoc.DocType}");
                ThreadProcInsertedDocResultDocNumber = $"Nie znaleziono dokumentu {privovioInsertedDoc.Number} do kompletacji";
                syncEventInsertedDoc.Set();
                return;
            }

                using (var pwzm = pw.Znajdz(documentToComplete))
                {
                    foreach (var poz in pwzm.Dane.Pozycje)
                    {
                        // The barcode comes from the primary barcode of the basic unit. The
                        // null-conditional operator yields null when there is none, and such
                        // positions are not matched.
                        var kodPoz = poz.AsortymentAktualny.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy?.Kod;
                        // Find returns the first product with that barcode. Positions with no
                        // matching product keep their existing quantity.
                        var npPoz = kodPoz == null ? null : privovioInsertedDoc.PrivovioProducts.Find(t => t.Barcode == kodPoz);
                        if (npPoz != null)
                        {
                            poz.Ilosc = npPoz.Quantity;
                            // AktualizujAsortyment is called on each changed position right after
                            // its Ilosc is set, and before the save below.
                            pwzm.Pozycje.AktualizujAsortyment(poz);
                        }
                    }

                    if (pwzm.Zapisz())
                    {
                        DefaultLogger.Log($"SubiektNexo Sfera: Korekta dokumentu:{privovioInsertedDoc.Number} jako {pwzm.Dane.NumerWewnetrzny.PelnaSygnatura}");
                        // Unlike the RW and PZ paths, the result here is the bare signature
                        // without the "Zapisano dokument:" prefix.
                        ThreadProcInsertedDocResultDocNumber = pwzm.Dane.NumerWewnetrzny.PelnaSygnatura;
                        ThreadProcInsertedDocResult = true;

                        // The history record is written only when the connection is reported
                        // available. Any exception is swallowed, so a failed history write does
                        // not change the already saved document or the success result.
                        try
                        {
                            if (PrivovioSerwisDBContext.IsConnectionAvail)
                            {
                                using (POCOScenario db = new POCOScenario())
                                {
                                    // The first argument is taken from privovioCompleteDok, while
                                    // the document lookup above uses privovioInsertedDoc.
                                    db.AddDocumentsCompletionHistory(privovioCompleteDok.Number, pwzm.Dane.NumerWewnetrzny.PelnaSygnatura, "jednostopniowa", "", "");
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // A failure writes to completeSubiektDocumentResultStr, not
                        // ThreadProcInsertedDocResultDocNumber. The latter keeps whatever value it
                        // held before.
                        completeSubiektDocumentResultStr = "";
                        var bledySubiektBuild = pwzm.Bledy.ToList();
                        if (bledySubiektBuild.Count() > 0 && bledySubiektBuild[0].HasErrors)
                            foreach (var member in bledySubiektBuild[0].MemberErrors)
                            {
                                if (completeSubiektDocumentResultStr == "")
                                    completeSubiektDocumentResultStr = member.Key.ToString();
                                DefaultLogger.Log($"SubiektNexo Sfera: {member.Key}");
                            }
                        DefaultLogger.Log($"SubiektNexo Sfera: Błąd zapisania dokumentu:{privovioInsertedDoc.Number} w procesie kompletacji.");
                    }
                }

            syncEventInsertedDoc.Set();
        }

        /// <summary>
        /// Builds a document like SferaZapiszRW, but a product missing by Symbol is first created
        /// from the default Towar template. Only positions whose product exists or was created are
        /// added.
        /// </summary>
        private void SferaZapiszPZ(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Podmiot kontrahent)
        {
            var asortymenty = sfera.PodajObiektTypu<IAsortymenty>();
            var szablony = sfera.PodajObiektTypu<ISzablonyAsortymentu>();

            using (var pz = sfera.PodajObiektTypu<IPrzyjeciaZewnetrzne>().Utworz(konf))
            {
                pz.Dane.Magazyn = magazyn;
                pz.Dane.Podmiot = kontrahent;
                // The incoming document number is kept as the external number. Odebral is filled
                // with "-".
                pz.Dane.NumerZewnetrzny = privovioInsertedDoc.Number;
                pz.Dane.Odebral = "-";

                if (privovioInsertedDoc.Uwagi != null && privovioInsertedDoc.Uwagi != "")
                {
                    if (privovioInsertedDoc.Uwagi.Contains("op.mobilna"))
                        pz.Dane.Uwagi = privovioInsertedDoc.Uwagi;
                    else
                        pz.Dane.Uwagi = $"op.mobilna: {privovioInsertedDoc.Uwagi}";

                }
                else
                {
                    pz.Dane.Uwagi = "op.mobilna";
                }

                int i = 0;
                foreach (var np in privovioInsertedDoc.PrivovioProducts)
                {
                    i++;
                    DocumentService.CauseInfo2 = $"pozycja {i} / {privovioInsertedDoc.PrivovioProducts.Count}";

                    // wypelnijPrograma is true only for a product created in this iteration. It
                    // later decides whether the incoming price is copied onto the position.
                    bool wypelnijPrograma = false;
                    var asortymentPodrawowy = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == np.Symbol).FirstOrDefault();
                    if (asortymentPodrawowy == null)
                    {
                        DefaultLogger.Log($"SubiektNexo Sfera: Brak produktu:{np.Barcode}");
                        bool blad = false;
                        // The new product takes the default template, an automatic symbol,
                        // np.Name, and np.Barcode as both an extra and the primary barcode of its
                        // basic unit.
                        using (IAsortyment asortyment = asortymenty.Utworz())
                        {
                            DefaultLogger.Log($"SubiektNexo Sfera: Procedura tworzenia nowego produktu:{np.Name}");
                            asortyment.WypelnijNaPodstawieSzablonu(szablony.DaneDomyslne.Towar);
                            asortyment.AutoSymbol();
                            asortyment.Dane.Nazwa = np.Name;
                            // The symbol is read before Zapisz so the saved product can be looked
                            // up by it afterwards.
                            var noweSymbol = asortyment.Dane.Symbol;
                            KodKreskowy kk = new KodKreskowy();
                            kk.Kod = np.Barcode;
                            asortyment.Dane.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Add(kk);
                            asortyment.Dane.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy = kk;
                            DefaultLogger.Log($"SubiektNexo Sfera: Zapisanie nowego produktu o symbolu:{noweSymbol}");

                            if (asortyment.Zapisz())
                            {
                                // After a successful save, the product is read back by that
                                // symbol. If it is not found, blad is set and the position is
                                // skipped.
                                var asortymenciszek = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == noweSymbol).FirstOrDefault();
                                if (asortymenciszek == null)
                                {
                                    DefaultLogger.Log($"SubiektNexo Sfera: Brak produktu o symbolu:{noweSymbol}");
                                    blad = true;
                                }
                                else
                                {
                                    asortymentPodrawowy = asortymenciszek;
                                    wypelnijPrograma = true;

                                }
                            }
                            else
                            {
                                // When the save fails, the first error entry's member keys are
                                // logged. The position is skipped and the document build continues
                                // with the next product.
                                blad = true;
                                var bledySubiektBuild = asortyment.Bledy.ToList();
                                if (bledySubiektBuild.Count() > 0 && bledySubiektBuild[0].HasErrors)
                                    foreach (var member in bledySubiektBuild[0].MemberErrors)
                                    {
                                        DefaultLogger.Log($"SubiektNexo Sfera: {member.Key}");
                                    }
                            }
                        }

                        if (blad)
                            continue;
                    }

                    // The unit fallback to JednostkaSprzedazy works the same way as in the RW
                    // method.
                    var jmAsortymentu = asortymentPodrawowy.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == np.Jm).FirstOrDefault();
                    if (jmAsortymentu == null)
                    {
                        jmAsortymentu = asortymentPodrawowy.JednostkaSprzedazy;
                        DefaultLogger.Log($"SubiektNexo Sfera: Brak jm={np.Jm} Nastąpiła zmiana jed.miary na podstawową.");
                    }
                    var poz = pz.Pozycje.Dodaj(asortymentPodrawowy, np.Quantity, jmAsortymentu);
                    // Every position's net price before discount is set to its CenaEwidencyjna.
                    poz.Cena.NettoPrzedRabatem = poz.CenaEwidencyjna; // cena netto przed rabatem na cenę ewidencyjną PZ

                    // For a newly created product, the gross price before discount is then
                    // overwritten with np.Price. So an item created with np.Price 12.30 ends up
                    // with BruttoPrzedRabatem 12.30.
                    if (wypelnijPrograma)
                        poz.Cena.BruttoPrzedRabatem = np.Price; // przepisujemy ceny dla nowych produktow

                    DefaultLogger.Log($"SubiektNexo Sfera: dodano produkt:{np.Barcode}");

                }

                // Success and failure reporting match SferaZapiszRW, including the "Zapisano
                // dokument:" prefix and the first error key used as the result text.
                if (pz.Zapisz())
                {
                    DefaultLogger.Log($"SubiektNexo Sfera: Zapisano dokument:{privovioInsertedDoc.Number} jako {pz.Dane.NumerWewnetrzny.PelnaSygnatura}");
                    ThreadProcInsertedDocResultDocNumber = $"Zapisano dokument:{pz.Dane.NumerWewnetrzny.PelnaSygnatura}";
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    ThreadProcInsertedDocResultDocNumber = "";
                    var bledySubiektBuild = pz.Bledy.ToList();
                    if (bledySubiektBuild.Count() > 0 && bledySubiektBuild[0].HasErrors)
                        foreach (var member in bledySubiektBuild[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "")
                                ThreadProcInsertedDocResultDocNumber = member.Key.ToString();
                            DefaultLogger.Log($"SubiektNexo Sfera: {member.Key}");
                        }
                    DefaultLogger.Log($"SubiektNexo Sfera: Błąd zapisania dokumentu:{privovioInsertedDoc.Number}");
                }
            }

            // The event is set only after the document object is disposed, just as in
            // SferaZapiszRW.
            syncEventInsertedDoc.Set();
        }

    }
}
