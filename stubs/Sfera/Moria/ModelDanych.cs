// Stand-in for the entity classes of the ERP's SDK ("Sfera", namespace InsERT.Moria.ModelDanych),
// a library of the host ERP program that these machines lack. Plain data shapes with only the
// properties the SubiektNexo plug-in reads or sets; prices and quantities are non-nullable
// decimals. No entity is ever filled here: they come only from a session, which needs the host.
using System;
using System.Collections.Generic;

namespace InsERT.Moria.ModelDanych
{
    public class Sygnatura { public string PelnaSygnatura { get; set; } }
    public class AdresSzczegoly { public string Miejscowosc { get; set; } public string KodPocztowy { get; set; } public string Ulica { get; set; } }
    public class Adres { public AdresSzczegoly Szczegoly { get; set; } }

    public class Podmiot
    {
        public int Id { get; set; }
        public bool Kontrahent { get; set; }
        public bool Aktywny { get; set; }
        public string NazwaSkrocona { get; set; }
        public string NIP { get; set; }
        public Sygnatura Sygnatura { get; set; }
        public Adres AdresPodstawowy { get; set; }
    }

    public class Magazyn { public int Id { get; set; } public string Nazwa { get; set; } }
    public class Konfiguracja { public int Id { get; set; } }
    public class StatusDokumentu { public string Nazwa { get; set; } }
    public class StawkaVat { public decimal Stawka { get; set; } }
    public class JednostkaMiary { public string Symbol { get; set; } }
    public class KodKreskowy { public string Kod { get; set; } }
    public class SzablonAsortymentu { public int Id { get; set; } }

    public class JednostkaMiaryAsortymentu
    {
        public JednostkaMiary JednostkaMiary { get; set; }
        public ICollection<KodKreskowy> KodyKreskowe { get; set; }
        public KodKreskowy PodstawowyKodKreskowy { get; set; }
    }

    public class StanMagazynowy { public Magazyn Magazyn { get; set; } public decimal IloscDostepna { get; set; } }

    public class Asortyment
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
        public string Symbol { get; set; }
        public string Opis { get; set; }
        public decimal CenaEwidencyjna { get; set; }
        public JednostkaMiaryAsortymentu PodstawowaJednostkaMiaryAsortymentu { get; set; }
        public JednostkaMiaryAsortymentu JednostkaSprzedazy { get; set; }
        public ICollection<JednostkaMiaryAsortymentu> JednostkiMiar { get; set; }
        public StawkaVat StawkaVatSprzedaz { get; set; }
        public ICollection<StanMagazynowy> StanyMagazynowe { get; set; }
    }

    public class Cena
    {
        public decimal NettoPrzedRabatem { get; set; }
        public decimal BruttoPrzedRabatem { get; set; }
        public decimal NettoPoRabacie { get; set; }
    }

    public class PozycjaDokumentu
    {
        public Asortyment AsortymentAktualny { get; set; }
        public decimal Ilosc { get; set; }
        public decimal CenaEwidencyjna { get; set; }
        public Cena Cena { get; set; }
    }

    /// <summary>Common part of every trade and warehouse document.</summary>
    public class Dokument
    {
        public int Id { get; set; }
        public string Symbol { get; set; }
        public Sygnatura NumerWewnetrzny { get; set; }
        public string NumerZewnetrzny { get; set; }
        public DateTime DataWprowadzenia { get; set; }
        public int? MagazynId { get; set; }
        public Magazyn Magazyn { get; set; }
        public Podmiot Podmiot { get; set; }
        public string Uwagi { get; set; }
        public StatusDokumentu StatusDokumentu { get; set; }
        public bool Zamkniety { get; set; }
        public Dokument DokumentPowiazany { get; set; }
        public ICollection<PozycjaDokumentu> Pozycje { get; set; }
    }

    public class DokumentDS : Dokument { }
    public class DokumentDZ : Dokument { }
    public class DokumentZK : Dokument { }
    public class DokumentZD : Dokument { }
    public class DokumentWZ : Dokument { }
    public class DokumentPZ : Dokument { public string Odebral { get; set; } }
    public class DokumentPW : Dokument { }
    public class DokumentRW : Dokument { }
    public class DokumentMMW : Dokument { public Magazyn MagazynDocelowy { get; set; } }
    public class DokumentMMP : Dokument { public DokumentMMW DokumentMMW { get; set; } }

    public class SpisInwentaryzacyjny
    {
        public Sygnatura NumerSpisu { get; set; }
        public Magazyn Magazyn { get; set; }
        public string Uwagi { get; set; }
    }

    public class Cennik { public int Id { get; set; } }
    public class PozycjaCennika
    {
        public int IdAsortymentu { get; set; }
        public decimal CenaNetto { get; set; }
        public decimal CenaBrutto { get; set; }
        public decimal CenaEwidencyjnaAsortymentu { get; set; }
    }
}
