using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Unity;

namespace Privovio.Enova365Plugin
{
    /// <summary>
    /// The "Enova" name is presumably what the plugin is registered and looked up under, so
    /// changing it would change how callers find the plugin.
    /// </summary>
    [PluginName("Enova")]
    public class Enova365Plugin : IBasePlugin, IWarehousePlugin
    {
        /// <summary>
        /// Every read resolves through the container. Because of the registration in the static
        /// constructor, this returns the same shared instance each time rather than a new object.
        /// </summary>
        public static Enova365Plugin Instance { get { return CommonLib.ContainerFactory.DIContainer.Resolve<Enova365Plugin>(); } }


        /// <summary>
        /// This runs once, before the first use of the type. It registers the class with a
        /// container-controlled lifetime, so there is one instance per container. Instance depends
        /// on this registration having happened.
        /// </summary>
        static Enova365Plugin()
        {
             // If this were registered with the default lifetime instead, each Resolve would build
             // a fresh object. PluginState would then not survive between calls.
             CommonLib.ContainerFactory.DIContainer.RegisterType<Enova365Plugin>(new Unity.Lifetime.ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// This lock guards the members that callers may hit concurrently. Each instance has its
        /// own lock, and the singleton registration makes it effectively one lock.
        /// </summary>
        private object thisLock = new object();

        public Enova365Plugin()
        {
            // This keeps Working from being overwritten if the constructor runs when that
            // state is already set. Otherwise a new object starts in the Registered state.
            if (this.PluginState != PluginStateEnum.Working)
                this.PluginState = PluginStateEnum.Registered;
        }

        public PluginStateEnum PluginState { get; private set; }
        /// <summary>
        /// The connection, its string and the row limit are static, so they are shared by every
        /// instance and kept across calls to Initialize.
        /// </summary>
        private static SqlConnection sqlConn { get; set; }
        private static string sqlConnString { get; set; }
        /// <summary>
        /// This is the row limit read from configuration. Nothing in this file reads it yet.
        /// </summary>
        private static int selectTop { get; set; }
        public void Initialize(ConfigSettings config)
        {
            // The state is set to Working before the database is touched. If opening the
            // connection throws, the plugin still reports Working.
            this.PluginState = PluginStateEnum.Working;
            // The default is 100 rows. It is replaced only when SqlTop parses as an int. A null,
            // empty or non-numeric value keeps 100. Zero or negative numbers parse and are taken
            // as they are, so "0" gives 0 and "-5" gives -5.
            selectTop = 100;
            int d = 0;
            if (int.TryParse(config.SqlTop, out d))
                selectTop = d;

            // The decoder is disposed as soon as the connection string is built. Only the
            // resulting string is kept.
            using (Privovio.CommonLib.PassDecode pd = new CommonLib.PassDecode())
            {
                // The string is rebuilt on every Initialize. An already open sqlConn keeps using
                // the string it was opened with, because isDBopen returns early in that case.
                sqlConnString = pd.GetSqlConnString(config.PublicNumber, config.ConnectionString);
            }

            // This opens the connection now, so configuration problems show up at initialisation
            // and not on the first query. Failures from Open propagate out of Initialize as
            // exceptions.
            bool db_open = isDBopen();

            // This only logs "open" or "close". Any exception from isDBopen skips the log line
            // entirely.
            Logger.DefaultLogger.Log(String.Format("EnovaPlugin Initialize plugin: db={0} ", db_open ? "open" : "close"));

        }
        /// <summary>
        /// This only changes the state. The static connection stays as it is.
        /// </summary>
        public void Finalize()
        {
            this.PluginState = PluginStateEnum.NotInitialized;
        }
        /// <summary>
        /// An open connection is reused. Any other state, including Closed or Broken, replaces it
        /// with a new connection built from sqlConnString.
        /// </summary>
        private bool isDBopen()
        {
            if (sqlConn != null && sqlConn.State == ConnectionState.Open) return true;

            // The previous connection object, if there was one, is dropped here without being
            // closed.
            sqlConn = new SqlConnection(sqlConnString);
            // SqlConnection.Open throws when it cannot connect. So in practice the false branch
            // below is reached only if Open returns without leaving the connection open.
            sqlConn.Open();
            if (sqlConn.State == ConnectionState.Open) return true;
            return false;
        }

        /// <summary>
        /// Metoda do pobierania wszystkich kartotek magazynowych produktów.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>

        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProducts(string privovio)
        {
            // All lookup methods in this class return null, so callers must treat null as "no
            // data" and not as an error.
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o nazwie spełniającej wzorzec.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="name">
        /// Nazwa lub początek nazwy produktu.
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByFromName(string privovio, string name)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o nazwie spełniającej wzorzec.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="name">
        /// Nazwa lub początek nazwy produktu.
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByLocation(string privovio, string name)
        {
            return null;
        }
        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o symbolu spełniającym wzorzec.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="symbol">
        /// Symbol lub początek Symbolu produktu.
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsBySymbol(string privovio, string symbol)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o numerze EAN spełniającym wzorzec.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="ean">
        /// Numer EAN lub początek numeru EAN produktu.
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByFromEan(string privovio, string ean)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o numerze EAN spełniającemu wzorzec.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="ean">
        /// Numer EAN lub kod towaru.
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByEan(string privovio, string ean)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów z pozycjami magazynowymi.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="id">
        /// Numer Id magazynu.
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByWarehouse(string privovio, string id)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o numerze EAN spełniającemu wzorzec pokazująca tylko produkty jeśli stan>0.
        /// </summary>
        /// <param name="privovio">
        /// Nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="id">
        /// Numer wybranego magazynu.
        /// </param>
        /// <param name="ean">
        /// Numer EAN lub kod towaru.
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
            return null;
        }
        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o numerze EAN spełniającemu wzorzec pokazująca tylko produkty jeśli stan>0.
        /// Uwzględnia ceny dla kontrahenta
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="id">
        /// Numer wybranego magazynu.
        /// </param>
        /// <param name="ean">
        /// Numer EAN lub Produktu.
        /// </param>
        /// <param name="contr">
        /// Kod Kontrahenta lub puste
        /// </param>
        
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o nazwie produktu pokazująca tylko produkty jeśli stan>0.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="id">
        /// Numer wybranego magazynu.
        /// </param>
        /// <param name="name">
        /// Początek nazwy produktu
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {
            return null;
        }




        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o symbolu pokazująca tylko produkty jeśli stan>0.
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="id">
        /// Numer wybranego magazynu.
        /// </param>
        /// <param name="symbol">
        /// Początek symbolu produktu
        /// </param>
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {
            return null;
        }
        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o nazwie produktu pokazująca tylko produkty jeśli stan>0.
        /// Uwzględnia ceny dla kontrahenta
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="id">
        /// Numer wybranego magazynu.
        /// </param>
        /// <param name="name">
        /// Początek nazwy produktu
        /// </param>
        /// <param name="contr">
        /// Kod Kontrahenta lub puste
        /// </param>
        
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania kartotek magazynowych produktów o symbolu pokazująca tylko produkty jeśli stan>0.
        /// Uwzględnia ceny dla kontrahenta
        /// </summary>
        /// <param name="privovio">
        /// nazwa wywołującej aplikacji.
        /// </param>
        /// <param name="id">
        /// Numer wybranego magazynu.
        /// </param>
        /// <param name="symbol">
        /// Początek symbolu produktu
        /// </param>
        /// <param name="contr">
        /// Kod Kontrahenta lub puste
        /// </param>
        
        /// <returns>
        /// Lista produktów
        /// </returns>
        public object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania wszystkich aktualnie istniejących dokumentów w wybranym magazynie.
        /// </summary>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocuments(string magazynId)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po numerze dokumentu.
        /// </summary>
        /// <param name="number">
        /// Początek numeru do wyszukiwania.
        /// </param>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// /// <param name="info">
        /// Opcjonalny opis do wyszukiwania.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po częsci numeru dokumentu.
        /// </summary>
        /// <param name="number">
        /// Część numeru do wyszukiwania.
        /// </param>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <param name="info">
        /// Opcjonalny opis do wyszukiwania.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsBySuperNumber(string number, string magazynId, string info)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po show_number.
        /// </summary>
        /// <param name="number">
        /// Numer do wyszukiwania.
        /// </param>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <param name="info">
        /// Opcjonalny opis do wyszukiwania.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsByShow(string number, string magazynId, string info)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po part numeru dokumentu i unique_nr.
        /// </summary>
        /// <param name="number">
        /// Numer do wyszukiwania.
        /// </param>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <param name="info">
        /// Opcjonalny opis do wyszukiwania.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsByShowIC(string number, string magazynId, string info)
        {
            return null;
        }





        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po numerze dokumentu.
        /// </summary>
        /// <param name="number">
        /// Część numeru do wyszukiwania.
        /// </param>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po numerze oryginału dokumentu.
        /// </summary>
        /// <param name="number">
        /// Część numeru do wyszukiwania.
        /// </param>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            return null;

        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po np "%/01/2018".
        /// </summary>
        /// <param name="number">
        /// Część numeru do wyszukiwania.
        /// </param>

        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsByDate(string number, string magazynId)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących dokumentów w wybranym magazynie filtrując po np "Firma%".
        /// </summary>
        /// <param name="number">
        /// Część numeru do wyszukiwania.
        /// </param>
        /// <param name="magazynId">
        /// Nazwa wybranego magazynu.
        /// </param>
        /// <returns>
        /// Lista dokumentów.
        /// </returns>
        public object GetDocumentsByContractor(string number, string magazynId)
        {
            return null;
        }


        /// <summary>
        /// Metoda do zatwierdzania w bazie dokumentu zaczytanego z PDA
        /// </summary>
        /// <param name="ob">
        /// Dokument zapisany w strukturze obiektów.
        /// </param>
        /// <returns>
        /// Status wykonanej operacji>
        /// </returns>
        public Dictionary<string, string> CompleteDocument(object ob)
        {
            // The document methods return null, not a status dictionary. Callers indexing the
            // result must check for null first.
            return null;

        }

        /// <summary>
        /// Metoda do zatwierdzania w bazie dokumentu zaczytanego z PDA
        /// </summary>
        /// <param name="ob">
        /// Dokument zapisany w strukturze obiektów.
        /// </param>
        /// <returns>
        /// Status wykonanej operacji>
        /// </returns>
        public Dictionary<string, string> SetDocument(object ob)
        {
            return null;

        }

        /// <summary>
        /// Metoda do edycji i zatwierdzania w bazie dokumentu zaczytanego z PDA
        /// </summary>
        /// <param name="ob">
        /// Dokument zapisany w strukturze obiektów.
        /// </param>
        /// <returns>
        /// Status wykonanej operacji>
        /// </returns>
        public Dictionary<string, string> EditDocument(object ob)
        {
            return null;

        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących kontrahentów.
        /// </summary>
        /// <returns>
        /// Lista kontrahentów.
        /// </returns>
        public object GetContractors
        {
            // This property is evaluated on every read and currently yields null.
            get { return null; }
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących kontrahentów filtrując ich najej nazwę.
        /// </summary>
        /// <param name="name">
        /// Początek nazwy do wyszukiwania.
        /// </param>
        /// <returns>
        /// Lista kontrahentów.
        /// </returns>

        public object GetContractorsByName(string name, string typ)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących kontrahentów filtrując ich najej symbol.
        /// </summary>
        /// <param name="symbol">
        /// Początek symbolu do wyszukiwania.
        /// </param>
        /// <returns>
        /// Lista kontrahentów.
        /// </returns> 

        public object GetContractorsBySymbol(string symbol, string typ)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania aktualnie istniejących kontrahentów filtrując po numerze nip.
        /// </summary>
        /// <param name="nip">
        /// Numer nip do wyszukiwania.
        /// </param>
        /// <returns>
        /// Lista kontrahentów.
        /// </returns> 

        public object GetContractorsByNip(string nip, string typ)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania zdjęcia po EAN
        /// </summary>
        /// <param name="ean">
        /// EAN produktu
        /// </param>
        /// <returns>
        /// Tablica bajtów
        /// </returns> 

        public byte[] GetProductImage(string ean)
        {
            return null;
        }

        /// <summary>
        /// Metoda do pobierania magazynow
        /// </summary>
        /// <returns>
        /// Lista magazynów
        /// </returns> 

        public object GetWarehouses
        {
            get { return null; }
        }

        /// <summary>
        /// Metoda do pobierania informacji o produkcie - dostępnych całościach,korektach itd
        /// </summary>
        /// <param name="val1">
        /// EAN produktu,symbol lub nazwa
        /// </param>
      /// <param name="val2">
        /// id magazynu
        /// </param>

        /// <returns>
        /// Słownik informacji
        /// </returns>
        public Dictionary<string, string> GetInfo(string val1, string val2)
        {
            // This returns an empty dictionary rather than null, so callers can enumerate it
            // without a null check.
            Dictionary<string, string> a = new Dictionary<string, string>();
            return a;
        }
    /// <summary>
    /// This always reports an error. No work context is ever produced for this ERP, and callers are
    /// expected to read isError before using any other field.
    /// </summary>
    public WorkSettings GetWorkSettings()
    {
      // The lock here serialises callers on the same instance. The result does not depend on
      // shared state.
      lock (thisLock)
      {
        // A new object is built on every call, so callers may change it without affecting later
        // calls.
        WorkSettings ws = new WorkSettings()
        {
          isError = true,
          Error = "Brak dla Enova kontekstu pracy"
        };
        return ws;

      }
    }
    /// <summary>
    /// Pobiera partię dla produktu
    /// </summary>
    /// <param name="prodId">Id produktu</param>
    /// <param name="batchSignature">Sygnaturat partii</param>
        public object GetProductBatch(string prodId, string batchSignature)
    {
      // Batch lookups currently yield null for every product and signature.
      return null;
      
    }

    /// <summary>
    /// Pobiera nazwe atrybutu partii dla produktu
    /// </summary>
    /// <param name="prodId">Id produktu</param>
        public object GetProductBatchAttr(string prodId)
    {
      return null;

    }
    /// <summary>
    /// A new list is built on each read, so callers may modify the returned list freely.
    /// </summary>
    public List<string> GetAllowedDocumentTypes
    {
      get
      {
        // This locks on the same object as GetWorkSettings, so the two cannot run at the same time
        // on one instance.
        lock (thisLock)
        {
          // This takes every member name of DocumentTypes as a string. The removals below compare
          // against these names. Renaming an enum member changes whether it is filtered out.
          List<string> l = ((DocumentTypes[])Enum.GetValues(typeof(DocumentTypes))).Cast<DocumentTypes>().Select(v =>
           v.ToString()
            ).ToList();
              // RemoveAll drops every match and does nothing if the name is absent. An entry
              // listed here that is missing from the enum is therefore harmless. The result is the
              // enum names not in this list, in enum order. If every member is listed, the result
              // is empty.
              l.RemoveAll(d => d == "NONE");
              l.RemoveAll(d => d == "PZ");

              l.RemoveAll(d => d == "FZ");

              l.RemoveAll(d => d == "PW");

              l.RemoveAll(d => d == "RW");

              l.RemoveAll(d => d == "INW");

              l.RemoveAll(d => d == "WZ");

              l.RemoveAll(d => d == "FS");

              l.RemoveAll(d => d == "ZK");

              l.RemoveAll(d => d == "ZD");

              l.RemoveAll(d => d == "PC");

              l.RemoveAll(d => d == "PA");

              l.RemoveAll(d => d == "MM");

              l.RemoveAll(d => d == "MW");

              l.RemoveAll(d => d == "MP");

              l.RemoveAll(d => d == "MMW");

              l.RemoveAll(d => d == "MMP");

              // A new member added to DocumentTypes is allowed by default unless a removal is
              // added here.
              l.RemoveAll(d => d == "PWP");
              
                        
          // The log records only the count of allowed types. With all types removed it logs 0.
          CommonLib.Logger.DefaultLogger.Log(string.Format("EnovaPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}", l.Count));


          return l;
        }
      }
    }



  }
}
