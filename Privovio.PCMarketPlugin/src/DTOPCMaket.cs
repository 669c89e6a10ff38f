/*
 * Defines the text containers that getEdi fills: Linia for document lines, Stawka for per-rate
 * totals, Partia for batch entries, and EDI for the header holding the three lists. Every string
 * property stores its value as set and adds markup on read. Linia, Stawka and Partia wrap the
 * value in braces, and EDI prefixes a colon. Reading a value and setting it back therefore doubles
 * the markup, which is why the converter strips braces before copying between objects. Unset
 * properties read as "{}" or ":", or as their fixed default.
 */
using System.Collections.Generic;

namespace Privovio.PCMarketPlugin
{
    /// <summary>
    /// One document line, with every amount already held as formatted text, e.g. a Cena of
    /// "n100.00", not as a number. Comparing two Kod getters compares the codes in braces, which
    /// matches exactly when the raw codes match.
    /// </summary>
    public class Linia
    {
        private string nazwa = "";
        public string Nazwa
        {
            get
            {
                // Setting null reads back as "{}", since string concatenation treats null as
                // empty; the same holds for every wrapped property here.
                return "{" + nazwa + "}";
            }
            set
            {
                nazwa = value;
            }
        }

        private string kod = "";
        public string Kod
        {
            get
            {
                return "{" + kod + "}";
            }
            set
            {
                kod = value;
            }
        }

        /// <summary>
        /// Left empty for lines without a rate, so such lines read "{}" and share that key in the
        /// rate totals.
        /// </summary>
        private string vat = "";
        public string Vat
        {
            get
            {
                return "{" + vat + "}";
            }
            set
            {                                
                vat = value;
            }
        }

        private string jm = "";
        public string Jm
        {
            get
            {
                return "{" + jm + "}";
            }
            set
            {
                jm = value;
            }
        }

        private string asortyment = "";
        public string Asortyment
        {
            get
            {
                return "{" + asortyment + "}";
            }
            set
            {
                asortyment = value;
            }
        }

        private string sww = "";
        public string Sww
        {
            get
            {
                return "{" + sww + "}";
            }
            set
            {
                sww = value;
            }
        }

        /// <summary>
        /// getEdi sets this only for NIEC lines with barcodes longer than 7 characters, to the full
        /// barcode, and clears it once its Partia is built.
        /// </summary>
        private string pkwiu = "";
        public string PKWiU
        {
            get
            {
                return "{" + pkwiu + "}";
            }
            set
            {
                pkwiu = value;
            }
        }

        /// <summary>
        /// Holds a quantity with '.' as the separator; for NIEC, the braces are stripped and the
        /// value parsed so merged quantities can be added.
        /// </summary>
        private string ilosc = "";
        public string Ilosc
        {
            get
            {
                return "{" + ilosc + "}";
            }
            set
            {
                ilosc = value;
            }
        }

        /// <summary>
        /// The first character, 'n' or 'b', marks the price kind, followed by the price with two
        /// decimals.
        /// </summary>
        private string cena = "";
        public string Cena
        {
            get
            {
                return "{" + cena + "}";
            }
            set
            {
                cena = value;
            }
        }

        private string wartosc = "";
        public string Wartosc
        {
            get
            {
                return "{" + wartosc + "}";
            }
            set
            {                                
                wartosc = value;
            }
        }

        private string cenasp = "";
        public string CenaSp
        {
            get
            {
                return "{" + cenasp + "}";
            }
            set
            {
                cenasp = value;
            }
        }

        /// <summary>
        /// Set only on lines kept by NIEC merging, numbered from 0, so other lines read "{}".
        /// Partia copies it without braces to tie batches to this line.
        /// </summary>
        private string idxLinii = "";
        public string IdxLinii
        {
            get
            {
                return "{" + idxLinii + "}";
            }
            set
            {
                idxLinii = value;
            }
        }

        /// <summary>
        /// Filled from the product's Comment, while Opis2 comes from Location; both are copied
        /// without braces into each Partia of the line.
        /// </summary>
        private string opis1 = "";
        public string Opis1
        {
            get
            {
                return "{" + opis1 + "}";
            }
            set
            {
                opis1 = value;
            }
        }

        private string opis2 = "";
        public string Opis2
        {
            get
            {
                return "{" + opis2 + "}";
            }
            set
            {
                opis2 = value;
            }
        }
    }
    /// <summary>
    /// Net and VAT totals for one rate, already formatted to two decimals. Vat must be set without
    /// braces, because the getter adds them.
    /// </summary>
    public class Stawka
    {
        private string vat = "";
        public string Vat
        {
            get
            {
                return "{" + vat + "}";
            }
            set
            {
                vat = value;
            }
        }

        private string sumaNet = "";
        public string SumaNet
        {
            get
            {
                return "{" + sumaNet + "}";
            }
            set
            {
                sumaNet = value;
            }
        }

        private string sumaVat = "";
        public string SumaVat
        {
            get
            {
                return "{" + sumaVat + "}";
            }
            set
            {
                sumaVat = value;
            }
        }
    }
    /// <summary>
    /// Header of the output. Every scalar property reads back with a leading colon, while the three
    /// lists are returned as stored and stay null unless set.
    /// </summary>
    public class EDI
    {
        /// <summary>
        /// Unlike most fields here, it has a non-empty default, so it reads ":LA" unless set.
        /// </summary>
        private string typPolskichLiter = "LA";
        public string TypPolskichLiter
        {
            get
            {
                return ":" + typPolskichLiter;
            }
            set
            {
                typPolskichLiter = value;
            }
        }

        /// <summary>
        /// Reads ":NONE" unless set. getEdi always sets it, to a fixed code or to the type's enum
        /// name.
        /// </summary>
        private string typDok = "NONE";
        public string TypDok
        {
            get
            {
                return ":" + typDok;
            }
            set
            {
                typDok = value;
            }
        }

        /// <summary>
        /// Reads just ":" when getEdi is asked not to add the number; the same applies to Magazyn.
        /// </summary>
        private string nrDok = "";
        public string NrDok
        {
            get
            {
                return ":" + nrDok;
            }
            set
            {
                nrDok = value;
            }
        }

        /// <summary>
        /// getEdi stores the current date here as day.month.four-digit year.
        /// </summary>
        private string data = "";
        public string Data
        {
            get
            {
                return ":" + data;
            }
            set
            {                                
                data = value;
            }
        }

        private string magazyn = "";
        public string Magazyn
        {
            get
            {
                return ":" + magazyn;
            }
            set
            {
                magazyn = value;
            }
        }

        private string sposobPlatn = "";
        public string SposobPlatn
        {
            get
            {
                return ":" + sposobPlatn;
            }
            set
            {
                sposobPlatn = value;
            }
        }

        private string terminPlatn = "";
        public string TerminPlatn
        {
            get
            {
                return ":" + terminPlatn;
            }
            set
            {                                
                terminPlatn = value;
            }
        }

        private string indeksCentralny = "";
        public string IndeksCentralny
        {
            get
            {
                return ":" + indeksCentralny;
            }
            set
            {
                indeksCentralny = value;
            }
        }
        //wystawca
        private string nazwaWystawcy = "";
        public string NazwaWystawcy
        {
            get
            {
                return ":" + nazwaWystawcy;
            }
            set
            {
                nazwaWystawcy = value;
            }
        }

        private string adresWystawcy = "";
        public string AdresWystawcy
        {
            get
            {
                return ":" + adresWystawcy;
            }
            set
            {
                adresWystawcy = value;
            }
        }

        private string kodWystawcy = "";
        public string KodWystawcy
        {
            get
            {
                return ":" + kodWystawcy;
            }
            set
            {
                kodWystawcy = value;
            }
        }

        private string miastoWystawcy = "";
        public string MiastoWystawcy
        {
            get
            {
                return ":" + miastoWystawcy;
            }
            set
            {
                miastoWystawcy = value;
            }
        }

        private string ulicaWystawcy = "";
        public string UlicaWystawcy
        {
            get
            {
                return ":" + ulicaWystawcy;
            }
            set
            {
                ulicaWystawcy = value;
            }
        }

        /// <summary>
        /// getEdi fills this with the same contractor NIP it puts into NIPOdbiorcy.
        /// </summary>
        private string nipWystawcy = "";
        public string NIPWystawcy
        {
            get
            {
                return ":" + nipWystawcy;
            }
            set
            {
                nipWystawcy = value;
            }
        }

        private string bankWystawcy = "";
        public string BankWystawcy
        {
            get
            {
                return ":" + bankWystawcy;
            }
            set
            {
                bankWystawcy = value;
            }
        }

        private string kontoWystawcy = "";
        public string KontoWystawcy
        {
            get
            {
                return ":" + kontoWystawcy;
            }
            set
            {
                kontoWystawcy = value;
            }
        }

        /// <summary>
        /// getEdi fills this from the document's Deliverer.
        /// </summary>
        private string telefonWystawcy = "";
        public string TelefonWystawcy
        {
            get
            {
                return ":" + telefonWystawcy;
            }
            set
            {
                telefonWystawcy = value;
            }
        }

        private string nrWystawcyWSieciSklepow = "";
        public string NrWystawcyWSieciSklepow
        {
            get
            {
                return ":" + nrWystawcyWSieciSklepow;
            }
            set
            {
                nrWystawcyWSieciSklepow = value;
            }
        }

        private string nazwaOdbiorcy = "";
        public string NazwaOdbiorcy
        {
            get
            {
                return ":" + nazwaOdbiorcy;
            }
            set
            {
                nazwaOdbiorcy = value;
            }
        }

        private string adresOdbiorcy = "";
        public string AdresOdbiorcy
        {
            get
            {
                return ":" + adresOdbiorcy;
            }
            set
            {
                adresOdbiorcy = value;
            }
        }

        private string kodOdbiorcy = "";
        public string KodOdbiorcy
        {
            get
            {
                return ":" + kodOdbiorcy;
            }
            set
            {
                kodOdbiorcy = value;
            }
        }

        private string miastoOdbiorcy = "";
        public string MiastoOdbiorcy
        {
            get
            {
                return ":" + miastoOdbiorcy;
            }
            set
            {
                miastoOdbiorcy = value;
            }
        }

        private string ulicaOdbiorcy = "";
        public string UlicaOdbiorcy
        {
            get
            {
                return ":" + ulicaOdbiorcy;
            }
            set
            {
                ulicaOdbiorcy = value;
            }
        }

        private string nipOdbiorcy = "";
        public string NIPOdbiorcy
        {
            get
            {
                return ":" + nipOdbiorcy;
            }
            set
            {
                nipOdbiorcy = value;
            }
        }

        private string bankOdbiorcy = "";
        public string BankOdbiorcy
        {
            get
            {
                return ":" + bankOdbiorcy;
            }
            set
            {
                bankOdbiorcy = value;
            }
        }

        private string kontoOdbiorcy = "";
        public string KontoOdbiorcy
        {
            get
            {
                return ":" + kontoOdbiorcy;
            }
            set
            {
                kontoOdbiorcy = value;
            }
        }

        private string telefonOdbiorcy = "";
        public string TelefonOdbiorcy
        {
            get
            {
                return ":" + telefonOdbiorcy;
            }
            set
            {
                telefonOdbiorcy = value;
            }
        }        

        private string nrOdbiorcyWSieciSklepow = "";
        public string NrOdbiorcyWSieciSklepow
        {
            get
            {
                return ":" + nrOdbiorcyWSieciSklepow;
            }
            set
            {
                nrOdbiorcyWSieciSklepow = value;
            }
        }

        /// <summary>
        /// Defaults to "0". getEdi sets it to the number of Linia entries after any NIEC merging,
        /// so it can be lower than the product count.
        /// </summary>
        private string iloscLinii = "0";
        public string IloscLinii
        {
            get
            {
                return ":" + iloscLinii;
            }
            set
            {
                iloscLinii = value;
            }
        }

        /// <summary>
        /// The lists themselves are not wrapped; each element adds its own braces on read.
        /// </summary>
        public List<Linia> Linia { set; get; }
        public List<Partia> Partia { set; get; }
        public List<Stawka> Stawka { set; get; }

        /// <summary>
        /// Defaults to "0". getEdi sets it to the rounded sum of price times quantity, with '.' as
        /// the separator.
        /// </summary>
        private string doZaplaty = "0";
        public string DoZaplaty
        {
            get
            {
                return ":" + doZaplaty;
            }
            set
            {
                doZaplaty = value;
            }
        }
    }

    /// <summary>
    /// One batch entry built only for the NIEC client. IdxLinii ties it to a merged Linia, and
    /// IdxPartii numbers it from 0 within that line.
    /// </summary>
    public class Partia
    {
        private string idxLinii = "";
        public string IdxLinii
        {
            get
            {
                return "{" + idxLinii + "}";
            }
            set
            {
                idxLinii = value;
            }
        }

        private string idxpartii = "";
        public string IdxPartii
        {
            get
            {
                return "{" + idxpartii + "}";
            }
            set
            {
                idxpartii = value;
            }
        }

        /// <summary>
        /// getEdi sets "1.00" on every batch, since each original line gives one batch.
        /// </summary>
        private string ilosc = "";
        public string Ilosc
        {
            get
            {
                return "{" + ilosc + "}";
            }
            set
            {
                ilosc = value;
            }
        }

        /// <summary>
        /// Holds the full barcode taken from the line's PKWiU, without braces.
        /// </summary>
        private string nrPartii = "";
        public string NrPartii
        {
            get
            {
                return "{" + nrPartii + "}";
            }
            set
            {
                nrPartii = value;
            }
        }

        /// <summary>
        /// Holds a price with a "b" prefix built from characters of the batch number. It is empty
        /// when that number is shorter than 13 characters.
        /// </summary>
        private string cenasp = "";
        public string CenaSpDet
        {
            get
            {
                return "{" + cenasp + "}";
            }
            set
            {
                cenasp = value;
            }
        }

        private string opis1 = "";
        public string Opis1
        {
            get
            {
                return "{" + opis1 + "}";
            }
            set
            {
                opis1 = value;
            }
        }

        private string opis2 = "";
        public string Opis2
        {
            get
            {
                return "{" + opis2 + "}";
            }
            set
            {
                opis2 = value;
            }
        }

        /// <summary>
        /// Unlike EDI.Data this reads with braces; getEdi sets it to the current date in the same
        /// day.month.year form.
        /// </summary>
        private string data = "";
        public string Data
        {
            get
            {
                return "{" + data + "}";
            }
            set
            {
                data = value;
            }
        }

        private string nrDostawy = "";
        public string NrDostawy
        {
            get
            {
                return "{" + nrDostawy + "}";
            }
            set
            {
                nrDostawy = value;
            }
        }
    }
}
