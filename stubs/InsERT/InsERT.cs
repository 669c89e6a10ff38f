// ZASTĘPNIK (stub): automatyzacja COM programów InsERT - obiekt Sfery Subiekta GT (InsERT.GT -> Subiekt)
// i obiekt Navireo wiązany z pliku startowego (Marshal.BindToMoniker). To biblioteka programu-gospodarza,
// którego na tym komputerze nie ma. Zawiera tylko typy i członków wołanych przez wtyczki SubiektGT (010)
// i Navireo (008). Nie ma tu ERP w pamięci: logowanie (GT.Uruchom) kończy się zawsze wyjątkiem COMException
// "klasa nie zarejestrowana", który obsługuje catch wtyczki. Pozostałe typy są interfejsami - dostarcza je
// tylko gospodarz, więc bez niego nie powstaje żaden ich obiekt.
using System.Collections;
using System.Runtime.InteropServices;

namespace InsERT
{
    public enum ProduktEnum { gtaProduktSubiekt }

    public enum AutentykacjaEnum { gtaAutentykacjaMieszana }

    public enum SubiektDokumentEnum
    {
        gtaSubiektDokumentFZ, gtaSubiektDokumentFS, gtaSubiektDokumentMM, gtaSubiektDokumentPZ,
        gtaSubiektDokumentWZ, gtaSubiektDokumentPW, gtaSubiektDokumentRW, gtaSubiektDokumentZD,
        gtaSubiektDokumentZK, gtaSubiektDokumentPA, gtaSubiektDokumentPAi
    }

    /// <summary>
    /// Obiekt logowania Sfery. Przechowuje dane logowania; Uruchom zgłasza brak gospodarza.
    /// </summary>
    public class GT
    {
        /// <summary>HRESULT REGDB_E_CLASSNOTREG - klasa COM nie jest zarejestrowana.</summary>
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        public ProduktEnum Produkt { get; set; }
        public AutentykacjaEnum Autentykacja { get; set; }
        public string Serwer { get; set; }
        public string Baza { get; set; }
        public string Uzytkownik { get; set; }
        public string UzytkownikHaslo { get; set; }
        public string Operator { get; set; }
        public string OperatorHaslo { get; set; }

        public object Uruchom(int dopasujOperatora, int tryb)
        {
            throw new COMException(string.Format("Brak automatyzacji COM InsERT (Sfera) na tym komputerze - nie można uruchomić programu na serwerze {0}, baza {1}.", Serwer, Baza), ClassNotRegistered);
        }
    }

    public interface Subiekt
    {
        Okno Okno { get; }
        int MagazynId { get; set; }
        SuDokumenty Dokumenty { get; }
        SuDokumentyManager SuDokumentyManager { get; }
        TowaryManager TowaryManager { get; }
        InwentaryzacjaManager InwentaryzacjaManager { get; }
        void Zakoncz();
    }

    public interface Navireo
    {
        int MagazynId { get; set; }
        SuDokumentyManager SuDokumentyManager { get; }
        TowaryManager TowaryManager { get; }
        InwentaryzacjaManager InwentaryzacjaManager { get; }
        void Zakoncz();
    }

    public interface Okno
    {
        bool Widoczne { get; set; }
    }

    public interface SuDokumenty
    {
        object Dodaj(SubiektDokumentEnum typ);
        object Wczytaj(object numer);
    }

    public interface SuDokumentyManager
    {
        SuDokument Wczytaj(object numer);
        SuDokument DodajFZ();
        SuDokument DodajFS();
        SuDokument DodajMM();
        SuDokument DodajPZ();
        SuDokument DodajWZ();
        SuDokument DodajPW();
        SuDokument DodajRW();
        SuDokument DodajZD();
        SuDokument DodajZK();
        SuDokument DodajPA();
        SuDokument DodajPAi();
    }

    public interface SuDokument
    {
        object Identyfikator { get; }
        string NumerPelny { get; }
        string NumerOryginalny { get; set; }
        string Uwagi { get; set; }
        dynamic KontrahentId { get; set; }
        dynamic OdbiorcaId { get; set; }
        int MagazynNadawczyId { get; set; }
        object MagazynOdbiorczyId { get; set; }
        int KategoriaId { get; set; }
        SuPozycje Pozycje { get; }
        void NaPodstawie(object identyfikator);
        void Zapisz();
        void Zamknij();
    }

    public interface SuPozycje : IEnumerable
    {
        SuPozycja Dodaj(object towar);
    }

    public interface SuPozycja
    {
        string TowarSymbol { get; }
        string TowarNazwa { get; }
        decimal IloscJm { get; set; }
    }

    public interface TowaryManager
    {
        bool Istnieje(object towar);
        Towar DodajTowar();
    }

    public interface Towar
    {
        string Symbol { get; set; }
        string Nazwa { get; set; }
        string Opis { get; set; }
        decimal CenaKartotekowa { get; set; }
        KodyKreskowe KodyKreskowe { get; }
        void Zapisz();
    }

    public interface KodyKreskowe
    {
        string Podstawowy { get; set; }
    }

    public interface InwentaryzacjaManager
    {
        IWcDokument Dodaj(string data);
    }

    public interface IWcDokument
    {
        string NumerPelny { get; }
        IWcPozycje Pozycje { get; }
        void Zapisz();
        void Zamknij();
    }

    public interface IWcPozycje
    {
        IWcPozycja Dodaj(object towar);
    }

    public interface IWcPozycja
    {
        decimal StanFaktyczny { get; set; }
    }
}
