/*
 * Sets up two Entity Framework databases and wraps access to them in POCOScenario. The main
 * service database is dropped and rebuilt whenever its model changes, then seeded with two TAK/NIE
 * configuration switches and a set of default restriction keys. The PlantAppsVelvet history
 * database is created only when missing, and its connection string comes from a static field that
 * has to be assigned before a context is built. Each POCOScenario method opens its own short-lived
 * context, runs one query or one batch of changes, saves once and disposes it. Writers return an
 * empty string on success and "Błąd:" plus the exception message on failure, while readers swallow
 * exceptions and return null, an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privovio.Model;
using NLog;
using System.Data.Entity;
using System.Configuration;

namespace Privovio.CommonLib
{
    #region Serwis baza danych
    //inicjowanie bazy - tworzenie od nowa przy zmianie modelu
    public class PrivovioSerwisDBInitializer : DropCreateDatabaseIfModelChanges<PrivovioSerwisDBContext>
    {
        /// <summary>
        /// EF runs this initializer on the first use of the context. Under
        /// DropCreateDatabaseIfModelChanges, any change to the model deletes the whole database,
        /// including logs, users, devices and restrictions, and then Seed below runs again on the
        /// empty schema.
        /// </summary>
        public PrivovioSerwisDBInitializer()
        { }
        //initialized DB created
        protected override void Seed(PrivovioSerwisDBContext context)
        {
            // Seed runs only right after the database has been created, so these defaults are
            // written once per fresh database and not on every start.
            base.Seed(context);
            //wprowadzenie danych domyślnych
            context.dbConfiguration.Add(new EFConfiguration() { Key = "NeedToLoginAllDevices", Info = "Czy uwierzytelniać użytkowników na wszystkich kolektorach?", Value = "NIE" });
            context.dbConfiguration.Add(new EFConfiguration() { Key = "UsePersonRights", Info = "Czy stosować prawa użytkownika czy urządzenia? TAK=użytkownika jeżeli zalogowany a jeżeli nie jest zalogowany to stosuje urządzenia", Value = "NIE" });

            // DeviceId 0 together with UserId 0 marks a default row, not tied to any user or
            // device, and GetDefRestrictions selects exactly these rows. Only Key is exchanged
            // with clients through SetRestrictions and GetRestrictionList; Info is descriptive
            // text.
            context.dbRestriction.Add(new EFRestriction() { Key = "CenaSprz", Info = "Niewidoczna cena sprzedaży towaru", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "CenaZak", Info = "Niewidoczna cena zakupu towaru", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "DokumentyTworzenie", Info = "Brak możliwości tworzenia nowych dokumentów", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "DokumentyEdycja", Info = "Brak możliwości edycji dokumentów", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "DokumentyWyslij", Info = "Brak możliwości wysłania dokumentu do systemu magazynowego", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "DokumentyUsuwanie", Info = "Brak możliwości usuwania dokumentów", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "DokumentyPobierz", Info = "Brak możliwości pobierania do kompletacji dokumentu z systemu magazynowego", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezZK", Info = "Brak uprawnień do dokumentów ZK", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezZD", Info = "Brak uprawnień do dokumentów ZD", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezWZ", Info = "Brak uprawnień do dokumentów WZ", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezPZ", Info = "Brak uprawnień do dokumentów PZ", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezFS", Info = "Brak uprawnień do dokumentów FS", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezFZ", Info = "Brak uprawnień do dokumentów FZ", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezPW", Info = "Brak uprawnień do dokumentów PW", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezRW", Info = "Brak uprawnień do dokumentów RW", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "BezPA", Info = "Brak uprawnień do dokumentów PA", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "KompletacjaKompletuj", Info = "Brak możliwości kompletacji dokumentów", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "KompletacjaWyslij", Info = "Brak możliwości wysłania skompletowanego dokumentu do systemu magazynowego", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "KompletacjaPobierzPobrany", Info = "Brak możliwości pobrania pobranego wcześniej dokumentu do kompletacji", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "PobierzTowary", Info = "Brak możliwości pobrania bazy towarów do ew.pracy offline", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "PobierzKontrah", Info = "Brak możliwości pobrania bazy kontrahentów do ew.pracy offline", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "UstawieniaUstawienia", Info = "Brak zakładki 'Ustawienia' w funkcji Ustawienia", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "UstawieniaTransmisja", Info = "Brak zakładki 'Transmisja' w funkcji Ustawienia", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "UstawieniaMagazyn", Info = "Brak zakładki 'Magazyn' w funkcji Ustawienia", DeviceId = 0, UserId = 0 });
            context.dbRestriction.Add(new EFRestriction() { Key = "UstawieniaLicencja", Info = "Brak zakładki 'Licencja' w funkcji Ustawienia", DeviceId = 0, UserId = 0 });

            // A single SaveChanges writes every seeded configuration and restriction row in one
            // call.
            context.SaveChanges();
        }
    }
    #endregion

    #region Serwis baza danych dla Kolektoryzacji PLANT APPS

    //inicjowanie bazy jeżeli nie istnieje taka
    public class PrivovioSerwisDBInitializerPlantAppsVelvet : CreateDatabaseIfNotExists<PrivovioSerwisDBContextPlantAppsVelvet>
    {
        /// <summary>
        /// Unlike the main initializer, this one never drops an existing database, so an existing
        /// history database is kept.
        /// </summary>
        public PrivovioSerwisDBInitializerPlantAppsVelvet()
        { }
        //initialized DB created
        protected override void Seed(PrivovioSerwisDBContextPlantAppsVelvet context)
        {
            // No default rows are seeded here, so a new history database starts empty.
            base.Seed(context);
        }
    }


    //Context tabele dla usługi serwisu
    public class PrivovioSerwisDBContextPlantAppsVelvet : DbContext
    {
        #region Propery

        //główne logi
        public DbSet<MainLog> dbMainLog { get; set; }
        //lista wszystkich wpisów z programu PlantAppsVelvet
        public DbSet<EFPlantAppsVelvetHistory> dbEFPlantAppsVelvetHistory { get; set; }
        #endregion

        /// <summary>
        /// Only StartConnection sets this flag, to true and only after a successful write. Nothing
        /// in this class sets it back to false.
        /// </summary>
        public static bool IsConnectionAvail = false;
        /// <summary>
        /// The parameterless constructor passes this value to the base DbContext at construction
        /// time, so it has to be assigned before that constructor or StartConnection is used.
        /// </summary>
        public static string PrivovioSerwisConnectionString = "";

        //Dwa możliwe konstruktory - z ustawionego ciągu połączenia i podanego przez użytkownika
        public PrivovioSerwisDBContextPlantAppsVelvet() : this(PrivovioSerwisConnectionString)
        {
            // SetInitializer registers per context type, and the latest registration replaces
            // earlier ones. This constructor chains to the string constructor, which already
            // registers the same kind of initializer, so calling it again here changes nothing.
            Database.SetInitializer(new PrivovioSerwisDBInitializerPlantAppsVelvet());
        }
        public PrivovioSerwisDBContextPlantAppsVelvet(string connectionString) : base(connectionString)
        {
            // Registering in the constructor is early enough because EF runs the initializer
            // lazily, on the first query or save, not when the context is constructed.
            Database.SetInitializer(new PrivovioSerwisDBInitializerPlantAppsVelvet());
        }
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // No custom mapping is added, so both tables follow EF naming and key conventions.
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// sprawdza czy można połączyć się z bazą bez wyjątku, oraz tworzy jeżeli nie istnieje
        /// </summary>
        /// <returns></returns>
        public static string StartConnection()
        {
            // Constructing the context does not open a connection. The database is first reached
            // by the SaveChanges call below.
            using (PrivovioSerwisDBContextPlantAppsVelvet context = new PrivovioSerwisDBContextPlantAppsVelvet(PrivovioSerwisConnectionString))
            {
                try
                {
                    // Writing a start entry is what tests the connection. This first SaveChanges
                    // also triggers the initializer, so a missing database is created at this
                    // point.
                    context.dbMainLog.Add(new MainLog() { Message = "Start PrivovioSerwis", DateStamp = DateTime.Now, DeviceId = 0, UserId = 0 });
                    context.SaveChanges();
                    IsConnectionAvail = true;
                }
                catch (Exception e)
                {
                    // The failure is returned as text and not rethrown, so callers must treat any
                    // non-empty result as a failed connection.
                    return e.Message;
                }
            }
            // An empty string signals that the database was reachable and the start entry was
            // saved.
            return String.Empty;
        }


    }

    #endregion


    #region Object
    /// <summary>
    /// klasa główna dla komunikacji serwisu
    /// </summary>
    public class POCOScenario : IDisposable
    {
        private Guid POCOguid;
        private DateTime POCOdateStamp;

        /// <summary>
        /// No database connection is held by the instance. Every method creates and disposes its
        /// own PrivovioSerwisDBContext or PlantAppsVelvet context.
        /// </summary>
        public POCOScenario()
        {
        }

        #region Logs

        /// <summary>
        /// dodaje log do bazy danych jeżeli prawda - nie pokazywać hasła
        /// </summary>
        /// <param name="deviceId">numer urządzenia</param>
        /// <param name="userId">numer użytkownika</param>
        /// <param name="massage">komunikat</param>
        public void AddToMainLog(int deviceId, int userId, string massage)
        {
            // Any exception, including a failed save, is swallowed, so a logging failure never
            // reaches the caller and leaves no trace.
            try
            {
                // DateStamp uses local server time, like every other timestamp written in this
                // class.
                MainLog log = new MainLog()
                {
                    DateStamp = DateTime.Now,
                    DeviceId = deviceId,
                    UserId = userId,
                    Message = massage
                };
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    db.dbMainLog.Add(log);
                    db.SaveChanges();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// dodaje informację o wysłaniu/pobraniu z programu magazynowego - kartoteka
        /// </summary>
        /// <param name="isFromWarehouse"></param>
        /// <param name="number"></param>
        /// <param name="status"></param>
        public void AddDocumentsLog(bool isFromWarehouse, string number, string status)
        {
            try
            {
                // User and Device are always stored as empty strings, because this method has no
                // parameters for them.
                EFDocumentsLog log = new EFDocumentsLog()
                {
                    IsFromWarehouse = isFromWarehouse,
                    Number = number,
                    DateStamp = DateTime.Now,
                    Status = status,
                    User = "",
                    Device = ""
                    };
                    using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    db.dbDocumentsLog.Add(log);
                    db.SaveChanges();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// dodaje wpis do historii kompletacji dokumentu
        /// </summary>
        /// <param name="mainNumber"></param>
        /// <param name="completionNumber"></param>
        /// <param name="status"></param>
        /// <param name="user"></param>
        /// <param name="device"></param>
        public void AddDocumentsCompletionHistory(string mainNumber, string completionNumber, string status, string user, string device)
        {
            try
            {
                // The entry is linked to its parent document only through MainNumber, which
                // GetCompletionHistory filters on.
                EFDocumentsCompletionHistory log = new EFDocumentsCompletionHistory()
                {
                    MainNumber= mainNumber,
                    CompletionNumber = completionNumber,
                    Status = status,
                    User = user,
                    Device = device,
                    DateStamp = DateTime.Now
                };
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    db.dbDocumentsCompletionHistory.Add(log);
                    db.SaveChanges();
                }
            }
            catch (Exception) { }
        }

        #endregion


        #region Restrictions


        /// <summary>
        /// ostatnia operacja na dokumencie dany numer 
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public EFDocumentsLog GetDocumentsLog(string number)
        {
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // ToList loads every entry for this number in Id order, and LastOrDefault then
                    // picks the highest Id in memory. For entries with Ids 3, 8 and 12 it returns
                    // 12, and if no entry matches it returns null.
                    return db.dbDocumentsLog.Where(d => d.Number == number).OrderBy(o => o.Id).ToList().LastOrDefault();
                }
            }
            catch (Exception) { }
            // Null is also returned on a database error, so the caller cannot tell a failure from
            // a document that has no entries.
            return null;
        }

        /// <summary>
        /// pobiera informacje z serwisu o operacjach na dokumencie
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public List<EFDocumentsCompletionHistory> GetCompletionHistory(string number)
        {
            // Starts as null, so a query error returns null, while a number with no history
            // returns an empty list.
            List<EFDocumentsCompletionHistory> l = null;
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Entries come back oldest first, in insertion (Id) order.
                    l = db.dbDocumentsCompletionHistory.Where(i => i.MainNumber == number).OrderBy(o => o.Id).ToList();
                }
            }
            catch (Exception) { }
            return l;
        }



        /// <summary>
        /// uaktualnia prawa na serwisie dla usera lub dla kolektora - nie używamy w POD bo jest w webservice IMPORTANT jeżeli jest zmiana to rozważyć konieczność logowania
        /// </summary>
        /// <param name="rights"></param>
        /// <param name="what"></param>
        /// <param name="idStr"></param>
        /// <returns></returns>
        public string SetRestrictions(List<string> rights, string what, string idStr)
        {
            try
            {
                // Convert.ToInt32 turns a null string into 0. A non-numeric string such as "abc"
                // throws FormatException, which the catch below turns into the "Błąd:" result.
                int id = Convert.ToInt32(idStr);

                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    bool isChange = false;
                    // The comparison ignores letter case. Any other value of what makes no change
                    // and still returns "", and a null what throws and yields the error string.
                    if (what.ToUpper() == "USER" || what.ToUpper() == "DEVICE")
                    {
                        // Exactly one of the two ids receives the parsed id and the other stays 0.
                        // A user restriction therefore always has DeviceId 0, and a device
                        // restriction always has UserId 0.
                        int UserId = what.ToUpper()=="USER" ? id : 0;
                        int DeviceId = what.ToUpper() == "DEVICE" ? id : 0;

                        //sprawdzić czy jest coś zmianie zanim usuniemy
                        if (what.ToUpper() == "USER") { isChange = db.dbRestriction.Any(r => r.UserId == UserId); }
                        else { isChange = db.dbRestriction.Any(r => r.DeviceId == DeviceId); }

                        // The set for this id is replaced, not merged: all matching rows are
                        // queued for removal, then the new keys are added. With id 0 the filter
                        // also matches the seeded defaults, and for DEVICE it matches every user
                        // row too, since those rows carry DeviceId 0.
                        if (what.ToUpper() == "USER") { db.dbRestriction.RemoveRange(db.dbRestriction.Where(r => r.UserId == UserId)); }
                        else { db.dbRestriction.RemoveRange(db.dbRestriction.Where(r => r.DeviceId == DeviceId)); }

                        // Each key adds both a restriction row and a log row. A key listed twice
                        // is stored twice, because nothing removes duplicates.
                        foreach (var item in rights)
                        {
                            db.dbRestriction.Add(new EFRestriction() { Key = item, Info = "", UserId = UserId, DeviceId = DeviceId });
                            db.dbMainLog.Add(new MainLog() { DateStamp = DateTime.Now, DeviceId = DeviceId, UserId = UserId, Message = "Wprowadzono restrykcję: " + item });
                            isChange = true;
                        }
                        // Example: rights ["BezWZ","CenaZak"], what "user", id "5". Old rows with
                        // UserId 5 are deleted, two rows with UserId 5 and DeviceId 0 plus two log
                        // entries are added, and all of it is saved by this one call.
                        if (isChange)
                        {
                            db.SaveChanges();
                        }
                    }
                }
                return "";
            }
            catch (Exception ex)
            {
                // An error message is the only failure signal. Because SaveChanges runs once, a
                // failed save leaves the old restrictions in place.
                return "Błąd:" + ex.Message;
            }
        }

        /// <summary>
        /// pobiera listę restrykcji dla podanego kolektora lub użytkownika - sprawdzać też w private
        /// </summary>
        /// <param name="isDeviceRest">wymusza filtrowanie dokłądnie na kolektorze czyli ignoruje inne uprawniania (przydatne przy wyświetlaniu uprawnień dla konkretnego kolektora)- else dla usera i użytkownika</param>
        /// <param name="xId"></param>
        /// <returns></returns>
        public List<string> GetRestrictionList(bool isDeviceRest, int xId)
        {
            List<string> l = new List<string>();
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // The flag selects the column to filter on: DeviceId when true, UserId
                    // otherwise. Only the keys are returned, and no default rows are merged in.
                    l = isDeviceRest ?
                        db.dbRestriction.Where(i => i.DeviceId == xId).Select(p => p.Key).ToList() :
                        db.dbRestriction.Where(i => i.UserId == xId).Select(p => p.Key).ToList();

                    //idea działania restrykcji na serwisie - dla PDA i POD polega na wskazaniu preferowanego operatora przed rozpoczęciem pracy
                    //logowanie nie powoduje dodwania nowych restrykcji lecz narzuca liste restrykci na PDA - lub na ODLOGOWANIE zmienia restrykcje na konto deafult
                }
            }
            catch (Exception) { }
            // l starts as an empty list and ToList never yields null, so callers get a list that
            // is empty when nothing matches or the query fails.
            if (l == null) { return new List<string>(); }
            return l;
        }
        /// <summary>
        /// pobiera domyślną listę restrykcji czy domyślni PDA czy domyślni user
        /// </summary>
        /// <returns></returns>
        public List<EFRestriction> GetDefRestrictions()
        {
            List<EFRestriction> l = null;
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Defaults are the rows with both ids 0, as written by Seed.
                    l = db.dbRestriction.Where(i => i.UserId == 0 && i.DeviceId == 0).ToList();
                }
            }
            catch (Exception) { }
            return l;
        }

        /// <summary>
        /// pobiera listę restrykcji na podstawie id użytkownika
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<EFRestriction> GetRestrictions4User(int id)
        {
            List<EFRestriction> l = null;
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Only UserId is checked, so with id 0 this also returns the defaults and
                    // every device row. The result is null on a database error.
                    l = db.dbRestriction.Where(i => i.UserId == id).ToList();
                }
            }
            catch (Exception) { }
            return l;
        }

        /// <summary>
        /// pobiera listę restrykcji na podstawie id kolektora
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<EFRestriction> GetRestrictions4Device(int id)
        {
            List<EFRestriction> l = null;
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Only DeviceId is checked, so with id 0 this also returns the defaults and
                    // every user row. The result is null on a database error.
                    l = db.dbRestriction.Where(i => i.DeviceId == id).ToList();
                }
            }
            catch (Exception) { }
            return l;
        }


        #endregion

        #region Configuration 

        /// <summary>
        /// sprawdza klucz Configuration i podaje czy true czy false - typ danych TAK lub NIE
        /// </summary>
        /// <param name="key">klucz do szukania</param>
        /// <returns></returns>
        public bool GetValueKeyFromConfiguration(string key)
        {
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Keys are matched exactly. A missing key gives false, and so does a null
                    // Value, because its ToUpper throws and the catch falls through.
                    EFConfiguration c = db.dbConfiguration.FirstOrDefault(x => x.Key == key);
                    return c != null && c.Value.ToUpper() == "TAK";
                }
            }
            catch (Exception) { }
            //domyślnie zwracamy false jeżeli coś się nie uda
            return false;
        }

        /// <summary>
        /// zwraca listę wszystkich ustawień
        /// </summary>
        /// <returns></returns>
        public List<EFConfiguration> GetConfigurationList()
        {
            List<EFConfiguration> l = null;
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Returns null on error, otherwise every configuration row.
                    l = db.dbConfiguration.ToList();
                }
            }
            catch (Exception) { }
            return l;
        }

        /// <summary>
        /// ustawia konfigurację na true lub false przez wyczyszczenie wcześniejszej wartości
        /// </summary>
        /// <param name="rights"></param>
        /// <returns></returns>
        public string SetConfiguration(List<string> rights)
        {
            try
            {
                MainLog log = new MainLog()
                {
                    DateStamp = DateTime.Now,
                    DeviceId = 0,
                    UserId = 0,
                    Message = "Zmiana ustawień głównych"
                };
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // ToList loads and tracks every row and sets it to "NIE", so any key not in
                    // the list ends up false after the save.
                    db.dbConfiguration.ToList().ForEach(c => c.Value = "NIE");
                    foreach (var item in rights)
                    {
                        // FirstOrDefault queries by key but returns the instance already tracked
                        // by this context, so "TAK" overwrites the "NIE" set above on the same
                        // object. Keys not found in the table are ignored.
                        EFConfiguration config = db.dbConfiguration.FirstOrDefault(c => c.Key == item);
                        if(config!=null) { config.Value = "TAK"; }
                    }
                    db.dbMainLog.Add(log);
                    // The value changes and the log entry are saved together in one SaveChanges.
                    db.SaveChanges();
                }
                return "";
            }
            catch (Exception ex)
            {
                return "Błąd:" + ex.Message;
            }
        }

        #endregion

        #region Device 

        /// <summary>
        /// pobiera device - null jeżeli nie jest na serwisie
        /// </summary>
        /// <param name="sn"></param>
        /// <returns></returns>
        public EFDevice GetDevice(string sn)
        {
            EFDevice device = null;

            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Serial numbers are matched exactly. Null means the device is not registered
                    // or the query failed.
                    device = db.dbDevice.FirstOrDefault(n=> n.SN == sn);
                }
            }
            catch{}
            return device;
        }

        /// <summary>
        /// dodaje do bazy kolektor - zwraca wprowadzony device lub null jeżeli wystąpi błąd
        /// </summary>
        /// <param name="sn"></param>
        /// <returns></returns>
        public EFDevice AddDevice(string sn)
        {
            // A new device starts with empty Info and Name, no login requirement and
            // BehaviorNumber 0. Nothing checks whether the serial number already exists.
            EFDevice device = new EFDevice() {SN=sn,Info="",Name="", UserLoginRequired=false, BehaviorNumber=0};
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    db.dbDevice.Add(device);
                    db.SaveChanges();
                }
            }
            catch { return null; }
            return device;
        }


        /// <summary>
        /// pobiera listę kolektorów z bazy serwisu
        /// </summary>
        /// <returns></returns>
        public List<EFDevice> GetDevices()
        {
            List<EFDevice> devices = null;

            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Returns null on error, otherwise every registered device.
                    devices = db.dbDevice.ToList();
                }
            }
            catch { }
            return devices;
        }

        /// <summary>
        /// wyłącza wymóg logowania na wszystkich kolektorach i włącza go dla kolektorów z listy numerów seryjnych
        /// </summary>
        /// <param name="rights"></param>
        /// <returns></returns>
        public string SetActiveDevices(List<string> rights)
        {
            try
            {
                MainLog log = new MainLog()
                {
                    DateStamp = DateTime.Now,
                    DeviceId = 0,
                    UserId = 0,
                    Message = "Zmiana ustawień kolektorów"
                };
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // Every device is first set to not require login, so a device whose serial
                    // number is missing from the list ends up false.
                    db.dbDevice.ToList().ForEach(d => d.UserLoginRequired = false);
                    foreach (var item in rights)
                    {
                        EFDevice device = db.dbDevice.FirstOrDefault(d => d.SN == item);

                        // Unknown serial numbers are skipped without error. Known ones are
                        // switched on through the tracked instance, so the change is saved below.
                        if (device != null) { device.UserLoginRequired = true; }
                    }
                    db.dbMainLog.Add(log);
                    db.SaveChanges();
                }
                return "";
            }
            catch (Exception ex)
            {
                return "Błąd:" + ex.Message;
            }
        }

        #endregion


        #region Users 

        /// <summary>
        /// dodaje nowego użytkownika do bazy - kontroluje czy symbol użytkownika nie występuje już wcześniej. Zwraca pusty jeżeli OK lub z komunikatem jeżeli błąd
        /// </summary>
        /// <param name="privovioUser"></param>
        /// <returns></returns>
        public string AddUser(PrivovioUser privovioUser)
        {
            // Null fields are replaced with "" on the caller's object too, before the duplicate
            // check, so a null Symbol is checked and stored as an empty symbol.
            if (privovioUser.Name == null) { privovioUser.Name = "";}
            if (privovioUser.Symbol == null) { privovioUser.Symbol = ""; }
            if (privovioUser.Pass == null) { privovioUser.Pass = ""; }
            EFUser user = new EFUser() { Name = privovioUser.Name, Symbol = privovioUser.Symbol, Pass = privovioUser.Pass, IsActive =privovioUser.IsActive };
            MainLog log = new MainLog() { DateStamp = DateTime.Now, DeviceId = 0, UserId = 0, Message = "Dodano nowego użytkownika: "+ privovioUser.Name };
            try
            {
                string ret = ""; 
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // The symbol must be unique. An empty symbol can therefore be added only once,
                    // and the second attempt takes the else branch.
                    if (db.dbUser.FirstOrDefault(u => u.Symbol == privovioUser.Symbol) == null)
                    {
                        db.dbUser.Add(user);
                        db.dbMainLog.Add(log);
                        db.SaveChanges();
                    }
                    else { ret = "Istnieje już użytkownik o takm symbolu."; }
                }
                // "" means the user was added. Otherwise the text is either the duplicate message
                // or an error message.
                return ret;
            }
            catch (Exception ex)
            {
                return "Błąd:"+ex.Message;
            }
        }

        /// <summary>
        /// sprawdza czy operator jest poprawny oraz zwraca prawa użytkownika przypisane jako restrykcje
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="pass"></param>
        /// <returns>lista restrykcji i dodatkowa UserLogged z nazwą usera</returns>
        public List<string> LoginUserAndGetRestrictions(string symbol, string pass)
        {
            List<string> l = null;
            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    EFUser user = db.dbUser.FirstOrDefault(u => u.Symbol == symbol);
                    // Symbol and password are both compared as exact, case-sensitive strings. Only
                    // these two fields decide the result.
                    if (user != null && user.Pass == pass)
                    {
                        //znaleziony użytkownik o podanym haśle i symbolu = Zwróć restrykcje
                        List<string> restrictions = (db.dbRestriction.Where(u => u.UserId == user.Id).Select(r => r.Key).ToList());
                        if (restrictions == null) { restrictions = new List<string>(); }
                        // The marker is always appended last. Example: a user named Operator1 with
                        // the restriction BezPZ gets ["BezPZ","UserLogged=Operator1"].
                        restrictions.Add(String.Format("UserLogged={0}", user.Name));
                        l = restrictions;
                    }
                }
            }
            catch { }
            // Null means an unknown symbol, a wrong password or a database error. A successful
            // login always returns at least the UserLogged entry.
            return l;
        }



        /// <summary>
        /// ustawia wszystkich użytkowników jako nieaktywnych i aktywuje tych o symbolach z listy
        /// </summary>
        /// <param name="symbols"></param>
        /// <returns></returns>
        public string SetActiveUsers(List<string> symbols)
        {
            try
            {
                MainLog log = new MainLog()
                {
                    DateStamp = DateTime.Now,
                    DeviceId = 0,
                    UserId = 0,
                    Message = "Zmiana aktywnych użytkowników"
                };
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // All users are deactivated first, so any symbol missing from the list leaves
                    // that user inactive after the save.
                    db.dbUser.ToList().ForEach(u => u.IsActive = false);
                    foreach (var item in symbols)
                    {
                        EFUser user = db.dbUser.FirstOrDefault(u => u.Symbol == item);
                        // Unknown symbols are skipped. Matches are tracked instances, so setting
                        // IsActive here is enough for SaveChanges below.
                        if (user != null) { user.IsActive = true; };
                    }
                    db.dbMainLog.Add(log);
                    db.SaveChanges();
                }
                return "";
            }
            catch (Exception ex)
            {
                return "Błąd:" + ex.Message;
            }
        }

        /// <summary>
        /// pobiera listę wszystkich użytkowników bez restrykcji - możliwość pobrania tylko aktywnych
        /// </summary>
        /// <param name="activeOnly"></param>
        /// <returns></returns>
        public List<EFUser> GetUsers(bool activeOnly=false)
        {
            List<EFUser> l = new List<EFUser>();

            try
            {
                using (PrivovioSerwisDBContext db = new PrivovioSerwisDBContext())
                {
                    // activeOnly keeps only users with IsActive true; otherwise the full table is
                    // returned with no filtering.
                    l = activeOnly? db.dbUser.Where(a=> a.IsActive == true).ToList(): db.dbUser.ToList();
                }
            }
            catch (Exception ) { }
            // Callers always receive a list, which is empty on a database error.
            if (l != null) { return l; }
            return new List<EFUser>();
        }

        #endregion

        #region BEHAVIOR - PlantAppsVelvet

        /// <summary>
        /// Dodaje wpis do historii odczytu co odczytano i kiedy
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="deviceName"></param>
        /// <param name="entryCode">kod z wejścia</param>
        /// <param name="tamborCode">jakie czynności wykonano</param>
        /// <param name="messageResponse">komunikat odpowiedzi</param>
        /// <returns></returns>
        public string AddMessageFromPlantAppsVelvet(string deviceId, string deviceName, string entryCode, string tamborCode, string messageResponse)
        {
            // The entry is built before the try block, so only the database work below is guarded.
            // Its timestamp is the time of the call.
            EFPlantAppsVelvetHistory entry = new EFPlantAppsVelvetHistory() { EntryCode = entryCode, TamborCode = tamborCode, Message = messageResponse, DateStamp = DateTime.Now, DeviceId = deviceId, DeviceName = deviceName };
            try
            {
                // The parameterless constructor reads the static PrivovioSerwisConnectionString,
                // so StartConnection's setup must already have assigned it.
                using (PrivovioSerwisDBContextPlantAppsVelvet db = new PrivovioSerwisDBContextPlantAppsVelvet())
                {
                    db.dbEFPlantAppsVelvetHistory.Add(entry);
                    db.SaveChanges();
                }
            }     
            catch { }
            // Always returns "", even when the save failed, so callers cannot detect a lost
            // history entry.
            return "";
        }

        /// <summary>
        /// pobiera historię obsługi PlantAppsVelvet z ostatnie 100 zdarzeń
        /// </summary>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        public List<EFPlantAppsVelvetHistory> GetPlantAppsHistory(string deviceName)
        {
            List<EFPlantAppsVelvetHistory> l = null;
            try
            {
                using (PrivovioSerwisDBContextPlantAppsVelvet db = new PrivovioSerwisDBContextPlantAppsVelvet())
                {
                    // Filters by exact device name, sorts newest first by Id and keeps at most 100
                    // entries. The result is null on a database error.
                    l = db.dbEFPlantAppsVelvetHistory.Where(i => i.DeviceName == deviceName).OrderByDescending(id => id.Id).Take(100).ToList();
                }
            }
            catch { }
            return l;
        }

        #endregion 
   
        /// <summary>
        /// Nothing to release here, since every method disposes its own context before returning.
        /// </summary>
        public void Dispose()
        {
        }
    }

    #endregion
}
