// ZASTĘPNIK (stub) bibliotek automatyzacji COM programu ERP Optima (CDNBase, CDNHeal, CDNHlmn, CDNTwrb1,
// OP_KASBOLib) oraz ADODB, zarejestrowanych tylko tam, gdzie zainstalowano program ERP. Zawiera
// wyłącznie typy i członków, których używają ModuleD.DocumentAction i ModuleD.UseDModule. Nie ma tu
// żadnego ERP w pamięci: utworzenie obiektu aplikacji ERP (CDNBase.Application) lub zestawu rekordów
// ADO (ADODB.RecordsetClass) kończy się takim samym wyjątkiem COM, jaki daje Windows bez tych
// bibliotek (klasa niezarejestrowana, 0x80040154), więc logowanie do ERP zgłasza brak programu.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace CDNBase
{
    /// <summary>Obiekt aplikacji ERP: blokada stanowiska i logowanie operatora do firmy.</summary>
    public class Application
    {
        public Application()
        {
            // Always throws the class-not-registered COMException, even where the ERP is
            // installed, whereas the real interop class creates the ERP's COM application object
            // there. Login and Logout are therefore never reached.
            throw OptimaHost.Absent("CDNBase.Application");
        }

        public ILogin Login(string Operator, string Password, string Company)
        {
            throw OptimaHost.Absent("CDNBase.Application");
        }

        public void Logout()
        {
            throw OptimaHost.Absent("CDNBase.Application");
        }
    }

    /// <summary>Zalogowany operator; otwiera sesję ERP.</summary>
    public interface ILogin
    {
        AdoSession CreateSession();
    }

    /// <summary>Sesja ERP: tworzy obiekty biznesowe, zapisuje zmiany, udostępnia połączenie ADO.</summary>
    public interface AdoSession
    {
        object CreateObject(string ProgID, object Param = null);
        void Save();
        ADODB.Connection Connection { get; }
    }

    /// <summary>Kolekcja obiektów ERP (lista, elementy dokumentu, dostawy).</summary>
    public interface ICollection : IEnumerable
    {
        object this[object Index] { get; }
        int Count { get; }
        object AddNew();
        void Delete(object Index);
    }

    /// <summary>Komunikat braku bibliotek COM programu ERP.</summary>
    internal static class OptimaHost
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        internal static COMException Absent(string typeName)
        {
            return new COMException(string.Format(
                "Brak programu ERP Optima na tym komputerze: klasa COM {0} nie jest zarejestrowana (0x80040154).",
                typeName), REGDB_E_CLASSNOTREG);
        }
    }
}

namespace CDNTwrb1
{
    using CDNBase;

    public interface Towary : ICollection
    {
    }

    public interface ITowar
    {
        string Kod { get; set; }
        string Nazwa { get; set; }
        string EAN { get; set; }
        string JM { get; set; }
        decimal Stawka { get; set; }
        int Flaga { get; set; }
        ICollection Ceny { get; }
    }

    public interface ICena
    {
        int Numer { get; }
        decimal WartoscNetto { get; set; }
    }
}

namespace CDNHeal
{
    public interface IKontrahent
    {
    }
}

namespace OP_KASBOLib
{
    public interface FormaPlatnosci
    {
    }
}

namespace CDNHlmn
{
    using CDNBase;

    public interface DokumentyHaMag : ICollection
    {
    }

    public interface IDokumentHaMag
    {
        int Rodzaj { get; set; }
        int TypDokumentu { get; set; }
        string NumerObcy { get; set; }
        int Bufor { get; set; }
        int MagazynDocelowyID { get; set; }
        int MagazynZrodlowyID { get; set; }
        string Uwagi { get; set; }
        DateTime DataDok { get; set; }
        OP_KASBOLib.FormaPlatnosci FormaPlatnosci { get; set; }
        CDNHeal.IKontrahent Podmiot { get; set; }
        ICollection Elementy { get; }
        string NumerPelny { get; }
    }

    public interface IElementHaMag
    {
        string TowarKod { get; set; }
        string TowarNazwa { get; }
        string TowarEAN { get; }
        double Ilosc { get; set; }
        double IloscJM { get; set; }
        string JM { get; set; }
        ICollection Dostawy { get; }
        void UstawDostawy();
        void UsunDostawy();
    }

    public interface IDostawaElem
    {
        string Cecha1_Kod { get; }
        string Cecha1_Wartosc { get; }
        string Cecha2_Kod { get; }
        string Cecha2_Wartosc { get; }
        string Cecha3_Kod { get; }
        string Cecha3_Wartosc { get; }
        string Cecha4_Kod { get; }
        string Cecha4_Wartosc { get; }
        string Cecha5_Kod { get; }
        string Cecha5_Wartosc { get; }
        string Cecha6_Kod { get; }
        string Cecha6_Wartosc { get; }
        string Cecha7_Kod { get; }
        string Cecha7_Wartosc { get; }
        string Cecha8_Kod { get; }
        string Cecha8_Wartosc { get; }
        string Cecha9_Kod { get; }
        string Cecha9_Wartosc { get; }
        string Cecha10_Kod { get; }
        string Cecha10_Wartosc { get; }
        double IloscDostepna { get; }
        double Ilosc { get; set; }
        string NumerPelny { get; set; }
    }

    public interface SerwisHaMag
    {
        void AgregujDokumenty(int TypZrodlowy, ADODB.Recordset Dokumenty, int MagazynID, int TypDocelowy, object Parametry);
    }

    public interface PodArkuszInwNagColl : ICollection
    {
    }

    public interface IPodArkuszInwNag
    {
        int TrNId { get; set; }
        int NumerNr { get; }
        ICollection PodArkElementy { get; }
    }

    public interface IPodArkuszInwElem
    {
        string TwrKod { get; set; }
        double Ilosc { get; set; }
    }
}

namespace ADODB
{
    public enum CursorTypeEnum
    {
        /// <summary>
        /// Only the member used here is defined. ADO also defines adOpenForwardOnly = 0,
        /// adOpenKeyset = 1 and adOpenDynamic = 2, and gives adOpenStatic the same value, 3.
        /// </summary>
        adOpenStatic = 3
    }

    public enum LockTypeEnum
    {
        /// <summary>
        /// ADO also defines adLockPessimistic = 2, adLockOptimistic = 3 and adLockBatchOptimistic =
        /// 4, and adLockReadOnly is 1 there too.
        /// </summary>
        adLockReadOnly = 1
    }

    public interface Connection
    {
    }

    public interface Field
    {
        object Value { get; }
    }

    public interface Fields
    {
        Field this[object Index] { get; }
    }

    public interface Recordset
    {
        int RecordCount { get; }
        Fields Fields { get; }
        void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options);
        void Close();
    }

    /// <summary>Zestaw rekordów ADO; bez bibliotek ADO nie da się go utworzyć.</summary>
    public class RecordsetClass : Recordset
    {
        public RecordsetClass()
        {
            // Always throws, whereas the real interop class creates a closed ADO recordset. The
            // members below, which throw InvalidOperationException, are therefore never reached.
            throw new COMException(
                "Brak bibliotek ADO na tym komputerze: klasa COM ADODB.Recordset nie jest zarejestrowana (0x80040154).",
                unchecked((int)0x80040154));
        }

        public int RecordCount => throw new InvalidOperationException();
        public Fields Fields => throw new InvalidOperationException();
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options) => throw new InvalidOperationException();
        public void Close() => throw new InvalidOperationException();
    }
}
