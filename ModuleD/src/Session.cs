using CDNBase;

namespace ModuleD
{
    /// <summary>
    /// Sesja ERP Optima otwarta dla zalogowanego operatora. Klasy pochodne (DocumentAction) tworzą
    /// przez nią obiekty ERP (CreateObject), zapisują zmiany (Save) i czytają przez jej połączenie
    /// ADO (Connection).
    /// </summary>
    public class Session
    {
        #region Właściwości

        /// <summary>
        /// Obiekt sesji ERP.
        /// </summary>
        protected AdoSession Sesja { get; private set; }

        #endregion

        #region Konstruktor

        /// <summary>
        /// Otwiera sesję ERP dla podanego logowania.
        /// </summary>
        public Session(ILogin login)
        {
            Sesja = login.CreateSession();
        }

        #endregion
    }
}
