/*
 * Builds an EDI object for one document. It first remaps the document's type, changing it on the
 * passed document itself. From the result it picks a net, gross or caller-given price mode. It
 * then turns each product into a Linia with text-formatted amounts, while summing the document
 * value and the net and VAT totals per rate. The rate totals become Stawka entries and the type
 * selects the TypDok code. For the NIEC client, lines with the same code are then merged, and each
 * original line becomes a Partia.
 */
using Privovio.CommonLib;
using static Privovio.CommonLib.Logger;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Privovio.PCMarketPlugin
{
    public class ConvertToEdi
    {
        /// <summary>
        /// Returns null after logging when any step throws, so callers must check for null. A
        /// product with a null Name, or for NIEC a null Barcode, is enough to make it throw. For
        /// shifts and RW receipts, cenyINW is the price mode, and only the exact text "BRUTTO"
        /// makes their prices gross.
        /// </summary>
        public EDI getEdi(PrivovioDocument doc, string warehouseName, bool noAddNrToEdiFile, Client client, string cenyINW)
        {
            // Used only to parse the quantities merged for NIEC, which were written with '.' as
            // the separator.
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            try
            {
                // With a Zal_BRUTTO_VAT content type six types are mapped, e.g. WZ to Sprzedaż;
                // otherwise only KorektaSprzedaży is mapped, to Sprzedaż. Each case applies once,
                // so a mapped type is not mapped again. The new type is written to doc, so the
                // caller sees it after return, even when null is returned.
                if (doc.ContentDocType == ContentDocumentType.Zal_BRUTTO_VAT || doc.ContentDocType == ContentDocumentType.Zal_BRUTTO_VAT_WEW)
                    switch (doc.DocType)
                    {
                        case DocumentTypes.WZ:
                            doc.DocType = DocumentTypes.Sprzedaż;
                            break;
                        case DocumentTypes.Zam_odbiorcyBRUTTO:
                            doc.DocType = DocumentTypes.KorektaSprzedaży;
                            break;
                        case DocumentTypes.SprzedażBRUTTO:
                            doc.DocType = DocumentTypes.KorektaPrzyjęciaBRUTTO;
                            break;
                        case DocumentTypes.PrzyjęcieZPartii:
                            doc.DocType = DocumentTypes.Sprzedaż;
                            break;
                        case DocumentTypes.PrzyjecieTowaruRw:
                            doc.DocType = DocumentTypes.KorektaPrzyjęcia;
                            break;
                        case DocumentTypes.KorektaPrzyjęcia:
                            doc.DocType = DocumentTypes.Sprzedaż;
                            break;
                        default:
                            break;
                    }
                else if (doc.DocType == DocumentTypes.KorektaSprzedaży)
                    doc.DocType = DocumentTypes.Sprzedaż;

                // The price mode chooses the n/b price prefix for some types and decides whether
                // prices are converted to net before the rate totals. Types not listed keep NETTO.
                string wartoscToStringOdbiorca = "NETTO";
                switch (doc.DocType)
                {
                    case DocumentTypes.Sprzedaż:
                    case DocumentTypes.KorektaSprzedaży:
                    case DocumentTypes.PrzyjęcieZamRealizacja: // PRZYJĘCIE ZAMÓWIENIA DO REALIZACJI
                    case DocumentTypes.WZ: // WZ
                    case DocumentTypes.KorektaPrzyjęcia: // KOREKTA PRZYJĘCIA NETTO
                        wartoscToStringOdbiorca = "NETTO";
                        break;
                    case DocumentTypes.Przesunięcie: // PRZESUNIĘCIE
                    case DocumentTypes.PrzyjecieTowaruRw: // PRZYJĘCIE NA RW
                        wartoscToStringOdbiorca = cenyINW;
                        break;
                    case DocumentTypes.SprzedażBRUTTO: // SPRZEDAŻ BRUTTO
                    case DocumentTypes.KorektaSprzedażyBRUTTO: // KOREKTA SPRZEDAŻY BRUTTO
                    case DocumentTypes.Zam_odbiorcyBRUTTO: // ZAMÓWIENIE OD ODBIORCY BRUTTO
                    case DocumentTypes.PrzyjęcieZPartii: // PRZYJĘCIE ZE ZMIANĄ CEN
                    case DocumentTypes.KorektaPrzyjęciaBRUTTO: // KOREKTA PRZYJĘCIA BRUTTO
                        wartoscToStringOdbiorca = "BRUTTO";
                        break;
                    default:
                        break;
                }

                List<Linia> listaLinii = new List<Linia>();
                List<Stawka> listaStawek = new List<Stawka>();

                //wartość dla stawek
                List<Tuple<string, decimal, decimal>> listaStawekTuple = new List<Tuple<string, decimal, decimal>>();

                // Reset inside the loop, but always to doc.DocType, so after the loop it holds the
                // remapped type even when there are no products.
                DocumentTypes typEDIdoc = doc.DocType;

                // Sums Price times Quantity as given, with no net or gross conversion; for
                // PrzyjęcieZPartii it uses Price, not NewPrice.
                decimal wartoscDokumentu = 0.0m;

                foreach (var itm in doc.PrivovioProducts)
                {
                    Linia linia = new Linia();

                    //Konwersja do CP852
                    var enc = Encoding.GetEncoding("CP852");
                    // Round-trips the name through code page 852, so characters that page can't
                    // hold are replaced; a null Name throws here.
                    byte[] unicodeBytes = Encoding.Unicode.GetBytes(itm.Name);
                    byte[] cp852Bytes = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding("CP852"), unicodeBytes);
                    linia.Nazwa = enc.GetString(cp852Bytes);

                    //ilość
                    string ilosc = itm.Quantity.ToString("0.00").Replace(',', '.');
                    // Every amount here is formatted with the current culture and then has any
                    // comma turned into a dot; under a comma culture 2.5 gives "2,50" and then
                    // "2.50".
                    linia.Ilosc = ilosc;

                    //JM
                    linia.Jm = itm.Jm;

                    //Kod
                    linia.Kod = itm.Barcode;

                    // The NIEC client (customization 657008) gets only the first 7 characters of a longer
                    // barcode as its code, and the full barcode is kept in PKWiU for the batch entries.
                    if (client == Client.NIEC && itm.Barcode.Length > 7)
                    {
                        linia.Kod = itm.Barcode.Substring(0, 7);
                        linia.PKWiU = itm.Barcode;
                    }

                    //Stawka VAT
                    if (itm.Vat != -1)
                    {
                        // Only the integer part is kept, e.g. 23 gives "23" and 8.5 would give
                        // "8". With -1, Vat stays empty and reads "{}".
                        linia.Vat = ((int)itm.Vat).ToString();
                    }

                    //WARTOŚĆ DOKUMENTU
                    wartoscDokumentu += itm.Price * itm.Quantity;

                    typEDIdoc = doc.DocType;
                    // Types not listed here leave Cena empty. PrzyjęcieZPartii and the gross types
                    // also fill CenaSp: from NewPrice/Price, PriceSp, or Price again for
                    // KorektaPrzyjęciaBRUTTO.
                    switch (typEDIdoc)
                    {
                        case DocumentTypes.Sprzedaż:
                        case DocumentTypes.KorektaSprzedaży:
                        case DocumentTypes.KorektaPrzyjęcia: // KOREKTA PRZYJĘCIA NETTO
                            linia.Cena = "n" + itm.Price.ToString("0.00").Replace(',', '.');
                            break;
                        case DocumentTypes.PrzyjęcieZamRealizacja: // PRZYJĘCIE ZAMÓWIENIA DO REALIZACJI
                        case DocumentTypes.Przesunięcie: // PRZESUNIĘCIE
                        case DocumentTypes.WZ: // WZ
                        case DocumentTypes.PrzyjecieTowaruRw: // PRZYJĘCIE NA RW
                            // WZ and PrzyjęcieZamRealizacja are always NETTO, so only shifts and
                            // RW receipts can get "b" here, through cenyINW.
                            if (wartoscToStringOdbiorca == "BRUTTO")
                            {
                                linia.Cena = "b" + itm.Price.ToString("0.00").Replace(',', '.');
                            }
                            else
                            {
                                linia.Cena = "n" + itm.Price.ToString("0.00").Replace(',', '.');
                            }
                            break;
                        case DocumentTypes.PrzyjęcieZPartii: // PRZYJĘCIE ZE ZMIANĄ CEN
                            linia.Cena = "b" + itm.NewPrice.ToString("0.00").Replace(',', '.');
                            linia.CenaSp = "b" + itm.Price.ToString("0.00").Replace(',', '.');
                            break;
                        case DocumentTypes.SprzedażBRUTTO: // SPRZEDAŻ BRUTTO
                        case DocumentTypes.KorektaSprzedażyBRUTTO: // KOREKTA SPRZEDAŻY BRUTTO
                        case DocumentTypes.Zam_odbiorcyBRUTTO: // ZAMÓWIENIE OD ODBIORCY BRUTTO
                            linia.Cena = "b" + itm.Price.ToString("0.00").Replace(',', '.');
                            linia.CenaSp = "b" + itm.PriceSp.ToString("0.00").Replace(',', '.');
                            break;
                        case DocumentTypes.KorektaPrzyjęciaBRUTTO: // KOREKTA PRZYJĘCIA BRUTTO
                            linia.Cena = "b" + itm.Price.ToString("0.00").Replace(',', '.');
                            linia.CenaSp = "b" + itm.Price.ToString("0.00").Replace(',', '.');
                            break;
                        default:
                            break;
                    }

                    linia.Asortyment = itm.Description;
                    linia.Opis2 = itm.Location;
                    linia.Opis1 = itm.Comment;

                    listaLinii.Add(linia);

                    //określenie wartości dla stawki
                    decimal value;
                    value = 0.0m;
                    // The rate totals use the same price as Cena: NewPrice for PrzyjęcieZPartii,
                    // Price otherwise.
                    if (typEDIdoc == DocumentTypes.PrzyjęcieZPartii) // PRZYJĘCIE ZE ZMIANĄ CEN
                        value = itm.NewPrice;
                    else
                        value = itm.Price;

                    // A rate of 23 gives 0.23. When the rate is -1 this gives 0, and such
                    // lines are keyed by an empty Vat.
                    decimal vat = itm.Vat == -1 ? 0m : (itm.Vat / 100);

                    // Gross prices are brought back to net first. For example, 123.00 at 23% gives
                    // 100.00, and for 2 units wartNetto is 200.00 and wartVat is 46.00.
                    decimal cenaNetto = wartoscToStringOdbiorca == "BRUTTO" ? naNetto(value, vat) : value;

                    decimal wartNetto = itm.Quantity * cenaNetto;
                    decimal wartVat = wartNetto * vat;

                    // Totals are keyed by the Vat getter's text, braces included, e.g. "{23}".
                    // Lines without a rate share the key "{}".
                    Tuple<string, decimal, decimal> tmp = listaStawekTuple.Find(t => t.Item1 == linia.Vat);
                    if (tmp == null)
                    {
                        listaStawekTuple.Add(new Tuple<string, decimal, decimal>(linia.Vat, wartNetto, wartVat));
                    }
                    else
                    {
                        // Adds the stored totals, replaces the entry and recomputes VAT from the
                        // summed net. For example, 100.00 and 50.00 at 23% give 150.00 and 34.50.
                        // Because the entry is removed and re-added, rates end up ordered by the
                        // last line that used them.
                        wartNetto += tmp.Item2;
                        wartVat += tmp.Item3;

                        listaStawekTuple.RemoveAll(t => t.Item1 == linia.Vat);
                        wartVat = wartNetto * vat;

                        listaStawekTuple.Add(new Tuple<string, decimal, decimal>(linia.Vat, wartNetto, wartVat));
                    }
                }

                foreach (var itm in listaStawekTuple)
                {
                    Stawka stawka = new Stawka();
                    // Braces are stripped because the Stawka getter adds its own and would
                    // otherwise give "{{23}}".
                    stawka.Vat = itm.Item1.Replace("{", "").Replace("}", "");
                    stawka.SumaNet = itm.Item2.ToString("0.00").Replace(',', '.');
                    stawka.SumaVat = itm.Item3.ToString("0.00").Replace(',', '.');
                    listaStawek.Add(stawka);
                }

                string typDok = "NONE";
                // Five types get fixed codes; any other type uses its enum name.
                switch (typEDIdoc)
                {
                    case DocumentTypes.Przesunięcie: // PRZESUNIĘCIE
                        typDok = "RM";
                        break;
                    case DocumentTypes.PrzyjęcieZPartii: // PRZYJĘCIE ZE ZMIANĄ CEN
                        typDok = "PRZEC";
                        break;
                    case DocumentTypes.Zam_odbiorcyBRUTTO: // ZAMÓWIENIE OD ODBIORCY BRUTTO
                        typDok = "ZAM";
                        break;
                    case DocumentTypes.WZ: // WZ
                        typDok = "ZAM";
                        break;
                    case DocumentTypes.KorektaPrzyjęciaBRUTTO: // KOREKTA PRZYJĘCIA BRUTTO
                        typDok = "SP_DET";
                        break;
                    default:
                        typDok = doc.DocType.ToString();
                        break;
                }

                List<Partia> listaPartii = new List<Partia>();

                // Merging runs after the rate totals are built, so the totals still count every
                // original line.
                if (client == Client.NIEC)
                {
                    int licznik = 0;
                    //grupowanie 
                    List<Linia> tmpListaLinii = new List<Linia>();
                    foreach (var itm in listaLinii)
                    {
                        // The first line with a code is kept and numbered from 0. Later lines with
                        // that code only add their quantity to it, and their other fields are
                        // dropped. If either quantity fails to parse, the kept quantity stays as
                        // it was.
                        Linia istniejaca = tmpListaLinii.Find(p => p.Kod == itm.Kod);
                        if (istniejaca != null)
                        {
                            decimal ilosc = 0.0m;
                            decimal ilosc2 = 0.0m;

                            string iloscIstniejacej = istniejaca.Ilosc.Replace("{", "").Replace("}", "");
                            string iloscBiezacej = itm.Ilosc.Replace("{", "").Replace("}", "");
                            if (decimal.TryParse(iloscIstniejacej, NumberStyles.Any, nfi, out ilosc2) && decimal.TryParse(iloscBiezacej, NumberStyles.Any, nfi, out ilosc))
                            {
                                decimal suma = ilosc + ilosc2;
                                string sum = suma.ToString("0.00").Replace(',', '.');
                                istniejaca.Ilosc = sum;
                            }
                        }
                        else
                        {
                            itm.IdxLinii = licznik.ToString();
                            tmpListaLinii.Add(itm);
                            licznik++;
                        }
                    }

                    foreach (var itm in tmpListaLinii)
                    {
                        // Reads the unmerged listaLinii, so every original line with this code,
                        // the kept one included, gives one Partia. Each Partia has quantity 1.00
                        // and is numbered from 0 within its code.
                        List<Linia> listaSame = (listaLinii.Where(p => p.Kod == itm.Kod)).ToList<Linia>();
                        int i = 0;
                        foreach (var lNew in listaSame)
                        {
                            Partia partia = new Partia();
                            partia.IdxLinii = itm.IdxLinii.Replace("{", "").Replace("}", "");
                            partia.IdxPartii = i.ToString();
                            partia.Ilosc = "1.00";
                            partia.NrPartii = lNew.PKWiU.Replace("{", "").Replace("}", "");
                            string tmp = lNew.PKWiU.Replace("{", "").Replace("}", "");

                            // Takes the four characters from index 7 of a batch number of 13 or
                            // more characters, drops leading zeros and adds ".00". For example,
                            // "0125" gives "b125.00", and all zeros give "b.00", which becomes
                            // "b0.00". Shorter batch numbers, including the empty one left for
                            // barcodes of 7 or fewer characters, give an empty price.
                            string cenaSpDetal = tmp.Length >= 13 ?
                                "b" + tmp.Substring(7, 4)
                                .TrimStart(new Char[] { '0' }) + ".00" : "";
                            partia.CenaSpDet = cenaSpDetal.Contains("b.") ? cenaSpDetal.Insert(1, "0") : cenaSpDetal;

                            partia.Opis1 = lNew.Opis1.Replace("{", "").Replace("}", "");
                            partia.Opis2 = lNew.Opis2.Replace("{", "").Replace("}", "");
                            partia.Data = DateTime.Now.ToString("dd.MM.yyyy");

                            listaPartii.Add(partia);
                            i++;
                            // Once cleared, the full barcode remains only in the Partia entries,
                            // not in the output lines.
                            lNew.PKWiU = "";
                        }
                    }
                    // From here on, only one line per code is kept for the NIEC client, and IloscLinii
                    // counts these grouped lines.
                    listaLinii = tmpListaLinii;
                }

                // When noAddNrToEdiFile is set, NrDok and Magazyn are blanked. ContractorNIP fills
                // both NIP fields, and only KorektaPrzyjęciaBRUTTO gets "GOT". DoZaplaty uses
                // Math.Round, which rounds halves to even, and is not padded by a format, so it
                // may show fewer than two decimals.
                EDI edi = new EDI
                {
                    Linia = listaLinii,
                    Partia = listaPartii,
                    Stawka = listaStawek,
                    NrDok = noAddNrToEdiFile ? "" : doc.Number,
                    Magazyn = noAddNrToEdiFile ? "" : warehouseName,
                    TypDok = typDok,
                    SposobPlatn = doc.DocType == DocumentTypes.KorektaPrzyjęciaBRUTTO ? "GOT" : "",
                    NIPOdbiorcy = doc.ContractorNIP,
                    NIPWystawcy = doc.ContractorNIP,
                    TelefonWystawcy = doc.Deliverer,
                    NrWystawcyWSieciSklepow = doc.ShopNumber,
                    Data = DateTime.Now.ToString("dd.MM.yyyy"),
                    IloscLinii = listaLinii.Count().ToString(),
                    DoZaplaty = Math.Round(wartoscDokumentu, 2).ToString().Replace(',', '.')
                };
                return edi;
            }
            catch (Exception ex)
            {
                DefaultLogger.LogException(ex, " getEdi");
                return null;
            }
        }

        /// <summary>
        /// Divides a gross price by 1 plus the rate fraction, e.g. 123 at 0.23 gives 100. Lines
        /// without a rate come in with 0, so their price is returned unchanged.
        /// </summary>
        private decimal naNetto(decimal cena, decimal stVat)
        {
            decimal tmp = 1 + stVat;
            return cena / tmp;
        }
    }
}
