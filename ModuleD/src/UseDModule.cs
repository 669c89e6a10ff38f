using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CDNBase;
using Privovio.CommonLib;
using Privovio.Model;

[assembly: InternalsVisibleTo("Privovio.ERPOptima.Tests")]

namespace ModuleD
{
    /// <summary>
    /// Logowanie do ERP Optima przez COM i praca na jednej sesji ERP. Konstruktor loguje operatora
    /// do firmy; błąd logowania nie jest wyrzucany, tylko zgłaszany przez IsLogin = false
    /// i LoginErrorMessage. Zapisy wykonuje DocumentAction, a jego wynik (słownik z jednym wpisem)
    /// trafia do IsDocumentAdded i DocumentAddedMessage.
    /// </summary>
    public class UseDModule : IDisposable
    {
        #region Pola

        private Application application;
        private DocumentAction documentAction;

        #endregion

        #region Właściwości

        /// <summary>
        /// Czy operator jest zalogowany i sesja ERP otwarta.
        /// </summary>
        public bool IsLogin { get; private set; }

        /// <summary>
        /// Treść błędu logowania; pusta po udanym logowaniu.
        /// </summary>
        public string LoginErrorMessage { get; private set; } = "";

        /// <summary>
        /// Klucz wyniku ostatniego DodajDokument/Kompletuj.
        /// </summary>
        public bool IsDocumentAdded { get; private set; }

        /// <summary>
        /// Treść wyniku ostatniego DodajDokument/Kompletuj: numer dokumentu albo komunikat błędu.
        /// </summary>
        public string DocumentAddedMessage { get; set; } = "";

        #endregion

        #region Logowanie

        /// <summary>
        /// Loguje operatora do firmy w ERP i otwiera sesję.
        /// </summary>
        public UseDModule(string login, string password, string company, string comPath)
        {
            Logger.DefaultLogger.Log($"ModuleD: Logowanie do ERP Optima: operator={login} firma={company} COMpath={comPath}");
            try
            {
                application = new Application();
                ILogin erpLogin = application.Login(login, password, company);
                OtworzSesje(erpLogin);
            }
            catch (Exception ex)
            {
                LoginErrorMessage = ex.Message;
                Logger.DefaultLogger.Log("ModuleD: Błąd logowania do ERP Optima: " + ex.Message);
            }
        }

        /// <summary>
        /// Otwiera sesję na już zalogowanym operatorze.
        /// </summary>
        internal UseDModule(ILogin erpLogin)
        {
            OtworzSesje(erpLogin);
        }

        private void OtworzSesje(ILogin erpLogin)
        {
            documentAction = new DocumentAction(erpLogin);
            IsLogin = true;
        }

        /// <summary>
        /// Zamyka sesję i wylogowuje operatora; kolejne wywołanie nic nie robi.
        /// </summary>
        public void Wyloguj()
        {
            documentAction = null;
            IsLogin = false;
            if (application != null)
            {
                application.Logout();
                application = null;
                Logger.DefaultLogger.Log("ModuleD: Wylogowano z ERP Optima.");
            }
        }

        public void Dispose()
        {
            Wyloguj();
        }

        #endregion

        #region Zapisy

        /// <summary>
        /// Dodaje kartę towaru; zwraca "OK" albo komunikat błędu.
        /// </summary>
        public string DodajNowyTowar(Product product)
        {
            return documentAction.DodajNowyTowar(product);
        }

        /// <summary>
        /// Zapisuje dokument; przy isAI pozycje trafiają do podarkusza arkusza inwentaryzacyjnego
        /// inwId, według metody inwMethod.
        /// </summary>
        public void DodajDokument(PrivovioDocument document, bool isAI, int inwId, int inwMethod)
        {
            UstawWynik(isAI
                ? documentAction.DodajAIP(document, inwId, inwMethod)
                : documentAction.DodajDokument(document));
        }

        /// <summary>
        /// Realizuje (kompletuje) istniejący dokument ERP o numerze dokumentu.
        /// </summary>
        public void Kompletuj(PrivovioDocument document)
        {
            UstawWynik(documentAction.Kompletuj(document));
        }

        private void UstawWynik(Dictionary<bool, string> wynik)
        {
            var wpis = wynik.First();
            IsDocumentAdded = wpis.Key;
            DocumentAddedMessage = wpis.Value;
        }

        #endregion
    }
}
