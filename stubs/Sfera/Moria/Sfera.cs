// Stand-in for the session entry point of the ERP's SDK ("Sfera", namespace InsERT.Moria.Sfera), a
// library of the host ERP program that these machines lack. Opening a session needs the installed
// ERP, so MenedzerPolaczen.Polacz and every Uchwyt member throw SferaHostNotAvailableException;
// nothing is stored and nothing is answered.
using System;
using InsERT.Mox.Product;

namespace InsERT.Moria.Sfera
{
    /// <summary>Thrown by every member that would have to talk to the ERP host.</summary>
    public class SferaHostNotAvailableException : InvalidOperationException
    {
        public SferaHostNotAvailableException(string member)
            : base($"Sfera stand-in: {member} needs the ERP host program, which is not installed here.") { }
    }

    /// <summary>Server, database and credentials for a session.</summary>
    public class DanePolaczenia
    {
        private DanePolaczenia() { }

        public static DanePolaczenia Jawne(string serwer, string baza, bool uwierzytelnianieWindows, string uzytkownik, string haslo)
        {
            return new DanePolaczenia();
        }
    }

    /// <summary>Opens sessions with the ERP.</summary>
    public class MenedzerPolaczen
    {
        public Uchwyt Polacz(DanePolaczenia dane, ProductId produkt)
        {
            throw new SferaHostNotAvailableException("MenedzerPolaczen.Polacz");
        }
    }

    /// <summary>An open session: hands out the managers of business objects.</summary>
    public class Uchwyt
    {
        private Uchwyt() { }

        public void ZalogujOperatora(string login, string haslo)
        {
            throw new SferaHostNotAvailableException("Uchwyt.ZalogujOperatora");
        }

        public T PodajObiektTypu<T>()
        {
            throw new SferaHostNotAvailableException("Uchwyt.PodajObiektTypu");
        }
    }
}
