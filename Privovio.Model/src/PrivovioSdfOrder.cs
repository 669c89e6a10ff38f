/*
 * Order record holding int counters, two DateTime fields and two child lists: Pozycje holds
 * SdfOrderItem entries and Blokady holds SdfOrderBlokady entries, while IsError and Error report
 * failure.
 */
using System;
using System.Collections.Generic;

namespace Privovio.Model
{
    public class SdfOrder
    {
        public string NrZlecenia { get; set; }
        public string NrFert { get; set; }
        public string TypOperacji { get; set; }
        public string Status { get; set; }
        public string Pracownik { get; set; }
        public string Kierunek { get; set; }
        /// <summary>
        /// Both DateTime fields are non-nullable, so an unset value is DateTime.MinValue rather
        /// than null.
        /// </summary>
        public DateTime Rozpoczono { get; set; }
        public DateTime Zakonczono { get; set; }
        /// <summary>
        /// Every counter is a stored int, and no code here computes any of the Razem totals from
        /// the other counts.
        /// </summary>
        public int IleWKartonie { get; set; }
        public int KartonyPelne { get; set; }
        public int KartonyNiePelne { get; set; }
        public int KartonyRazem { get; set; }
        public int IleSztukPelne { get; set; }
        public int IleSztukNiePelne { get; set; }
        public int IleSztukRazem { get; set; }
        public int IleBlokad { get; set; }
        public int IleKoncowek { get; set; }
        public int IlePalet { get; set; }
        /// <summary>
        /// This flag is an int rather than a bool, so any integer can arrive, and the same holds
        /// for CzyToDrugaEtykieta and CzyToKoncowka.
        /// </summary>
        public int CzyDwieEtykiety { get; set; }
        public bool IsError { get; set; }
        public string Error { get; set; }

        public List<SdfOrderItem> Pozycje { get; set; }
        public List<SdfOrderBlokady> Blokady { get; set; }
    }

    public class SdfOrderItem
    {
        public int Ilosc { get; set; }
        public string Pracownik { get; set; }
        public string Partia { get; set; }
        public string Etykieta { get; set; }
        /// <summary>
        /// DataWpisu, like DataZdarzenia, defaults to DateTime.MinValue when it is not set.
        /// </summary>
        public DateTime DataWpisu { get; set; }
        public int CzyToDrugaEtykieta { get; set; }
        public int CzyToKoncowka { get; set; }
    }

    public class SdfOrderBlokady
    {
        public string Pracownik { get; set; }
        public string Problem { get; set; }
        public DateTime DataZdarzenia { get; set; }
    }
}
