/*
 * Writes data into the ERP through the inherited Sesja session. It can add a product with its
 * purchase price, add a warehouse or sales document with positions and optional batch allocation,
 * add an inventory sheet tied to an existing header, or complete an existing document into a
 * follow-up document. Each method creates objects from the session and fills them from the
 * Privovio model. The three adding methods call Sesja.Save only after everything is filled, so an
 * early return skips the save, while Kompletuj saves after the aggregation and again after each
 * correction step. DodajDokument and Kompletuj parse batch strings the same way and use the same
 * greedy allocation over delivery feature slots, but DodajDokument aborts on a shortage and
 * Kompletuj only logs it. Results come back as a plain string or a single-entry dictionary keyed
 * true or false, and progress text for the position loops is written to
 * DocumentService.CauseInfo2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ADODB;
using CDNBase;
using CDNHeal;
using CDNHlmn;
using CDNTwrb1;
using Privovio.CommonLib;
using Privovio.Model;

namespace ModuleD
{
    //Implementacja klasy służącej eksportowi przygotowanej listy produktów w pozadanym formacie do modułu optima 
    public class DocumentAction : Session
    {
        /// <summary>
        /// The constructor only hands login to the Session base and adds no state of its own. Every
        /// method below works through the inherited Sesja, so an instance is bound to that one
        /// session.
        /// </summary>
        public DocumentAction(ILogin login)
            : base(login)
        {
        }


        /// <summary>
        /// Adds a product with a fixed 23 VAT rate, and sets the net value of price number 1 to the
        /// purchase price. Returns "OK" or the exception message.
        /// </summary>
        public string DodajNowyTowar(Product pr)
        {
            // Every path below overwrites wynik: "OK" after a successful save, or the exception
            // text in either catch. Callers therefore tell success from failure by comparing the
            // result with "OK".
            var wynik = "DodajNowyTwar method break.";
            try
            {
                var towList = (Towary) Sesja.CreateObject("CDN.Towary");
                // AddNew gives a new product record in the collection that is not yet saved. The
                // assignments below only fill it in memory until Sesja.Save runs.
                var tow = (ITowar) towList.AddNew();
                // The code, name, barcode and unit are copied from pr as they are, with no null or
                // duplicate checks in this method.
                tow.Kod = pr.Symbol;
                tow.Nazwa = pr.Name;
                tow.EAN = pr.Barcode;
                tow.JM = pr.Jm;
                tow.Stawka = (decimal) 23.00;
                tow.Flaga = 2;

                // Only the price with Numer 1 receives the purchase price. Other prices keep their
                // defaults.
                foreach (ICena cena in tow.Ceny)
                {
                    if (cena.Numer == 1)
                        cena.WartoscNetto = pr.PriceZak;
                }
                // One save writes the product together with the price just set. If it throws, the
                // catch returns the message and "OK" is never assigned.
                Sesja.Save();

                wynik = "OK";
            }
            catch (AccessViolationException ex)
            {
                // AccessViolationException has its own catch but the same handling as the general
                // one below. The message text becomes the result and nothing is rethrown.
                wynik = ex.Message;
            }
            catch (Exception ex)
            {
                wynik = ex.Message;
            }

            return wynik;
        }

        /// <summary>
        /// Creates one warehouse or sales document from newPrivovioDok, together with its positions
        /// and, where given, batch assignments. An unlisted document type leaves the type fields
        /// unset.
        /// </summary>
        public Dictionary<bool, string> DodajDokument(PrivovioDocument newPrivovioDok)
        {
            // The log entries from this method trace each position by number and code. Together
            // with the returned text, they are the way to find which item stopped a document.
            Logger.DefaultLogger.Log("ERPOptimaPlugin: Wywołanie metody DodajDokument.");
            // itemIdx and err are declared outside the try so both catch blocks can still read
            // them. err always names the last position started, for example "poz.nr.3 ABC" for the
            // third product with symbol ABC.
            var itemIdx = 0;
            var err = "";

            try
            {
                // The new header is added to the session's document collection here but stays
                // unsaved. Every later early return leaves it unsaved, because Sesja.Save comes
                // only after the position loop.
                var dokALL = (DokumentyHaMag) Sesja.CreateObject("CDN.DokumentyHaMag");
                var dok = (IDokumentHaMag) dokALL.AddNew();

                // The contractor collection is indexed with a filter expression on Knt_Kod rather
                // than by number, and both branches below use this form.
                var knList = (ICollection) Sesja.CreateObject("CDN.Kontrahenci");
                IKontrahent typKn;
                // These document types are always attached to the placeholder contractor code. All
                // other types look the contractor up by ContractorId, with quotes doubled for the
                // filter string.
                if (newPrivovioDok.DocType == DocumentTypes.RI | newPrivovioDok.DocType == DocumentTypes.PW |
                    newPrivovioDok.DocType == DocumentTypes.FS | newPrivovioDok.DocType == DocumentTypes.ZO |
                    newPrivovioDok.DocType == DocumentTypes.MM)
                    typKn = (IKontrahent) knList[string.Format("Knt_Kod='{0}'", "!NIEOKREŚLONY!")];
                else
                    typKn = (IKontrahent) knList[string.Format("Knt_Kod='{0}'", (newPrivovioDok.ContractorId ?? "").Replace("'", "''"))];


                var formaPlatnosciList = (ICollection) Sesja.CreateObject("CDN.FormyPlatnosci");
                // The payment form is always taken from element 1 of the collection, whatever the
                // document type.
                var typFormPla = (OP_KASBOLib.FormaPlatnosci) formaPlatnosciList[1];

                // Each listed case sets the same four fields: Rodzaj, TypDokumentu, the caller's
                // number as NumerObcy, and Bufor. The number returned to the caller at the end is
                // dok.NumerPelny read after the save, not newPrivovioDok.Number.
                switch (newPrivovioDok.DocType)
                {
                    case DocumentTypes.FZ:
                        // Rodzaj is the type number times 1000, for example 307 -> 307000. Every
                        // case below keeps this pair in step.
                        dok.Rodzaj = 307000; //TypNr*1000
                        dok.TypDokumentu = 307;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.PW:
                        dok.Rodzaj = 303000;
                        dok.TypDokumentu = 303;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    // For MM the ContractorId field carries the target warehouse id. If it is not
                    // a number, TryParse leaves 0 and that becomes the target warehouse.
                    case DocumentTypes.MM:
                        var wewInt = -1;
                        int.TryParse(newPrivovioDok.ContractorId, out wewInt);
                        dok.Rodzaj = 312000; //TypNr*1000
                        dok.TypDokumentu = 312;
                        dok.NumerObcy = newPrivovioDok.Number;
                        // MagazynDocelowyID is set only in this case. The source warehouse comes
                        // from WarehouseId after the switch, as for every other type, so an MM
                        // document carries WarehouseId as its source and the parsed id as its
                        // target.
                        dok.MagazynDocelowyID = wewInt;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.FS:
                        dok.Rodzaj = 317000;
                        dok.TypDokumentu = 317;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.OT:
                        dok.Rodzaj = 302000; //TypNr*1000
                        dok.TypDokumentu = 302;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.RW:
                        dok.Rodzaj = 305000; //TypNr*1000
                        dok.TypDokumentu = 305;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.FR:
                        dok.Rodzaj = 308000; //TypNr*1000
                        dok.TypDokumentu = 308;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.PZ:
                        dok.Rodzaj = 301000; //TypNr*1000
                        dok.TypDokumentu = 301;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.WZ:
                        dok.Rodzaj = 309000;
                        dok.TypDokumentu = 309;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.IS:
                        dok.Rodzaj = 306000; //TypNr*1000
                        dok.TypDokumentu = 306;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.ZO:
                        dok.Rodzaj = 304000; //TypNr*1000
                        dok.TypDokumentu = 304;
                        dok.NumerObcy = newPrivovioDok.Number;
                        dok.Bufor = 1;
                        break;
                    case DocumentTypes.RI:
                        dok.Rodzaj = 311000; //TypNr*1000
                        dok.TypDokumentu = 311;
                        dok.NumerObcy = newPrivovioDok.Number;
                        // RI is the only type saved with Bufor = 0. Every other type is saved
                        // with Bufor = 1.
                        dok.Bufor = 0;
                        break;
                }


                // These header fields are set after the switch, so they apply to every type,
                // including any type the switch does not list. Uwagi is copied as given.
                dok.Uwagi = newPrivovioDok.Uwagi;
                // The document date is the local clock at the moment of the call. No date from
                // newPrivovioDok is used.
                dok.DataDok = DateTime.Now;
                dok.FormaPlatnosci = typFormPla;
                // Podmiot receives whatever the contractor lookup above returned for the chosen
                // code, either the placeholder or the ContractorId match.
                dok.Podmiot = typKn;
                dok.MagazynZrodlowyID = newPrivovioDok.WarehouseId;

                // Count() here is the LINQ form over the same collection whose Count property is
                // read next, so both give the number of products.
                Logger.DefaultLogger.Log("ERPOptimaPlugin: Ilość pozycji=" +
                                         newPrivovioDok.PrivovioProducts.Count());

                // The total is turned into text once, so the progress message in the loop reuses
                // the same string on every pass.
                var ilPoz = newPrivovioDok.PrivovioProducts.Count;
                var sIlPoz = ilPoz.ToString();

                // New positions are appended to the header's Elementy collection in the order of
                // PrivovioProducts.
                var pozycje = dok.Elementy;
                foreach (var np in newPrivovioDok.PrivovioProducts)
                {
                    // itemIdx is raised before any work on the position, so it is 1-based and
                    // already names the current item if anything below throws. For example, with
                    // 10 products and a failure on the third, the catch sees itemIdx 3, which is
                    // below 10, so the item is added to the message.
                    itemIdx++;
                    err = string.Format("poz.nr.{0} {1}", itemIdx, np.Symbol);
                    // Progress text for the caller, in the form "pozycja 3 / 10".
                    DocumentService.CauseInfo2 = string.Format("pozycja {0} / {1}", itemIdx, sIlPoz);
                    // Each position gets a log line of the form "3:ABC" before it is created, so
                    // the log shows the last product reached even when the call fails.
                    Logger.DefaultLogger.Log(string.Format("{0}:{1}", itemIdx, np.Symbol));
                    // The new position is added to the header in memory only. If a later batch
                    // check for this product returns early, this position and all earlier ones
                    // stay unsaved together with the header.
                    var pozycja = (IElementHaMag) pozycje.AddNew();
                    // The position is tied to the product by its code (Symbol), while Kompletuj
                    // later matches follow-up positions to products by EAN.
                    pozycja.TowarKod = np.Symbol;
                    // RI sets the quantity in the unit of measure and leaves the unit unchanged.
                    // Other types set the base quantity and the unit from the product.
                    if (newPrivovioDok.DocType == DocumentTypes.RI)
                        pozycja.IloscJM = Convert.ToDouble(np.Quantity);
                    else
                    {
                        // Quantity is a decimal in the model and is converted to double for the
                        // ERP field in both branches.
                        pozycja.Ilosc = Convert.ToDouble(np.Quantity);
                        pozycja.JM = np.Jm;
                    }
                    // Batch handling runs only when the batch string is longer than one character.
                    // A null, empty or one-character string skips it, and the position keeps its
                    // plain quantity.
                    if (np.Batches != null && np.Batches.Length > 1)
                    {
                        // For "LOT;A1;5|LOT;B2;3" the split gives two entries, "LOT;A1;5" and
                        // "LOT;B2;3". A string without '|' gives a single entry, so listaPartii is
                        // never empty once the split has run.
                        List<string> listaPartii = new List<string>();
                        if (!string.IsNullOrEmpty(np.Batches))
                        {
                            listaPartii = np.Batches.Split('|').ToList();
                        }
                        Logger.DefaultLogger.Log(string.Format("ERPOptimaPlugin: Rozpoczęcie realizacji dostaw produktu {0}", np.Symbol));
                        // UstawDostawy fills the Dostawy collection for this position. Its count
                        // is read only after this call.
                        pozycja.UstawDostawy();
                        // dostawyCOll and liczbaDostaw are read after UstawDostawy and used for
                        // the rest of this position. Deliveries are addressed by zero-based index.
                        var dostawyCOll = pozycja.Dostawy;
                        int liczbaDostaw = pozycja.Dostawy.Count;
                        // When the position has no deliveries, control drops to the message after
                        // this block. That message reports the delivery count and the number of
                        // batch entries, and the call returns failure.
                        if (liczbaDostaw > 0 && listaPartii.Count > 0)
                        {
                            // The four lists are built once per position and reused for every
                            // batch entry. ilosciDostepne is not lowered as entries take stock, so
                            // each entry is measured against each delivery's full available
                            // quantity.
                            List<string> wykonaneWartosci = new List<string>();
                            List<int> ilosciDostepne = new List<int>();
                            List<string> wykonaneNumerPelny = new List<string>();
                            List<int> indyksyTablicy = new List<int>();

                            // The batch string is a '|'-separated list of "feature code;batch
                            // value;quantity" entries. Only the first entry's feature code is used
                            // as the code to search for, so every entry of one product is matched
                            // against that same code. For example, "LOT;A1;5|LOT;B2;3" searches
                            // the feature slots for code "LOT".
                            string[] myToks = listaPartii[0].Split(';');
                            // An entry that starts with ';', such as ";A1;5", gives an empty code
                            // and leads to the empty-code failure further down.
                            string szukanaCecha = myToks.Count() > 0 ? myToks[0] : "";
                            if (!string.IsNullOrEmpty(szukanaCecha))
                            {
                                Logger.DefaultLogger.Log(string.Format("ERPOptimaPlugin: Realizacja dostaw według: {0}", szukanaCecha));
                                // Every delivery is scanned, even after earlier matches, so all
                                // deliveries carrying the searched code end up in the lists in
                                // collection order.
                                for (int i = 0; i < liczbaDostaw; i++)
                                {
                                    var dostawaElem = (IDostawaElem) dostawyCOll[i];
                                    // Feature slots 1 to 10 are checked in order. The first slot
                                    // whose code equals the searched code supplies the batch
                                    // value, and the inner loop then stops. Each delivery
                                    // therefore adds at most one entry to the four parallel lists,
                                    // and a delivery with no matching slot adds none.
                                    for (int c = 1; c < 11; c++)
                                    {
                                        // These values are reset for each slot. A slot whose code
                                        // differs leaves zmiennyBool false and adds nothing.
                                        string wartoscCechy = "";
                                        double iloscDost = 0d;
                                        string numerPelny = "";
                                        int indeIOK = -1;
                                        bool zmiennyBool = false;
                                        // The ten cases differ only in which CechaN_Kod and
                                        // CechaN_Wartosc pair they read. IloscDostepna and
                                        // NumerPelny belong to the delivery, not to the slot, so
                                        // the same quantity and number are recorded whichever slot
                                        // matched.
                                        switch (c)
                                        {
                                            case 1:
                                            {
                                                if (dostawaElem.Cecha1_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha1_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 2:
                                            {
                                                if (dostawaElem.Cecha2_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha2_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 3:
                                            {
                                                if (dostawaElem.Cecha3_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha3_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 4:
                                            {
                                                if (dostawaElem.Cecha4_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha4_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 5:
                                            {
                                                if (dostawaElem.Cecha5_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha5_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 6:
                                            {
                                                if (dostawaElem.Cecha6_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha6_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 7:
                                            {
                                                if (dostawaElem.Cecha7_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha7_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 8:
                                            {
                                                if (dostawaElem.Cecha8_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha8_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 9:
                                            {
                                                if (dostawaElem.Cecha9_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha9_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                            case 10:
                                            {
                                                if (dostawaElem.Cecha10_Kod == szukanaCecha)
                                                {
                                                    wartoscCechy = dostawaElem.Cecha10_Wartosc;
                                                    iloscDost = dostawaElem.IloscDostepna;
                                                    numerPelny = dostawaElem.NumerPelny;
                                                    indeIOK = i;
                                                    zmiennyBool = true;
                                                }
                                                break;
                                            }
                                        }

                                        if (zmiennyBool)
                                        {
                                            // These four lists stay index-aligned. Position k in
                                            // each describes the same matched delivery, and
                                            // indyksyTablicy[k] is that delivery's position in
                                            // dostawyCOll.
                                            wykonaneWartosci.Add(wartoscCechy);
                                            // The available quantity is cast to int, which
                                            // truncates it, so 2.7 available counts as 2. The
                                            // allocation below works only in whole units.
                                            ilosciDostepne.Add((int)iloscDost);
                                            wykonaneNumerPelny.Add(numerPelny);
                                            indyksyTablicy.Add(indeIOK);
                                            break;
                                        }
                                    }
                                }
                                // If no delivery carried the searched code in any slot, this block
                                // is skipped. The message after it then reports the batch as used
                                // up and returns failure.
                                if (wykonaneWartosci.Count > 0)
                                {
                                    //ITERACJE PO PARTIACH
                                    foreach (var itemTmp in listaPartii)
                                    {
                                        // Each entry is split again. Its first token, the feature
                                        // code, is not compared here, because only the first
                                        // entry's code was used to build the lists. For "LOT;A1;5"
                                        // the value is "A1" and the quantity is 5.
                                        string[] myToksx = itemTmp.Split(';');
                                        // A missing value token becomes an empty string. That
                                        // empty string matches any collected delivery whose
                                        // feature value is itself empty.
                                        string szukanaPartiaNR = myToksx.Count() > 1 ? myToksx[1] : "";
                                        // A missing quantity token becomes "0", and an unparsable
                                        // token also leaves 0. Because any positive available
                                        // quantity is >= 0, the first matching delivery is then
                                        // set to 0 and the loop stops.
                                        string szukanaPartiaILOSC = myToksx.Count() > 2 ? myToksx[2] : "0";
                                        int intIloscSZUKANA = 0;
                                        int.TryParse(szukanaPartiaILOSC, out intIloscSZUKANA);
                                        // indeksTanLepszy moves in step with the foreach, so it is
                                        // the position, in the four parallel lists, of the value
                                        // being compared. It is raised for matching and
                                        // non-matching values alike.
                                        int indeksTanLepszy = 0;
                                        // This is a greedy allocation over matching deliveries in
                                        // collection order. Each delivery whose value equals the
                                        // requested batch and still has stock takes as much of the
                                        // remainder as it can. Example: request A1 for 5, with
                                        // deliveries A1:3 and A1:4. The first is set to 3, leaving
                                        // 2; the second has 4 >= 2, so it is set to 2 and the loop
                                        // stops.
                                        foreach (var tmpWart in wykonaneWartosci)
                                        {
                                            if (tmpWart == szukanaPartiaNR && ilosciDostepne[indeksTanLepszy] > 0)
                                            {
                                                if (ilosciDostepne[indeksTanLepszy] >= intIloscSZUKANA)
                                                {
                                                    var dostawaElemXXX =
                                                        (IDostawaElem) dostawyCOll[indyksyTablicy[indeksTanLepszy]];
                                                    // The remaining request fits in this delivery, so
                                                    // only that remainder is assigned to it.
                                                    dostawaElemXXX.Ilosc = intIloscSZUKANA;
                                                    dostawaElemXXX.NumerPelny = wykonaneNumerPelny[indeksTanLepszy];
                                                    // Setting the remainder to zero marks the entry as
                                                    // covered, so the shortage check after the loop
                                                    // passes.
                                                    intIloscSZUKANA = 0;
                                                    break;
                                                }
                                                else
                                                {
                                                    var dostawaElemXXX =
                                                        (IDostawaElem) dostawyCOll[indyksyTablicy[indeksTanLepszy]];
                                                    // This delivery cannot cover the rest, so its whole
                                                    // truncated available quantity is assigned and the
                                                    // remainder shrinks by that amount. For example, a
                                                    // request of 5 against 3 available leaves 2 for the
                                                    // next matching delivery.
                                                    dostawaElemXXX.Ilosc = ilosciDostepne[indeksTanLepszy];
                                                    dostawaElemXXX.NumerPelny = wykonaneNumerPelny[indeksTanLepszy];
                                                    intIloscSZUKANA = intIloscSZUKANA - ilosciDostepne[indeksTanLepszy];
                                                }
                                            }
                                            indeksTanLepszy++;
                                        }
                                        // Any quantity still unassigned means the matching
                                        // deliveries cannot cover this batch entry. The whole call
                                        // then returns failure without saving, so no part of the
                                        // document is written.
                                        if (intIloscSZUKANA > 0)
                                        {
                                            //Jesli ilość przewidziana (jest rozałożona na konkretne partie;;))
                                            //jest niepusta to wyswietlam komunikat(czyli blad blad) i usuwam dostawy
                                            //w przeciwnym wypadku kontynuuję zapisywanie dokumentu
                                            var lepszyKomunikat = string.Format(
                                                "Nie można zrealizować partii: {0} na ilość={1} dla produktu {2}", szukanaPartiaNR,
                                                intIloscSZUKANA, np.Symbol);
                                            // The log line repeats the returned text with a
                                            // prefix, so the failing batch value, the uncovered
                                            // amount and the product symbol appear in both.
                                            Logger.DefaultLogger.Log(
                                                string.Format(
                                                    "ERPOptimaPlugin: Nie można zrealizować partii: {0} na ilość={1} dla produktu: {2}",
                                                    szukanaPartiaNR, intIloscSZUKANA, np.Symbol));
                                            // UsunDostawy is called on this position before every
                                            // failure return in this block, just as on the success
                                            // path.
                                            pozycja.UsunDostawy();
                                            // The failure is returned straight from inside the
                                            // loop without going through the catch blocks, so the
                                            // message carries no "dotyczy:" item suffix.
                                            return new Dictionary<bool, string>
                                                {
                                                    {false, string.Format("{0}", lepszyKomunikat)}
                                                };
                                        }
                                    }

                                    // Reached only when every batch entry was fully covered. The
                                    // delivery assignments are removed again before the next
                                    // position.
                                    pozycja.UsunDostawy();
                                    continue; //kontynuujemy dodawanie dokumentu - wszstko OK
                                }
                                //komunikat lepszy
                                var lepszyKomunikat1 = string.Format("Partia dostwy {0} już się skończyła dla produktu {1}", szukanaCecha, np.Symbol);
                                // Reached when the first entry had a code but no delivery carried
                                // it in any slot. The returned text and the logged text are worded
                                // differently.
                                Logger.DefaultLogger.Log(
                                        string.Format(
                                            "ERPOptimaPlugin: Brak historii dostaw dla produktu {0}", np.Symbol));
                                pozycja.UsunDostawy();
                                return new Dictionary<bool, string>
                                    {
                                        {false, string.Format("{0}", lepszyKomunikat1)}
                                    };
                            }
                            //komunikat lepszy
                            var lepszyKomunikat2 = string.Format(
                                                "Szukana nazwa partii jest pusta dla produktu {0}", np.Symbol);
                            // Reached when the first batch entry's code is empty, for example with
                            // ";A1;5".
                            Logger.DefaultLogger.Log(
                                    string.Format(
                                        "ERPOptimaPlugin: Brak szukanej cechy dostawy dla produktu {0}", np.Symbol));
                            pozycja.UsunDostawy();
                            return new Dictionary<bool, string>
                                {
                                    {false, string.Format("{0}", lepszyKomunikat2)}
                                };
                        }
                        //komunikat lepszy
                        var lepszyKomunikat3 = string.Format(
                                            "Brak możliwości realizacji dostaw; ilość dostaw={0}; ilosć poz.zaznaczonych={1} dla produktu {2}",
                                            liczbaDostaw, listaPartii.Count, np.Symbol);
                        // Reached when UstawDostawy left no deliveries for the position.
                        // listaPartii always has at least one entry, so the zero in this message
                        // is the delivery count.
                        Logger.DefaultLogger.Log(
                                string.Format(
                                            "ERPOptimaPlugin: Brak możliwości realizacji dostaw; ilość dostaw={0}; ilosć poz.zaznaczonych={1} dla produktu {2}",
                                            liczbaDostaw, listaPartii.Count, np.Symbol));
                        pozycja.UsunDostawy();
                        return new Dictionary<bool, string>
                                {
                                    {false, string.Format("{0}", lepszyKomunikat3)}
                                };
                    }
                }

                // Nothing is written to the ERP until this save, so any early return above leaves
                // no document behind.
                Sesja.Save();
                // The result is always a single-entry dictionary: true with the new document
                // number, or false with a message.
                var sukRetDict = new Dictionary<bool, string>
                    {
                       {true, dok.NumerPelny}
                    };

                return sukRetDict;
            }
            catch (AccessViolationException ex)
            {
                var subError = "";
                // The failing item is added only when the exception happened before the last item
                // was counted. An error on the last item, or after the loop, reports the message
                // alone.
                if (itemIdx < newPrivovioDok.PrivovioProducts.Count)
                    subError = "dotyczy:" + err;
                // The message and subError are joined with a space, so a failure without an item
                // suffix ends in a trailing space.
                var accounntErrorDict = new Dictionary<bool, string>
                    {
                       {false, string.Format("{0} {1}", ex.Message, subError)}
                    };

                return accounntErrorDict;
            }
            catch (Exception ex)
            {
                // Every other exception type is handled exactly like the branch above, including
                // the rule for adding the failing item.
                var subError = "";
                if (itemIdx < newPrivovioDok.PrivovioProducts.Count)
                    subError = "dotyczy:" + err;
                var accounntErrorDict = new Dictionary<bool, string>
                    {
                       {false, string.Format("{0} {1}", ex.Message, subError)}
                    };

                return accounntErrorDict;
            }
        }
        //standardowe ::transfer
        public Dictionary<bool, string> DodajAIP(PrivovioDocument newPrivovioDok, int TrN_TrNID,int inwMethod)
        {
            // Builds an inventory sheet attached to the existing header TrN_TrNID and fills one
            // element per product. inwMethod only decides how element failures are treated.
            Logger.DefaultLogger.Log("ERPOptimaPlugin: Wywołanie metody DodajAIP, metoda nr:" + inwMethod);
            try
            {
                // The sheet is created as a new record of the sheet collection. Nothing reaches
                // the ERP before Sesja.Save further down.
                var kol = (PodArkuszInwNagColl)Sesja.CreateObject("CDN.PodArkuszInwNagColl");
                var aip = (IPodArkuszInwNag)kol.AddNew();
                // TrN_TrNID is assigned as given, and this method does not check that such a
                // header exists.
                aip.TrNId = TrN_TrNID;
                // In DelegationToFile mode a failing element is skipped and the rest are still
                // saved. In any other mode the first failure stops the whole call.
                bool isDebugDataMode = inwMethod == (int)InventoryInsertionMode.DelegationToFile;
                bool isAllRight = true;
                int itemCounter = 0;
                // lastItemDescription holds the item most recently started, so after a break it
                // names the element that failed.
                string lastItemDescription = "";
                string iLosc = newPrivovioDok.PrivovioProducts.Count.ToString();
                var pelo = aip.PodArkElementy;
                foreach (var np in newPrivovioDok.PrivovioProducts)
                {
                    // Each element has its own try, so a failure is caught per item here. The
                    // outer catches only see errors raised outside this loop.
                    try
                    {
                        // The counter is raised first, so it is 1-based in both the progress text
                        // and the description.
                        itemCounter++;
                        // The description uses the product Name, while the element itself is keyed
                        // by Symbol.
                        lastItemDescription = string.Format("pozycja nr:{0} :{1}", itemCounter, np.Name);
                        // The progress text uses the same "pozycja n / total" form as
                        // DodajDokument.
                        DocumentService.CauseInfo2 = string.Format("pozycja {0} / {1}", itemCounter, iLosc);
                        var pelement = (IPodArkuszInwElem)pelo.AddNew();
                        pelement.TwrKod = np.Symbol;
                        // The decimal quantity is cast explicitly to double for the element.
                        pelement.Ilosc = (double)np.Quantity;
                    }
                    catch
                    {
                        // Outside debug mode the first failing item aborts the call before the
                        // save, and lastItemDescription names that item.
                        if (!isDebugDataMode)
                        {
                            isAllRight = false;
                            break;
                        }
                    }
                }

                // Returning here skips Sesja.Save, so a partly filled sheet is never stored.
                if (!isAllRight)
                {
                    return new Dictionary<bool, string>
                    {
                        {false, lastItemDescription}
                    };
                }

                // Reached when every element succeeded, or in DelegationToFile mode whether or not
                // some elements failed.
                Sesja.Save();


                // NumerNr is read after the save and returned with the "AIP nr." prefix.
                var sukRetDict = new Dictionary<bool, string>
                    {
                       {true, "AIP nr." + aip.NumerNr}
                    };

                return sukRetDict;
            }
               
            catch (AccessViolationException ex)
            {

                // Errors from creating the sheet, attaching it or saving it land here or in the
                // next catch. Only the message is returned, with no item name.
                var accounntErrorDict = new Dictionary<bool, string>
                    {
                       {false, ex.Message}
                    };

                return accounntErrorDict;
            }
            catch (Exception ex)
            {

                var accounntErrorDict = new Dictionary<bool, string>
                    {
                       {false, ex.Message}
                    };

                return accounntErrorDict;
            }
        }




        //Kompletuj standardowe
        public Dictionary<bool, string> Kompletuj(PrivovioDocument completePrivovioDok)
        {
            // Completes an existing ERP document found by its full number. The document is
            // aggregated into a follow-up of another type. The follow-up can then be corrected
            // down to the input quantities and have deliveries assigned by batch, and a history
            // entry is recorded.
            Logger.DefaultLogger.Log("ERPOptimaPlugin: Wywołanie metody Kompletuj.");

            // RI and IZ are refused before any ERP access.
            if (completePrivovioDok.DocType == DocumentTypes.RI || completePrivovioDok.DocType == DocumentTypes.IZ)
            {
                // The refusal message names the document type and is returned before the try,
                // without touching the session.
                return new Dictionary<bool, string>
                {
                    {
                        false,
                        string.Format("Dokument typu {0} nie podlega realizacji.",
                            completePrivovioDok.DocType)
                    }
                };
            }

            try
            {
                // Every query in this method runs on the session's connection object.
                var conn = Sesja.Connection;
                // This single recordset is reused for every query in the method. Each Open must
                // follow the Close of the previous query, which is why every block below closes it
                // before the next lookup.
                var rs1 = new RecordsetClass();

                // The number may match several headers, so only the newest id is taken. Quotes are
                // doubled for the SQL literal.
                var sqlStr =
                    string.Format(
                        "select top 1 TrN_TrNId as ID from cdn.TraNag where TrN_NumerPelny='{0}' order by TrN_TrNId desc ",
                        (completePrivovioDok.Number ?? "").Replace("'", "''"));
                // The open recordset is passed to AgregujDokumenty below. It must stay open until
                // after the save.
                rs1.Open(sqlStr, conn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 1);
                // A static cursor is used so that RecordCount holds the real row count. When no
                // header has this number, the call ends with a message and nothing is saved.
                if (rs1.RecordCount == 0)
                {
                    return new Dictionary<bool, string>
                        {
                            {false, string.Format("Brak dokumentu nr: {0}", completePrivovioDok.Number)}
                        };
                }

                // The id is kept as an object and formatted straight into the later SQL strings.
                object trn_trnid = rs1.Fields[0].Value;

                // This service object performs the aggregation in the cases below.
                var obj = (SerwisHaMag) Sesja.CreateObject("Cdn.SerwisHaMag");


                // Types not named in the switch call no aggregation, yet the save, the lookups and
                // the success message still run with targetName left empty.
                var isPartialComplation = false;
                var targetName = "";
                switch (completePrivovioDok.DocType)
                {
                    case DocumentTypes.FZ:
                        // The arguments are the source type, the recordset of source ids, the
                        // warehouse and the target type.
                        obj.AgregujDokumenty(307, rs1, completePrivovioDok.WarehouseId, 301, null);
                        // targetName is only a label for the returned text and the history entry.
                        // It is set separately from the numeric target type passed to
                        // AgregujDokumenty.
                        targetName = "FZ";
                        break;
                    case DocumentTypes.OT:
                        obj.AgregujDokumenty(302, rs1, completePrivovioDok.WarehouseId, 306, null);
                        targetName = "WZ";
                        break;
                    case DocumentTypes.RW:
                        obj.AgregujDokumenty(305, rs1, completePrivovioDok.WarehouseId, 306, null);
                        targetName = "WZ";
                        break;
                    case DocumentTypes.FR:
                        obj.AgregujDokumenty(308, rs1, completePrivovioDok.WarehouseId, 306, null);
                        targetName = "WZ";
                        // Partial correction is turned on only for FR and WZ, and only when the
                        // input was built as CompleteCloneWithBatches. Every other combination
                        // completes in one step.
                        isPartialComplation =
                            (completePrivovioDok.ContentDocType == ContentDocumentType.CompleteCloneWithBatches);
                        break;
                    case DocumentTypes.PZ:
                        obj.AgregujDokumenty(301, rs1, completePrivovioDok.WarehouseId, 307, null);
                        targetName = "PZ";
                        break;
                    case DocumentTypes.WZ:
                        obj.AgregujDokumenty(309, rs1, completePrivovioDok.WarehouseId, 307, null);
                        targetName = "PZ";
                        isPartialComplation =
                            (completePrivovioDok.ContentDocType == ContentDocumentType.CompleteCloneWithBatches);
                        break;
                    case DocumentTypes.IS:
                        obj.AgregujDokumenty(306, rs1, completePrivovioDok.WarehouseId, 302, null);
                        targetName = "FS";
                        break;
                }
                // This save writes the aggregation result. The later correction and batch steps
                // each save again on their own.
                Sesja.Save();
                // Closing frees the recordset for the follow-up lookups, which reopen it.
                rs1.Close();

                // rType and addInfo keep these defaults unless the partial path below lowers at
                // least one quantity. Both values flow into the history entry and the final
                // message.
                var rType = "jednostopniowa";
                var addInfo = "";
                if (isPartialComplation)//kompletacja cząstkowa
                {
                    // A fixed two-second wait comes before the follow-up document is read back.
                    Thread.Sleep(2000);

                    Logger.DefaultLogger.Log(string.Format("Proces kompletacji częściowej privovio doc: {0}", completePrivovioDok.Number));
                    // For FR the follow-up is the newest header whose TrN_FaId points at the
                    // source. For the other types it is the header the source's own TrN_FaId
                    // points at.
                    string sqlStr1 = completePrivovioDok.DocType == DocumentTypes.FR
                        ? string.Format(
                            "select top 1 TrN_TrNId as ID from cdn.TraNag where TrN_FaId={0} order by TrN_TrNId desc ",
                            trn_trnid)
                        : string.Format(
                            "select top 1 TrN_FaId as ID from cdn.TraNag where TrN_TrNId={0} order by TrN_TrNId desc ",
                            trn_trnid);

                    // After reopening, the recordset holds either one follow-up id or no row.
                    rs1.Open(sqlStr1, conn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 1);
                    // Without a follow-up row nothing is corrected, and the completion stays
                    // reported as single-step.
                    if (rs1.RecordCount > 0)
                    {
                        object trn_trnid2 = rs1.Fields[0].Value;
                        var dokALL = (DokumentyHaMag)Sesja.CreateObject("CDN.DokumentyHaMag");
                        // The follow-up document is loaded by indexing the collection with a
                        // TrN_TrNId filter, the same form used for the contractor lookup in
                        // DodajDokument.
                        var erpDok = (IDokumentHaMag)dokALL[string.Format("TrN_TrNId={0}", trn_trnid2)];

                        // The follow-up number is read only for the log line that follows.
                        var erpNumer = erpDok.NumerPelny;
                        Logger.DefaultLogger.Log(string.Format("Proces kompletacji częściowej erp doc: {0}",
                            erpNumer));

                        // Set as soon as any quantity is lowered. It decides whether this step
                        // saves and how the completion is reported.
                        var czyZmodyfikowanoNovDoku = false;
                        // klucze and listaZawartoscPoz are parallel lists: the element to delete
                        // and its name for the log share an index.
                        List<object> klucze = new List<object>();
                        List<string> listaZawartoscPoz = new List<string>();
                        foreach (var element in erpDok.Elementy)
                        {
                            var elementHaMag = (IElementHaMag)element;
                            // str builds one log line per position, with the ERP quantity shown to
                            // two decimals, and is extended below with the outcome.
                            var str = string.Format("pozycja: {0} {1} {2}", elementHaMag.TowarNazwa, elementHaMag.TowarEAN,
                                                    elementHaMag.Ilosc.ToString("0.00"));
                            // Positions are matched to input products by EAN, and the first
                            // product with that barcode wins.
                            var onp =
                                completePrivovioDok.PrivovioProducts.Find(
                                    i => i.Barcode == elementHaMag.TowarEAN);

                            if (onp != null)
                            {
                                // Quantities are only ever lowered, never raised. A position
                                // lowered to exactly 0 is collected for deletion.
                                if (onp.Quantity < (decimal)elementHaMag.Ilosc)
                                {
                                    // For example, with an ERP quantity of 5.00, an input of 3
                                    // gives Ilosc 3 and a log line ending " na 3.00". An input of
                                    // 5 or 7 leaves the position as it is. An input of 0 sets 0
                                    // and queues the position for deletion.
                                    elementHaMag.Ilosc = (double)onp.Quantity;
                                    str += string.Format(" na {0}", onp.Quantity.ToString("0.00"));
                                    czyZmodyfikowanoNovDoku = true;

                                    // Only a position that was lowered can reach zero here,
                                    // because the comparison above requires the input to be
                                    // smaller than the ERP quantity.
                                    if (onp.Quantity == (decimal)0)
                                    {
                                        klucze.Add(element);
                                        listaZawartoscPoz.Add(elementHaMag.TowarNazwa);
                                    }
                                }
                                else
                                    str += " bez korekty (rozliczenie pełne)";
                            }
                            else
                                str += " brak w privovioDoc";

                            Logger.DefaultLogger.Log(str);
                        }
                        //usuwanie zerowych pozycji
                        int indeksLezy = 0;
                        // Deletion happens after the enumeration so that the collection is not
                        // changed while it is being iterated.
                        foreach (var kluczDoUsuniecia in klucze)
                        {
                            // Each element is deleted using the object collected during the scan.
                            erpDok.Elementy.Delete(kluczDoUsuniecia);
                            Logger.DefaultLogger.Log(string.Format("Usunięto zerową pozycję: {0}", listaZawartoscPoz[indeksLezy]));
                            indeksLezy++;
                        }


                        // The session is saved, and the completion is reported as multi-step, only
                        // when at least one quantity was lowered.
                        if (czyZmodyfikowanoNovDoku)
                        {
                            // This save writes both the lowered quantities and the deletions.
                            Sesja.Save();
                            addInfo = "częściowo";
                            rType = "wielostopniowa";
                        }
                    }

                    // The recordset is closed here whether or not a row was found, which leaves it
                    // free for the batch lookup.
                    rs1.Close();
                }

                // Batch assignment on the follow-up document runs when any product carries a
                // non-empty batch string.
                if (completePrivovioDok.PrivovioProducts.Any(n => !string.IsNullOrEmpty(n.Batches)))
                {
                    // The same fixed wait comes before this second read of the follow-up.
                    Thread.Sleep(2000);

                    Logger.DefaultLogger.Log(string.Format("Proces rozliczenia dostaw partii privovio dok: {0}", completePrivovioDok.Number));
                        // The follow-up is looked up with the same query as in the partial path,
                        // so both steps work on the same follow-up header.
                        string sqlStr2 = completePrivovioDok.DocType == DocumentTypes.FR ?
                        string.Format("select top 1 TrN_TrNId as ID from cdn.TraNag where TrN_FaId={0} order by TrN_TrNId desc ", trn_trnid)
                        :
                        string.Format("select top 1 TrN_FaId as ID from cdn.TraNag where TrN_TrNId={0} order by TrN_TrNId desc ", trn_trnid);

                    rs1.Open(sqlStr2, conn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 1);
                    if (rs1.RecordCount > 0)
                    {
                        object trn_trnid2 = rs1.Fields[0].Value;
                        var dokALL = (DokumentyHaMag)Sesja.CreateObject("CDN.DokumentyHaMag");
                        // The document is loaded again from a new collection object instead of
                        // reusing the one from the partial path.
                        var erpDok = (IDokumentHaMag)dokALL[string.Format("TrN_TrNId={0}", trn_trnid2)];

                        var erpNumer = erpDok.NumerPelny;
                        Logger.DefaultLogger.Log(string.Format("Proces rozliczenia dostaw partii erp dok: {0}",
                            erpNumer));

                        var czyZrealizowanoDostawy = false;
                        // Every position of the follow-up is visited. A position whose EAN matches
                        // no input product, or whose product has a batch string shorter than two
                        // characters, is left untouched.
                        foreach (var dostawa in erpDok.Elementy)
                        {
                            var elementHaMag = (IElementHaMag)dostawa;
                            // Matching is by EAN, and the first product with that barcode wins, as
                            // in the partial path.
                            var onp =
                                completePrivovioDok.PrivovioProducts.Find(
                                    i => i.Barcode == elementHaMag.TowarEAN);
                            // The same batch parsing, matching and greedy allocation as in
                            // DodajDokument are used here. Failures are only logged, and the
                            // completion still succeeds.
                            if (onp != null && onp.Batches != null && onp.Batches.Length > 1)
                            {
                                List<string> listaPartii = new List<string>();
                                if (!string.IsNullOrEmpty(onp.Batches))
                                {
                                    // The split works as in DodajDokument, with one entry per
                                    // '|'-separated part.
                                    listaPartii = onp.Batches.Split('|').ToList();
                                }
                                Logger.DefaultLogger.Log(
                                    string.Format("ERPOptimaPlugin: Rozpoczęcie realizacji dostaw produktu {0}", onp.Symbol));
                                // Deliveries are prepared on the follow-up position itself before
                                // they are counted.
                                elementHaMag.UstawDostawy();
                                var dostawyCOll = elementHaMag.Dostawy;
                                int liczbaDostaw = elementHaMag.Dostawy.Count;
                                // When the position has no deliveries, the else branch further
                                // down only logs the two counts.
                                if (liczbaDostaw > 0 && listaPartii.Count > 0)
                                {
                                    // These four lists follow the same alignment rule as in
                                    // DodajDokument, and the available quantities are again
                                    // truncated to whole units.
                                    List<string> wykonaneWartosci = new List<string>();
                                    List<int>ilosciDostepne=new List<int>();
                                    List<string> wykonaneNumerPelny = new List<string>();
                                    List<int> indyksyTablicy=new List<int>();
                                
                                    string[] myToks = listaPartii[0].Split(';');
                                    // Only the first entry's feature code is searched, as in
                                    // DodajDokument.
                                    string szukanaCecha = myToks.Count() > 0 ? myToks[0] : "";
                                    if (!string.IsNullOrEmpty(szukanaCecha))
                                    {
                                        Logger.DefaultLogger.Log(
                                        string.Format("ERPOptimaPlugin: Realizacja dostaw według: {0}", szukanaCecha));
                                        for (int i = 0; i < liczbaDostaw; i++)
                                        {
                                            var dostawaElem = (IDostawaElem)dostawyCOll[i];
                                            // Slots 1 to 10 are tried in order, and the first
                                            // matching slot ends the scan for this delivery.
                                            for (int c = 1; c < 11; c++)
                                            {
                                                string wartoscCechy = "";
                                                double iloscDost=0d;
                                                string numerPelny = "";
                                                int indeIOK=-1;
                                                bool zmiennyBool = false;
                                                switch (c)
                                                {
                                                    case 1:
                                                        {
                                                            if (dostawaElem.Cecha1_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha1_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 2:
                                                        {
                                                            if (dostawaElem.Cecha2_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha2_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 3:
                                                        {
                                                            if (dostawaElem.Cecha3_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha3_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 4:
                                                        {
                                                            if (dostawaElem.Cecha4_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha4_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 5:
                                                        {
                                                            if (dostawaElem.Cecha5_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha5_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 6:
                                                        {
                                                            if (dostawaElem.Cecha6_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha6_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 7:
                                                        {
                                                            if (dostawaElem.Cecha7_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha7_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 8:
                                                        {
                                                            if (dostawaElem.Cecha8_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha8_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 9:
                                                        {
                                                            if (dostawaElem.Cecha9_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha9_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                    case 10:
                                                        {
                                                            if (dostawaElem.Cecha10_Kod == szukanaCecha)
                                                            {
                                                                wartoscCechy = dostawaElem.Cecha10_Wartosc;
                                                                iloscDost = dostawaElem.IloscDostepna;
                                                                numerPelny = dostawaElem.NumerPelny;
                                                                indeIOK = i;
                                                                zmiennyBool = true;
                                                            }
                                                            break;
                                                        }
                                                }

                                                if (zmiennyBool)
                                                {
                                                    // As in DodajDokument, index k in all four lists
                                                    // describes the same matched delivery.
                                                    wykonaneWartosci.Add(wartoscCechy);
                                                    ilosciDostepne.Add((int)iloscDost);
                                                    wykonaneNumerPelny.Add(numerPelny);
                                                    indyksyTablicy.Add(indeIOK);
                                                    break;
                                                }
                                            }
                                        }
                                        // If any delivery matched, every batch entry is allocated
                                        // greedily. Otherwise control falls to the no-history log
                                        // below.
                                        if (wykonaneWartosci.Count > 0)
                                        {
                                            //ITERACJE PO PARTIACH
                                            foreach (var itemTmp in listaPartii)
                                            {
                                                string[] myToksx = itemTmp.Split(';');
                                                string szukanaPartiaNR = myToksx.Count() > 1 ? myToksx[1] : "";
                                                // Missing or unparsable quantities count as 0, as in
                                                // DodajDokument.
                                                string szukanaPartiaILOSC = myToksx.Count() > 2 ? myToksx[2] : "0";
                                                int intIloscSZUKANA = 0;
                                                int.TryParse(szukanaPartiaILOSC, out intIloscSZUKANA);
                                                // This is the index into the parallel lists, raised
                                                // for every value compared.
                                                int indeksTanLepszy = 0;
                                                foreach (var tmpWart in wykonaneWartosci)
                                                {
                                                    // A delivery qualifies when its value equals the
                                                    // entry's batch value and its truncated stock is
                                                    // above zero.
                                                    if (tmpWart == szukanaPartiaNR && ilosciDostepne[indeksTanLepszy] > 0)
                                                    {
                                                        // This flag is set as soon as any matching delivery
                                                        // with stock is found, even if the request is later
                                                        // only partly covered.
                                                        czyZrealizowanoDostawy = true;
                                                        if (ilosciDostepne[indeksTanLepszy] >= intIloscSZUKANA)
                                                        {

                                                            var dostawaElemXXX =
                                                                (IDostawaElem)dostawyCOll[indyksyTablicy[indeksTanLepszy]];
                                                            // Only the remainder is assigned to this delivery,
                                                            // and the entry counts as covered.
                                                            dostawaElemXXX.Ilosc = intIloscSZUKANA;
                                                            dostawaElemXXX.NumerPelny = wykonaneNumerPelny[indeksTanLepszy];
                                                            intIloscSZUKANA = 0;
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            var dostawaElemXXX =
                                                               (IDostawaElem)dostawyCOll[indyksyTablicy[indeksTanLepszy]];
                                                            dostawaElemXXX.Ilosc = ilosciDostepne[indeksTanLepszy];
                                                            dostawaElemXXX.NumerPelny = wykonaneNumerPelny[indeksTanLepszy];
                                                            // The whole available quantity is taken, and the
                                                            // rest of the request moves on to the next matching
                                                            // delivery.
                                                            intIloscSZUKANA = intIloscSZUKANA - ilosciDostepne[indeksTanLepszy];
                                                        }

                                                    }
                                                    indeksTanLepszy++;
                                                }
                                                // Unlike in DodajDokument, a shortage here does not
                                                // end the call. It is logged, the position's
                                                // deliveries are cleared, and the loop goes on with
                                                // the next batch entry.
                                                if (intIloscSZUKANA > 0)
                                                {
                                                    //Jesli ilość przewidziana (jest rozałożona na konkretne partie;;))
                                                    //jest niepusta to wyswietlam komunikat(czyli blad blad) i usuwam dostawy
                                                    //w przeciwnym wypadku kontynuuję zapisywanie dokumentu
                                                    var lepszyKomunikat =
                                                        string.Format(
                                                            "Nie można zrealizować partii: {0} na ilość={1} dla produktu {2}",
                                                            szukanaPartiaNR,
                                                            intIloscSZUKANA, onp.Symbol);
                                                    Logger.DefaultLogger.Log(
                                                        string.Format(
                                                            "ERPOptimaPlugin: Nie można zrealizować partii: {0} na ilość={1} dla produktu: {2}",
                                                            szukanaPartiaNR, intIloscSZUKANA, onp.Symbol));
                                                    elementHaMag.UsunDostawy();
                                                }
                                            
                                            }

                                            // After all entries, the assignments are cleared and
                                            // continue moves on to the next position, skipping the
                                            // clear at the end of the outer branch.
                                            elementHaMag.UsunDostawy();
                                            continue; //kontynuujemy dodawanie dokumentu - wszstko OK
                                        }
                                        //komunikat lepszy
                                        var lepszyKomunikat1 =
                                            string.Format("Partia dostwy {0} już się skończyła dla produktu {1}", szukanaCecha,
                                                onp.Symbol);
                                        // No delivery carried the searched code. The problem is
                                        // logged and the position's deliveries are cleared, but
                                        // the loop continues.
                                        Logger.DefaultLogger.Log(
                                            string.Format(
                                                "ERPOptimaPlugin: Brak historii dostaw dla produktu {0}", onp.Symbol));
                                        elementHaMag.UsunDostawy();
                                    }
                                    else
                                    {
                                        //komunikat lepszy
                                        var lepszyKomunikat1 =
                                            string.Format("Szukana nazwa partii jest pusta dla produktu {0}", onp.Symbol);
                                        // An empty feature code is only logged here, and the loop
                                        // goes on.
                                        Logger.DefaultLogger.Log(
                                            string.Format(
                                                "ERPOptimaPlugin: Brak szukanej cechy dostawy dla produktu {0}", onp.Symbol));
                                        elementHaMag.UsunDostawy();
                                    }
                                }
                                else
                                {
                                    //komunikat lepszy
                                    var lepszyKomunikat2 =
                                        string.Format(
                                            "Brak możliwości realizacji dostaw; ilość dostaw={0}; ilosć poz.zaznaczonych={1} dla produktu {2}",
                                            liczbaDostaw, listaPartii.Count, onp.Symbol);
                                    // The position has no deliveries, so both counts are logged
                                    // and the loop moves on.
                                    Logger.DefaultLogger.Log(
                                        string.Format(
                                            "ERPOptimaPlugin: Brak możliwości realizacji dostaw; ilość dostaw={0}; ilosć poz.zaznaczonych={1} dla produktu {2}",
                                            liczbaDostaw, listaPartii.Count, onp.Symbol));
                                    elementHaMag.UsunDostawy();
                                }
                                // Reached after any of the failure branches above, because the
                                // successful branch leaves earlier through continue.
                                elementHaMag.UsunDostawy();
                            }
                        }

                        // The session is saved only when at least one batch was matched.
                        if (czyZrealizowanoDostawy)
                        {
                            Sesja.Save();
                        }
                    }

                    // The recordset is closed whether or not the follow-up was found.
                    rs1.Close();

                }


                // lastErpDoc always receives one of the two queries below, so the later Open
                // always runs.
                var lastErpDoc = "";
                // The FR lookup mirrors the direction used above; the other types follow TrN_FaId
                // from the source.
                if (completePrivovioDok.DocType == DocumentTypes.FR)
                {
                    //korekta(wariant3)
                    lastErpDoc = string.Format(
                    "select top 1 TrN_NumerPelny from cdn.TraNag where TrN_FaId='{0}' order by TrN_TrNId desc ",
                    trn_trnid);
                }
                else
                {
                    //wariant1 i 2-taki sam komunikat
                    lastErpDoc =
                    string.Format(
                        "select top 1 TrN_NumerPelny from cdn.TraNag where TrN_TrNId=(select top 1 TrN_FaId from cdn.TraNag where TrN_TrNId={0} order by TrN_TrNId desc) order by TrN_TrNId desc",
                        trn_trnid);
                }

                string erpDocNum = "";
                if (lastErpDoc != "")
                {
                    // This last query reads only the follow-up's full number, which is used for
                    // the message and the history entry.
                    rs1.Open(lastErpDoc, conn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 1);

                    // An empty number is reported when no follow-up document is found.
                    if (rs1.RecordCount > 0)
                        erpDocNum = rs1.Fields[0].Value.ToString();
                    else
                        erpDocNum = "";

                    rs1.Close();
                }

                // Writing the history is best effort. Any failure here is swallowed, so it cannot
                // turn a completed ERP operation into an error.
                try
                {
                    // The history is written only when PrivovioSerwisDBContext reports a
                    // connection. Otherwise this step is skipped without any message.
                    if (PrivovioSerwisDBContext.IsConnectionAvail)
                    {
                        // The context is disposed at the end of the using block, even if the call
                        // inside throws.
                        using (var cntx = new POCOScenario())
                        {
                            // The entry holds the source number, a "target:number" pair such as
                            // "PZ:PZ 5", the step kind from rType and two empty strings.
                            cntx.AddDocumentsCompletionHistory(completePrivovioDok.Number,
                                string.Format("{0}:{1}", targetName, erpDocNum),
                                rType, "", "");
                        }
                    }
                }
                catch
                {
                }
                // For example, a partial WZ completion gives "Zrealizowano częściowo <number> do
                // PZ: <follow-up>". A single-step completion has an empty addInfo, which leaves a
                // double space after the first word.
                return new Dictionary<bool, string>
                    {
                        {
                            true,
                            string.Format("Zrealizowano {0} {1} do {2}: {3}", addInfo,
                                completePrivovioDok.Number, targetName, erpDocNum)
                        }
                    };
            }
            catch (AccessViolationException ex)
            {
                // Errors anywhere in the try, including the SQL, the aggregation and the saves,
                // end here or in the next catch with only the message text. Unlike DodajDokument,
                // no item suffix is added.
                var authErrorDict = new Dictionary<bool, string>
                {
                    {false, ex.Message}
                };

                return authErrorDict;
            }
            catch (Exception ex)
            {

                var attribErrorDict = new Dictionary<bool, string>
                {
                    {false, ex.Message}
                };

                return attribErrorDict;
            }
        }


    }
}
