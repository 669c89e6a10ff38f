/*
 * Builds and saves warehouse documents in the Subiekt nexo Sfera API from the products of the
 * shared privovioInsertedDoc: an interwarehouse receipt set up as a one-step move, an
 * interwarehouse issue followed by a receipt filled from that issue, and an internal receipt that
 * can create missing products. Each document method looks products up by Symbol, falls back to the
 * sales unit when the unit symbol is not found, and publishes progress through
 * DocumentService.CauseInfo2. Results go to the shared fields ThreadProcInsertedDocResult and
 * ThreadProcInsertedDocResultDocNumber, and each method ends by setting syncEventInsertedDoc, so a
 * waiting thread can read those fields after the signal. getPrivovioUser extracts the text between
 * parentheses of a user string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;

using InsERT.Mox.Core;
using InsERT.Mox.Validation;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Baza.Sql2005.SqlTransactions;
using InsERT.Moria.DaneDomyslne;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.Dostawcy;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.SilnikCRM;
using InsERT.Moria.Sfera;

using Privovio.CommonLib;
using Privovio.Model;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {

        /// <summary>
        /// Creates a receipt as a one-step move from magazyn to magazynDo. Products whose Symbol is
        /// not found are logged and skipped, so the saved document can have fewer positions than
        /// the input list.
        /// </summary>
        void SferaZapiszMP(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Magazyn magazynDo)
        {
            
            IAsortymenty asortymenty = sfera.PodajObiektTypu<IAsortymenty>();
            using (IPrzyjecieMiedzymagazynowe dokument = ((IObiektyBiznesoweDokumentow<IPrzyjecieMiedzymagazynowe, DokumentMMP, IPrzyjeciaMiedzymagazynoweDane>)sfera.PodajObiektTypu<IPrzyjeciaMiedzymagazynowe>()).Utworz(konf))
            {
                // Switches the receipt into a one-step move; the next line then sets the source
                // warehouse on its linked DokumentMMW, while the receipt itself gets the target
                // warehouse.
                dokument.UtworzJakoPrzesuniecieJednokrokowe();
                ((Dokument)dokument.Dane.DokumentMMW).Magazyn = magazyn;
                ((Dokument)dokument.Dane).Magazyn = magazynDo;
                // Remarks are tagged as mobile: "pilne" becomes "op.mobilna: pilne", text already
                // containing "op.mobilna" (case-sensitive) is kept as is, and null or empty
                // remarks become just "op.mobilna".
                if (!String.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                    ((Dokument)dokument.Dane).Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna")?privovioInsertedDoc.Uwagi : string.Format("op.mobilna: {0}", privovioInsertedDoc.Uwagi);
                else
                    ((Dokument)dokument.Dane).Uwagi = "op.mobilna";
                // One-based counter for the progress text; for the third of five products
                // CauseInfo2 reads "pozycja 3 / 5".
                int pozition = 0;
                foreach (Privovio.Model.Product produkt in this.privovioInsertedDoc.PrivovioProducts)
                {
                    pozition += 1;
                    Privovio.CommonLib.DocumentService.CauseInfo2 = string.Format("pozycja {0} / {1}", pozition,this.privovioInsertedDoc.PrivovioProducts.Count);
                    // Matches on Symbol and takes the first hit, while the log messages below
                    // identify the product by Barcode.
                    Asortyment asortyment = asortymenty.Dane.Wszystkie().Where<Asortyment>(t => t.Symbol == produkt.Symbol).FirstOrDefault<Asortyment>();
                    if (asortyment == null)
                    {
                        Privovio.CommonLib.Logger.DefaultLogger.Log(String.Format("SubiektNexo Sfera: Brak produktu:{0}", produkt.Barcode));
                    }
                    else
                    {
                       
                        // When no unit has the input symbol, the sales unit is used and the
                        // quantity is passed unchanged, so 2 of an unknown unit become 2 of the
                        // sales unit.
                        JednostkaMiaryAsortymentu jm = asortyment.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == produkt.Jm).FirstOrDefault();
                        if (jm == null)
                        {
                            jm = asortyment.JednostkaSprzedazy;
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak jm={0} Nastąpiła zmiana jed.miary na podstawową.", produkt.Jm));
                        }
                        
                        // The net price before discount is set to the position's record price, so
                        // input prices are not used for these positions.
                        PozycjaDokumentu poz = dokument.Pozycje.Dodaj(asortyment, produkt.Quantity, jm);
                        poz.Cena.NettoPrzedRabatem = poz.CenaEwidencyjna;
                        Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: dodano produkt:{0}", produkt.Barcode));
                    }
                }
                // On success the result text is "Zapisano dokument:" plus the full internal
                // signature, and the success flag is set.
                if (dokument.Zapisz())
                {
                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Zapisano dokument:{0} jako {1}", privovioInsertedDoc.Number, dokument.Dane.NumerWewnetrzny.PelnaSygnatura));
                    ThreadProcInsertedDocResultDocNumber = string.Format("Zapisano dokument:{0}", dokument.Dane.NumerWewnetrzny.PelnaSygnatura);
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    // Only the first error info is examined: the first member error key becomes
                    // the result text and every key is logged. If no errors are reported the
                    // result text stays empty.
                    ThreadProcInsertedDocResultDocNumber = "";
                    List<ITypedDataErrorInfo> tde = dokument.Bledy.ToList<ITypedDataErrorInfo>();
                    if(tde.Count()>0 && tde[0].HasErrors)
                        foreach(var grup in tde[0].MemberErrors) 
                        {   
                            if (ThreadProcInsertedDocResultDocNumber == "")
                                ThreadProcInsertedDocResultDocNumber = grup.Key.ToString();
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", grup.Key));
                        }
                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd zapisania dokumentu:{0}", privovioInsertedDoc.Number));
                }
            }
            
            // Signalled after the using block has disposed the document, so the waiting thread
            // sees the final result fields.
            syncEventInsertedDoc.Set();
            return;

        }

        /// <summary>
        /// Returns the text between the first '(' and the first ')': "abc (xyz)" gives "xyz" and
        /// "()" gives an empty string. A missing parenthesis or a ')' before the first '(' gives
        /// "-".
        /// </summary>
        private string getPrivovioUser(string u)
        { 
            if (string.IsNullOrEmpty(u)) return "-";
            // Whitespace-only input such as "  " also yields "-".
            if (string.IsNullOrWhiteSpace(u)) return "-";
            int iu1 = u.IndexOf('(');
            int iu2 = u.IndexOf(')');
            if ((iu1 >=0) && (iu2 >= 0) && (iu2 > iu1))
            {
                return u.Substring(iu1 + 1, iu2 - iu1 - 1);
            } else
            {
                return "-";
            }
        }

        /// <summary>
        /// Two-step move: an issue from magazyn with target magazynDo is saved first, and only if
        /// that succeeds is a receipt built from it. The success flag and result text come from the
        /// issue; a failed receipt overwrites the result text with its first error key but leaves
        /// the flag as set by the issue.
        /// </summary>
        void SferaZapiszMW(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn, Magazyn magazynDo)
        {
            IAsortymenty asortymenty = sfera.PodajObiektTypu<IAsortymenty>();            
            IWydaniaMiedzymagazynowe wydaniaMiedzymagazynowe = sfera.PodajObiektTypu<IWydaniaMiedzymagazynowe>();
            using (IWydanieMiedzymagazynowe dokumentW = ((IObiektyBiznesoweDokumentow<IWydanieMiedzymagazynowe, DokumentMMW, IWydaniaMiedzymagazynoweDane>)wydaniaMiedzymagazynowe).Utworz(konf))
            {
                ((Dokument)dokumentW.Dane).Magazyn = magazyn;
                // The target warehouse is set on the issue itself, unlike the one-step receipt
                // above, where it sits on the receipt.
                dokumentW.Dane.MagazynDocelowy = magazynDo;

                if (!String.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                    ((Dokument)dokumentW.Dane).Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : string.Format("op.mobilna: {0}", privovioInsertedDoc.Uwagi);
                else
                    ((Dokument)dokumentW.Dane).Uwagi = "op.mobilna";
                int pozition = 0;
                foreach (Privovio.Model.Product produkt in this.privovioInsertedDoc.PrivovioProducts)
                {
                    pozition += 1;
                    Privovio.CommonLib.DocumentService.CauseInfo2=string.Format("pozycja {0} / {1}",pozition, this.privovioInsertedDoc.PrivovioProducts.Count);
                    Asortyment asortyment = asortymenty.Dane.Wszystkie().Where<Asortyment>(t => t.Symbol == produkt.Symbol).FirstOrDefault<Asortyment>();
                    if (asortyment == null)
                    {
                       Privovio.CommonLib.Logger.DefaultLogger.Log(String.Format("SubiektNexo Sfera: Brak produktu:{0}", produkt.Barcode));
                    }
                    else
                    {                        
                        
                        JednostkaMiaryAsortymentu jm = asortyment.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == produkt.Jm).FirstOrDefault();
                        if (jm == null)
                        {
                            jm = asortyment.JednostkaSprzedazy;
                            Privovio.CommonLib.Logger.DefaultLogger.Log(String.Format("SubiektNexo Sfera: Brak jm={0} Nastąpiła zmiana jed.miary na podstawową.", produkt.Jm));
                        }
                        
                        PozycjaDokumentu poz2 = dokumentW.Pozycje.Dodaj(asortyment, produkt.Quantity, jm);
                        poz2.Cena.NettoPrzedRabatem = poz2.CenaEwidencyjna;
                        Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: dodano produkt:{0}", produkt.Barcode));
                    }
                }
                // Zero means the issue was not saved and skips the receipt step; the Id is read
                // only after Zapisz succeeded.
                int dokumentMMWId = 0;
                if (dokumentW.Zapisz())
                {
                    dokumentMMWId = dokumentW.Dane.Id;
                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Zapisano dokument:{0} jako {1}", privovioInsertedDoc.Number, dokumentW.Dane.NumerWewnetrzny.PelnaSygnatura));
                    ThreadProcInsertedDocResultDocNumber = string.Format("Zapisano dokument:{0}", dokumentW.Dane.NumerWewnetrzny.PelnaSygnatura);
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    ThreadProcInsertedDocResultDocNumber = "";
                    List<ITypedDataErrorInfo> tde = dokumentW.Bledy.ToList<ITypedDataErrorInfo>();
                    if (tde.Count() > 0 && tde[0].HasErrors)
                        foreach (var grup in tde[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "")
                                ThreadProcInsertedDocResultDocNumber = grup.Key.ToString();
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", grup.Key));
                        }
                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd zapisania dokumentu:{0}", privovioInsertedDoc.Number));
                }
   
                if(dokumentMMWId!=0)
                {

                    // Reloads the saved issue by Id as a DokumentMMW entity, the form the
                    // receipt's fill method takes.
                    DokumentMMW dokumentMMW = wydaniaMiedzymagazynowe.Dane.Wszystkie().FirstOrDefault<DokumentMMW>(j => j.Id == dokumentMMWId);

                    // The receipt uses the default interwarehouse receipt configuration, not the
                    // konf passed in, which was used for the issue.
                    Konfiguracja konfP = sfera.PodajObiektTypu<IKonfiguracje>().DaneDomyslne.PrzyjecieMiedzymagazynowe;
                    using (IPrzyjecieMiedzymagazynowe dokumentP = ((IObiektyBiznesoweDokumentow<IPrzyjecieMiedzymagazynowe, DokumentMMP, IPrzyjeciaMiedzymagazynoweDane>)sfera.PodajObiektTypu<IPrzyjeciaMiedzymagazynowe>()).Utworz(konfP))
                    {
                        // The receipt's content comes from the saved issue rather than from the
                        // input products.
                        dokumentP.WypelnijNaPodstawieMMW(dokumentMMW);
                        // Only failure is handled here; on success nothing is logged and the
                        // result text still names the issue.
                        if (!dokumentP.Zapisz())
                        {
                            ThreadProcInsertedDocResultDocNumber = "";
                            List<ITypedDataErrorInfo> tde = dokumentP.Bledy.ToList<ITypedDataErrorInfo>();
                            if (tde.Count() > 0 && tde[0].HasErrors)
                                foreach (var grup in tde[0].MemberErrors)
                                {
                                    if (ThreadProcInsertedDocResultDocNumber == "")
                                        ThreadProcInsertedDocResultDocNumber = grup.Key.ToString();
                                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", grup.Key));
                                }
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd zapisania dokumentu:{0}", privovioInsertedDoc.Number));
                        }
                    }
                }
            }
            // Signalled after both documents are disposed, whichever of the two steps ran.
            syncEventInsertedDoc.Set();
            return;

        }
        /// <summary>
        /// Internal receipt into a single warehouse. Unlike the other two methods, a product
        /// missing by Symbol is created from the default product template and then used, and only
        /// if that creation fails is the position skipped.
        /// </summary>
        void SferaZapiszPW(Uchwyt sfera, Konfiguracja konf, Magazyn magazyn)
        {
            IAsortymenty asortymenty = sfera.PodajObiektTypu<IAsortymenty>();
            // Supplies the default product template that new products are filled from.
            ISzablonyAsortymentu sablonAsortymenty = sfera.PodajObiektTypu<ISzablonyAsortymentu>();

            using (IPrzychodWewnetrzny dokument = ((IObiektyBiznesoweDokumentow<IPrzychodWewnetrzny, DokumentPW, IPrzychodyWewnetrzneDane>)sfera.PodajObiektTypu<IPrzychodyWewnetrzne>()).Utworz(konf))
            {
                ((Dokument)dokument.Dane).Magazyn = magazyn;
                if (!String.IsNullOrEmpty(privovioInsertedDoc.Uwagi))
                    ((Dokument)dokument.Dane).Uwagi = privovioInsertedDoc.Uwagi.Contains("op.mobilna") ? privovioInsertedDoc.Uwagi : string.Format("op.mobilna: {0}", privovioInsertedDoc.Uwagi);
                else
                    ((Dokument)dokument.Dane).Uwagi = "op.mobilna";
                int pozition = 0;
                foreach (Privovio.Model.Product produkt in this.privovioInsertedDoc.PrivovioProducts)
                {
                    pozition += 1;
                    Privovio.CommonLib.DocumentService.CauseInfo2 = string.Format("pozycja {0} / {1}", pozition, this.privovioInsertedDoc.PrivovioProducts.Count);
                    // Marks a product created in this iteration; such positions later take their
                    // gross price from the input.
                    bool createAsortyment = false;
                    Asortyment asortyment = asortymenty.Dane.Wszystkie().Where<Asortyment>(t => t.Symbol == produkt.Symbol).FirstOrDefault<Asortyment>();
                    if (asortyment == null)
                    {
                        Privovio.CommonLib.Logger.DefaultLogger.Log(String.Format("SubiektNexo Sfera: Brak produktu:{0}", produkt.Barcode));

                        // True means skip this position; it turns false only when the new product
                        // is saved and found again by its symbol.
                        bool createP = true;
                        using (IAsortyment towar = asortymenty.Utworz())
                        {
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Procedura tworzenia nowego produktu:{0}", produkt.Name));
                            towar.WypelnijNaPodstawieSzablonu(sablonAsortymenty.DaneDomyslne.Towar);
                            // The generated symbol is read before saving so the saved product can
                            // be looked up again afterwards.
                            towar.AutoSymbol();
                            towar.Dane.Nazwa = produkt.Name;
                            string symbAsort = towar.Dane.Symbol;
                            // The input barcode is added to the basic unit and made its primary
                            // barcode; the new product's name comes from the input, its symbol
                            // does not.
                            KodKreskowy dodanikoda = new KodKreskowy();
                            dodanikoda.Kod = produkt.Barcode;
                            towar.Dane.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Add(dodanikoda);
                            towar.Dane.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy = dodanikoda;
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Zapisanie nowego produktu o symbolu:{0}", symbAsort));
                            if (towar.Zapisz())
                            {
                                // Re-queries by the generated symbol to obtain the Asortyment
                                // entity that the document position needs.
                                Asortyment asort = asortymenty.Dane.Wszystkie().Where<Asortyment>(t => t.Symbol == symbAsort).FirstOrDefault<Asortyment>();
                                if (asort == null)
                                {
                                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak produktu o symbolu:{0}", symbAsort));
                                    createP = true;
                                }
                                else
                                {
                                    asortyment = asort;
                                    createAsortyment = true;
                                    createP = false;
                                }
                            }
                            else
                            {
                                createP = true;
                                // Creation errors are only logged; the result text is left alone
                                // because the document itself may still be saved.
                                List<ITypedDataErrorInfo> tde = towar.Bledy.ToList<ITypedDataErrorInfo>();
                                if (tde.Count() > 0 && tde[0].HasErrors)
                                    foreach (var grup in tde[0].MemberErrors)
                                    {
                                        Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", grup.Key));
                                    }
                            }
                        }
                        // Skips only this position; the loop continues with the next product.
                        if (createP) continue;
                    }
                    // Runs for both found and newly created products; a new product usually has
                    // only its template units, so an input unit symbol may fall back to the sales
                    // unit.
                    JednostkaMiaryAsortymentu jm = asortyment.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == produkt.Jm).FirstOrDefault();
                    if (jm == null)
                    {
                        jm = asortyment.JednostkaSprzedazy;
                        Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Brak jm={0} Nastąpiła zmiana jed.miary na podstawową.", produkt.Jm));
                    }
                   
                    PozycjaDokumentu poz = dokument.Pozycje.Dodaj(asortyment, produkt.Quantity, jm);
                    // Every position first gets the record price as net; for a newly created
                    // product the gross price before discount is then overwritten with
                    // produkt.Price.
                    poz.Cena.NettoPrzedRabatem = poz.CenaEwidencyjna;
                    if (createAsortyment)
                        poz.Cena.BruttoPrzedRabatem = produkt.Price;
                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: dodano produkt:{0}", produkt.Barcode));


                }
                // The document is saved even if some positions were skipped, so a partial document
                // can be stored.
                if (dokument.Zapisz())
                {
                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Zapisano dokument:{0} jako {1}", privovioInsertedDoc.Number, dokument.Dane.NumerWewnetrzny.PelnaSygnatura));
                    ThreadProcInsertedDocResultDocNumber = string.Format("Zapisano dokument:{0}", dokument.Dane.NumerWewnetrzny.PelnaSygnatura);
                    ThreadProcInsertedDocResult = true;
                }
                else
                {
                    // Result text is cleared and then set to the first member error key, as in the
                    // other methods.
                    ThreadProcInsertedDocResultDocNumber = "";
                    List<ITypedDataErrorInfo> tde2 = dokument.Bledy.ToList<ITypedDataErrorInfo>();
                    if (tde2.Count() > 0 && tde2[0].HasErrors)
                        foreach (var grup in tde2[0].MemberErrors)
                        {
                            if (ThreadProcInsertedDocResultDocNumber == "")
                                ThreadProcInsertedDocResultDocNumber = grup.Key.ToString();
                            Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: {0}", grup.Key));
                        }
                    Privovio.CommonLib.Logger.DefaultLogger.Log(string.Format("SubiektNexo Sfera: Błąd zapisania dokumentu:{0}", privovioInsertedDoc.Number));
                }

            }
            // Signalled after the document is disposed, so the waiting thread reads the final
            // result.
            syncEventInsertedDoc.Set();
            return;
        }

    }
}
