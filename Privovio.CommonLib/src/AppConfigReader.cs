/*
 * Reads the executable's App.config through ConfigurationManager and turns it into per-plugin
 * settings and a few single values. Each plugin is an appSettings entry whose key contains
 * "Plugin" and whose value is a semicolon-separated list of marker=value segments.
 * ReadConfiguration parses each entry into a ConfigSettings, fills in defaults, and stores it in a
 * dictionary keyed by the appSettings key. That dictionary is built on the first read of
 * Configuration and guarded by isConfigurationRead. The port, DB context, log-deletion and
 * PrivovioSerwis connection-string properties reopen the file on every access and fall back to a
 * default instead of throwing. Building the plugin dictionary also decodes the admin password into
 * the static AdminPass.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Privovio.CommonLib
{
    /// <summary>
    /// Klasa obsługuje plik configuracji App.config jeżeli nie potrzebna możliwość zapisu ustawień
    /// </summary>
    public class AppConfigReader : IAppConfigReader
    {
        /// <summary>
        /// Nothing is read here: the constructor only prepares an empty dictionary and clears the
        /// flag, so the file is first touched when Configuration is read.
        /// </summary>
        public AppConfigReader()
        {
            isConfigurationRead = false;
            configuration = new Dictionary<string, ConfigSettings>();
        }

        /// <summary>
        /// Hasło dostępu do Section Manager
        /// </summary>
        public static string AdminPass = "";

        /// <summary>
        /// Metoda zwraca mi cała konfigurację dla wszystkich wtyczek (Plugin). Zapamiętuje ją sobie, po ewentualnym odczytaniu
        /// z pliku (App.config), jeżeli konfiguracja jest już odczytana pomija ten krok
        /// </summary>
        public IDictionary<string, ConfigSettings> Configuration
        {
            // On the first get this runs ReadConfiguration, which sets isConfigurationRead only
            // when it finishes. Later gets return the same dictionary instance without opening the
            // file again. An exception from ReadConfiguration passes out of this getter.
            get
            {
                if (!isConfigurationRead) ReadConfiguration();

                return configuration;
            }
        }


        /// <summary>
        /// Odczyt ustawień z pliku app.config z niewielkim zapisaniem wstecz  
        /// </summary>
        public string ConfigSetingsDBContext
        {
            // Unlike Configuration, nothing is cached here: each get opens and reads the config
            // file again, so a changed file is seen on the next access.
            get
            {
                return readOnlyDBContext();

            }
        }

        /// <summary>
        /// Odczyt ustawień z pliku app.config z niewielkim zapisaniem wstecz 
        /// uwaga- szczególne znaczenie dla notification service
        /// </summary>
        public string ConfigSetingsPort
        {
            // The port comes back as text, not as a number. No format or range check is made, and
            // "2222" replaces only a missing key, an empty value or a read failure.
            get
            {
                return readOnlyPort();

            }
        }

        /// <summary>
        /// Odczyt ustawień z pliku app.config z niewielkim zapisaniem wstecz  
        /// </summary>
        public int ConfigSetingsLogsDelete
        {
            // Returns 0 whenever the value is missing or cannot be parsed, so a configured 0
            // cannot be told apart from no setting.
            get
            {
                return readOnlyLogsDelete();

            }
        }

        /// <summary>
        /// Odczyt ustawień z pliku (App.config) dla para0metru Port
        /// </summary>
        /// <returns></returns>
        private string readOnlyPort()
        {
            // Any exception from opening or reading the file is swallowed and turned into the
            // default port.
            try
            {
                //Odczytuję cała konfiguracje (od razu z zapisem)
                var appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // Matching is by substring, not by exact name: the first key in AllKeys order that
                // contains "OwinAppStartupPort" is used, so a key such as "MyOwinAppStartupPort"
                // also matches.
                var keyName = appConfig.AppSettings.Settings.AllKeys.FirstOrDefault(a => a.Contains("OwinAppStartupPort"));

                // Example: with no matching key the result is "2222"; a key with value "" also
                // gives "2222" through the next line; a value "9000" gives "9000".
                var value = string.IsNullOrEmpty(keyName) ? "2222" : appConfig.AppSettings.Settings[keyName].Value;

                return string.IsNullOrEmpty(value) ? "2222" : value;
            }
            catch (Exception)
            {
                return "2222";
            }
        }

        /// <summary>
        /// Odczyt ustawień z pliku (App.config) dla DBContext (ZalvoliaA lub ZalvoliaB)
        /// </summary>
        /// <returns></returns>
        private string readOnlyDBContext()
        {
            try
            {
                //Odczytuję cała konfiguracje (od razu z zapisem)
                var appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // The same substring rule applies: the first key in AllKeys order whose name
                // contains "DBContext" is used.
                var keyName = appConfig.AppSettings.Settings.AllKeys.FirstOrDefault(a => a.Contains("DBContext"));

                // "ZalvoliaA" is the default when the key is missing, its value is empty, or
                // reading the file fails.
                var value = string.IsNullOrEmpty(keyName) ? "ZalvoliaA" : appConfig.AppSettings.Settings[keyName].Value;

                return string.IsNullOrEmpty(value) ? "ZalvoliaA" : value;
            }
            catch (Exception)
            {
                return "ZalvoliaA";
            }
        }

        /// <summary>
        /// Odczyt ustawień z pliku (App.config) dla parametru LogsDelete
        /// </summary>
        /// <returns></returns>
        private int readOnlyLogsDelete()
        {
            // A failure to open or read the file gives 0, the same as a missing key.
            try
            {
                //Odczytuję cała konfiguracje (od razu z zapisem)
                var appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // The first key containing "LogsDelete" wins; with no such key the text "0" is
                // parsed.
                var keyName = appConfig.AppSettings.Settings.AllKeys.FirstOrDefault(a => a.Contains("LogsDelete"));

                var value = string.IsNullOrEmpty(keyName) ? "0" : appConfig.AppSettings.Settings[keyName].Value;
                var valInt = 0;

                // Example: "30" gives 30 and " 30 " gives 30. "30d", an empty value or a number
                // beyond int range gives 0. A negative value such as "-5" is returned as it is.
                return int.TryParse(value, out valInt) ? valInt : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Odczyt connection string z pliku app.config z niewielkim zapisaniem wstecz  
        /// </summary>
        public string ConfigSetingsPrivovioSerwisConnectionString
        {
            get
            {
                return privovioSerwisConnectionString();

            }
        }

        /// <summary>
        /// Odczyt ustawień z pliku (App.config) dla PrivovioSerwis
        /// </summary>
        /// <returns></returns>
        private string privovioSerwisConnectionString()
        {
            // Stays empty if the PublicNumber read fails or no key matches, and the empty value is
            // still passed to the decoder below.
            var publicNumber = "";

            // This read is kept apart from the connection-string read, so its failure is ignored
            // and the second step still runs.
            try
            {
                //Odczytuję cała konfiguracje (od razu z zapisem)
                var appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Here the first key containing "PublicNumber" is taken.
                var keyName = appConfig.AppSettings.Settings.AllKeys.FirstOrDefault(a => a.Contains("PublicNumber"));

                publicNumber = string.IsNullOrEmpty(keyName) ? "" : appConfig.AppSettings.Settings[keyName].Value;
            }
            catch
            {
            }

            try
            {
                // A missing "PrivovioSerwis" entry causes a null dereference, and the catch below
                // turns that into "False".
                var connectionString = ConfigurationManager.ConnectionStrings["PrivovioSerwis"].ConnectionString;

                // The connection string is taken from ConfigurationManager.ConnectionStrings
                // rather than from the appConfig object opened above. It is passed with the
                // PublicNumber value to PassDecode.GetSqlConnString, and that result is returned
                // unchanged.
                return new PassDecode().GetSqlConnString(publicNumber, connectionString);
            }
            catch (Exception)
            {
                // Callers receive the text "False" rather than an exception, so a returned value
                // has to be compared with it before it is used as a connection string.
                return "False";
            }
        }

        #region private - Process reading config

        /// <summary>
        /// Set only at the very end of a complete ReadConfiguration run. While it is false, every
        /// Configuration get starts a new read.
        /// </summary>
        private bool isConfigurationRead;
        /// <summary>
        /// Keyed by the appSettings key of each plugin entry, that is, the key containing "Plugin",
        /// not by the plugin's Name value.
        /// </summary>
        private IDictionary<string, ConfigSettings> configuration;

        /// <summary>
        /// Odczyt ustawień z pliku (App.config) do zmiennych
        /// </summary>
        /// <returns></returns>
        private void ReadConfiguration()
        {
            // These three values are read once, before the plugin loop. CustomizationCode and
            // publicNumber are copied into every ConfigSettings, and the last two feed the
            // AdminPass decoding.
            string CustomizationCode = "";
            string publicNumber = "";
            string adminPassEncoded = "";
            try
            {
                //Odczytuję cała konfiguracje (od razu z zapisem)
                var appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // The file is saved back before any reading starts. This is the write-back that
                // the property summaries refer to. It comes before GetSection: Mono's Save drops a
                // connectionStrings section that has been read and not changed.
                appConfig.Save();

                //Get the connection strings section.
                var conSection = (ConnectionStringsSection)appConfig.GetSection("connectionStrings");

                //Read Customization code from config file
                var keyName = appConfig.AppSettings.Settings.AllKeys.Where((key) => key.Contains("Customization"));

                // When several keys contain "Customization", each one overwrites the previous
                // value, so the last in AllKeys order wins. With no such key the empty string
                // stays.
                foreach (String temp in keyName)
                {
                    CustomizationCode = appConfig.AppSettings.Settings[temp].Value;
                }

                //Read Admin Password (to Config Panel) from config file (to decode)
                var adminPassKeyName = appConfig.AppSettings.Settings.AllKeys.Where((key) => key.Contains("Admin"));

                // The same last-match rule applies to keys containing "Admin", whatever else their
                // names hold.
                foreach (String temp in adminPassKeyName)
                {
                    adminPassEncoded = appConfig.AppSettings.Settings[temp].Value;
                }

                //Read PublicNumber code from config file
                keyName = appConfig.AppSettings.Settings.AllKeys.Where((key) => key.Contains("PublicNumber"));

                // Last match wins here too, which is the opposite of the first-match rule in
                // privovioSerwisConnectionString.
                foreach (String temp in keyName)
                {
                    publicNumber = appConfig.AppSettings.Settings[temp].Value;
                }
                //Read Plugin from config file
                keyName = appConfig.AppSettings.Settings.AllKeys.Where((key) => key.Contains("Plugin"));

                // Dla wszystkich wtyczek dopisuję odpowiednie ustawienia
                foreach (String temp in keyName)
                {
                    //Odczytuję dane i przydzielam ich kolejność
                    var values = appConfig.AppSettings.Settings[temp].Value.Split(';').ToList();
                    // Example: the value "Name=WaproMag;expPath=D:\Exp;Ceny=brutto" splits into
                    // three segments. Each setting below is found by the first segment that
                    // contains its marker.
                    var pluginName = values.FirstOrDefault(n => n.Contains("Name="));



                    // An entry with no non-empty Name segment is skipped: it is not added to the
                    // dictionary and does not run the AdminPass decoding.
                    if (!string.IsNullOrEmpty(pluginName))
                    {
                        //Nazwa wtyczki
                        pluginName = pluginName.Replace("Name=", "");

                        // Path settings that are not empty are made to end with a backslash, so a
                        // file name can be appended directly. "D:\Exp" becomes "D:\Exp\",
                        // "D:\Exp\" stays as it is, and a missing or empty segment gives "".
                        var expPath = values.FirstOrDefault(n => n.Contains("expPath=")); //Katalog wymienny
                        if (string.IsNullOrWhiteSpace(expPath))
                            expPath = "";
                        expPath = expPath.Replace("expPath=", "");
                        if (expPath.Length > 0 && expPath[expPath.Length - 1] != '\\')
                        {
                            expPath = expPath + '\\';
                        }

                        // Unlike the path settings, the iqaFile value gets no trailing backslash.
                        var iqaFile = values.FirstOrDefault(n => n.Contains("iqaFile="));
                        if (string.IsNullOrWhiteSpace(iqaFile))
                            iqaFile = "";
                        iqaFile = iqaFile.Replace("iqaFile=", ""); ;

                        var impPath = values.FirstOrDefault(n => n.Contains("impPath=")); //Katalog wymienny
                        if (string.IsNullOrWhiteSpace(impPath))
                            impPath = "";
                        impPath = impPath.Replace("impPath=", "");
                        if (impPath.Length > 0 && impPath[impPath.Length - 1] != '\\')
                        {
                            impPath = impPath + '\\';
                        }

                        var imagePath = values.FirstOrDefault(n => n.Contains("jpgPath=")); //Katalog ikon
                        if (string.IsNullOrWhiteSpace(imagePath))
                            imagePath = "";
                        imagePath = imagePath.Replace("jpgPath=", "");
                        if (imagePath.Length > 0 && imagePath[imagePath.Length - 1] != '\\')
                        {
                            imagePath = imagePath + '\\';
                        }

                        // A missing segment gives "netto", which is stored upper-cased as "NETTO".
                        // A present but empty "Ceny=" gives "", because the whitespace check looks
                        // at the whole segment, not at the value.
                        var jakieCeny = values.FirstOrDefault(n => n.Contains("Ceny=")); //Jakie ceny są pobierane
                        if (string.IsNullOrWhiteSpace(jakieCeny))
                            jakieCeny = "netto";
                        jakieCeny = jakieCeny.Replace("Ceny=", "");
                        var jakieCenyUpper = jakieCeny.ToUpper();

                        // The default "All" is stored exactly as written, with no change of case.
                        var CT = values.FirstOrDefault(n => n.Contains("CT=")); //Domyślny typ kontrahenta
                        if (string.IsNullOrWhiteSpace(CT))
                            CT = "All";
                        CT = CT.Replace("CT=", "");
                        var ContractorTypeDefault = CT;


                        var inactiveProducts = values.FirstOrDefault(n => n.Contains("InactiveProducts=")); //Czy pokazywać nieaktywne produkty
                        if (string.IsNullOrWhiteSpace(inactiveProducts))
                            inactiveProducts = "False";
                        inactiveProducts = inactiveProducts.Replace("InactiveProducts=", "");
                        // A flag is true only for the text true in any letter case; "1", "yes" or
                        // an empty value all give false. The same rule holds for the flags that
                        // follow.
                        var showInactiveProductsFromPCMarket = inactiveProducts.ToUpper() == "TRUE";

                        var cInEDI = values.FirstOrDefault(n => n.Contains("CInEDI="));
                        if (string.IsNullOrWhiteSpace(cInEDI))
                            cInEDI = "False";
                        cInEDI = cInEDI.Replace("CInEDI=", "");
                        var AddCNameToEdiFile = cInEDI.ToUpper() == "TRUE";

                        var noNrInEDI = values.FirstOrDefault(n => n.Contains("NoNrInEDI="));
                        if (string.IsNullOrWhiteSpace(noNrInEDI))
                            noNrInEDI = "False";
                        noNrInEDI = noNrInEDI.Replace("NoNrInEDI=", "");
                        var NoAddNrToEdiFile = noNrInEDI.ToUpper() == "TRUE";

                        var PLUstring = values.FirstOrDefault(n => n.Contains("PLU="));
                        if (string.IsNullOrWhiteSpace(PLUstring))
                            PLUstring = "False";
                        PLUstring = PLUstring.Replace("PLU=", "");
                        var PLU = PLUstring.ToUpper() == "TRUE";

                        //Odczytuję wartość dla kompletacji jak ceny i barcode w osobnym wierszu
                        var isManyBarcodeForCompletion = values.FirstOrDefault(n => n.Contains("CompletionEANs=")); // Czy w Wydaniu wewnętrznym dla kompletacji EANy w osobnych wierszach
                        if (string.IsNullOrWhiteSpace(isManyBarcodeForCompletion))
                            isManyBarcodeForCompletion = "False";
                        isManyBarcodeForCompletion = isManyBarcodeForCompletion.Replace("CompletionEANs=", "");
                        var isManyBarcodeForCompletionBool = isManyBarcodeForCompletion.ToUpper() == "TRUE";

                        //Odczyt czy do kompletacji jak ceny brane z programu magazynowego
                        var isSalesPriceForCompletion = values.FirstOrDefault(n => n.Contains("CompletionPrice=")); // Czy w Wydaniu wewnętrznym ceny dla kompletacji brać ze sprzedaży
                        if (string.IsNullOrWhiteSpace(isSalesPriceForCompletion))
                            isSalesPriceForCompletion = "False";
                        isSalesPriceForCompletion = isSalesPriceForCompletion.Replace("CompletionPrice=", "");
                        var isSalesPriceForCompletionBool = isSalesPriceForCompletion.ToUpper() == "TRUE";

                        //Czy rezerwować przy skanowaniu w Wydaniu
                        var reservationString = values.FirstOrDefault(n => n.Contains("Res="));
                        if (string.IsNullOrWhiteSpace(reservationString))
                            reservationString = "False";
                        reservationString = reservationString.Replace("Res=", "");
                        var isStockReservation = reservationString.ToUpper() == "TRUE";

                        var userLoginFromDBStore = values.FirstOrDefault(n => n.Contains("UserLogin="));
                        if (string.IsNullOrWhiteSpace(userLoginFromDBStore))
                            userLoginFromDBStore = "";
                        userLoginFromDBStore = userLoginFromDBStore.Replace("UserLogin=", "");

                        var userLoginIdFromDBStore_string = values.FirstOrDefault(n => n.Contains("UserLoginId="));
                        if (string.IsNullOrWhiteSpace(userLoginIdFromDBStore_string))
                            userLoginIdFromDBStore_string = "0";
                        userLoginIdFromDBStore_string = userLoginIdFromDBStore_string.Replace("UserLoginId=", "");
                        var userLoginIdFromDBStore_int = 0;
                        // TryParse writes 0 to the out variable on failure, so an unparsable id
                        // ends up as 0, the same as a missing one.
                        int.TryParse(userLoginIdFromDBStore_string, out userLoginIdFromDBStore_int);

                        var companyFromDBStore = values.FirstOrDefault(n => n.Contains("Company="));
                        if (string.IsNullOrWhiteSpace(companyFromDBStore))
                            companyFromDBStore = "";
                        companyFromDBStore = companyFromDBStore.Replace("Company=", "");

                        // When their segments are missing, the purchase price definition defaults
                        // to "zakupu" and the sales one to "detaliczna".
                        var purchasePriceDefinitionFromDBStore = values.FirstOrDefault(n => n.Contains("PriceDefP="));
                        if (string.IsNullOrWhiteSpace(purchasePriceDefinitionFromDBStore))
                            purchasePriceDefinitionFromDBStore = "zakupu";
                        purchasePriceDefinitionFromDBStore = purchasePriceDefinitionFromDBStore.Replace("PriceDefP=", "");

                        var salesPriceDefinitionFromDBStore = values.FirstOrDefault(n => n.Contains("PriceDefR="));
                        if (string.IsNullOrWhiteSpace(salesPriceDefinitionFromDBStore))
                            salesPriceDefinitionFromDBStore = "detaliczna";
                        salesPriceDefinitionFromDBStore = salesPriceDefinitionFromDBStore.Replace("PriceDefR=", "");

                        var companyIdFromDBStore_string = values.FirstOrDefault(n => n.Contains("CompanyId="));
                        if (string.IsNullOrWhiteSpace(companyIdFromDBStore_string))
                            companyIdFromDBStore_string = "1";
                        companyIdFromDBStore_string = companyIdFromDBStore_string.Replace("CompanyId=", "");
                        var companyIdFromDBStore_int = 1;
                        // The initial 1 is overwritten: TryParse stores 0 when parsing fails, so
                        // "CompanyId=abc" gives 0, while a missing segment parses the default "1"
                        // and gives 1.
                        int.TryParse(companyIdFromDBStore_string, out companyIdFromDBStore_int);

                        var userPassFromDBStore = values.FirstOrDefault(n => n.Contains("UserPass="));
                        if (string.IsNullOrWhiteSpace(userPassFromDBStore))
                            userPassFromDBStore = "";
                        userPassFromDBStore = userPassFromDBStore.Replace("UserPass=", "");

                        var workByInsertSfera = values.FirstOrDefault(n => n.Contains("WorkBySfera="));
                        // The length is checked on the whole segment, prefix included.
                        // "WorkBySfera=" has 12 characters, so only a 5-character value passes:
                        // "WorkBySfera=10100" gives "10100", while "WorkBySfera=101", with 15
                        // characters, falls back to "00001".
                        if (string.IsNullOrWhiteSpace(workByInsertSfera) || workByInsertSfera.Length != 17)
                            workByInsertSfera = "00001";
                        workByInsertSfera = workByInsertSfera.Replace("WorkBySfera=", "");

                        string documentFilter = "";

                        // The required Document length depends on the plugin. After the
                        // 9-character "Document=" prefix, ERPOptima needs 5 characters (14 in
                        // total), WaproMag 6 (15) and every other plugin 8 (17). A value of the
                        // wrong length is replaced by the default of the matching length.
                        if (pluginName == "ERPOptima")
                        {
                            documentFilter = values.FirstOrDefault(n => n.Contains("Document="));
                            if (string.IsNullOrWhiteSpace(documentFilter) || documentFilter.Length != 14)
                                documentFilter = "11111";
                            documentFilter = documentFilter.Replace("Document=", "");
                        }
                        else if (pluginName == "WaproMag")
                        {
                            documentFilter = values.FirstOrDefault(n => n.Contains("Document="));
                            if (string.IsNullOrWhiteSpace(documentFilter) || documentFilter.Length != 15)
                                documentFilter = "111111";
                            documentFilter = documentFilter.Replace("Document=", "");
                        }
                        else
                        {
                            documentFilter = values.FirstOrDefault(n => n.Contains("Document="));
                            if (string.IsNullOrWhiteSpace(documentFilter) || documentFilter.Length != 17)
                                documentFilter = "00001110";
                            documentFilter = documentFilter.Replace("Document=", "");
                        }

                        // SDKPath is read for every plugin. For a plugin named SubiektNexo, it is
                        // stored in place of expPath.
                        var SDKPath = values.FirstOrDefault(n => n.Contains("SDKPath=")); //Katalog wymienny
                        if (string.IsNullOrWhiteSpace(SDKPath))
                            SDKPath = "";
                        SDKPath = SDKPath.Replace("SDKPath=", "");
                        if (SDKPath.Length > 0 && SDKPath[SDKPath.Length - 1] != '\\')
                        {
                            SDKPath = SDKPath + '\\';
                        }

                        var ProductTxtFile = values.FirstOrDefault(n => n.Contains("Produkty=")); //Plik z produktami
                        if (string.IsNullOrWhiteSpace(ProductTxtFile))
                        {
                            ProductTxtFile = "produkty.txt";
                        }
                        ProductTxtFile = ProductTxtFile.Replace("Produkty=", "");

                        // nrPW and sqlTop stay strings and are not parsed or range-checked here,
                        // so a value such as "abc" is stored as given.
                        var nrPWstring = values.FirstOrDefault(n => n.Contains("nrPW=")); // Numer Profilu Wewnetrznego
                        if (string.IsNullOrWhiteSpace(nrPWstring))
                            nrPWstring = "0";
                        nrPWstring = nrPWstring.Replace("nrPW=", "");

                        var sqlTopString = values.FirstOrDefault(n => n.Contains("sqlTop=")); // Wysokość Top w Sql
                        if (string.IsNullOrWhiteSpace(sqlTopString))
                            sqlTopString = "100";
                        sqlTopString = sqlTopString.Replace("sqlTop=", "");

                        // Both a missing segment and a present segment with an empty value give
                        // "Detaliczny"; the second check below catches the empty value.
                        var PriceListName = values.FirstOrDefault(n => n.Contains("PriceL="));
                        if (string.IsNullOrWhiteSpace(PriceListName))
                        {
                            PriceListName = "Detaliczny";
                        }
                        PriceListName = PriceListName.Replace("PriceL=", "");
                        if (PriceListName == "")
                        {
                            PriceListName = "Detaliczny";
                        }

                        var namePW = values.FirstOrDefault(n => n.Contains("namePW=")); // Nazwa Profilu Wewnętrznego
                        if (string.IsNullOrWhiteSpace(namePW))
                            namePW = "";
                        namePW = namePW.Replace("namePW=", "");
                        
                        // INW defaults to the text "1".
                        var InwMethod = values.FirstOrDefault(n => n.Contains("INW=")); // Nazwa wg metody Wartosciowej
                        if (string.IsNullOrWhiteSpace(InwMethod))
                            InwMethod = "1";
                        InwMethod = InwMethod.Replace("INW=", "");

                        // The network drive, user and password are stored exactly as written, and
                        // each defaults to "".
                        var networkDrive = values.FirstOrDefault(n => n.Contains("NetworkDrive="));
                        if (string.IsNullOrWhiteSpace(networkDrive))
                            networkDrive = "";
                        networkDrive = networkDrive.Replace("NetworkDrive=", "");
                        
                        var networkUser = values.FirstOrDefault(n => n.Contains("NetworkUser="));
                        if (string.IsNullOrWhiteSpace(networkUser))
                            networkUser = "";
                        networkUser = networkUser.Replace("NetworkUser=", "");
                        var networkPass = values.FirstOrDefault(n => n.Contains("NetworkPass="));
                        if (string.IsNullOrWhiteSpace(networkPass))
                            networkPass = "";
                        networkPass = networkPass.Replace("NetworkPass=", "");

                        // The segments ver, Kat1 and Kat2 default to "".
                        var versionOptima = values.FirstOrDefault(n => n.Contains("ver="));
                        if (string.IsNullOrWhiteSpace(versionOptima))
                            versionOptima = "";
                        versionOptima = versionOptima.Replace("ver=", "");
                        var Kat1 = values.FirstOrDefault(n => n.Contains("Kat1="));
                        if (string.IsNullOrWhiteSpace(Kat1))
                            Kat1 = "";
                        Kat1 = Kat1.Replace("Kat1=", "");
                        var Kat2 = values.FirstOrDefault(n => n.Contains("Kat2="));
                        if (string.IsNullOrWhiteSpace(Kat2))
                            Kat2 = "";
                        Kat2 = Kat2.Replace("Kat2=", "");


                        // The plugin's Name is also the name looked up in the connectionStrings
                        // section read earlier.
                        var conSectionValue = "";

                        try
                        {
                            // A missing entry yields null here. The resulting exception is caught,
                            // so the plugin is still stored, with an empty connection string.
                            conSectionValue = conSection.ConnectionStrings[pluginName].ConnectionString;
                        }
                        catch
                        { 
                            conSectionValue = "";
                        }

                        //Zapamiętuję konfiguracje
                        configuration.Add(temp, new ConfigSettings(pluginName)
                        {
                            ConnectionString = conSectionValue,
                            expPath = pluginName == "SubiektNexo" ? SDKPath : expPath,
                            impPath = impPath,
                            ImagePath = imagePath,
                            JakieCeny = jakieCenyUpper,
                            ShowInactiveProductsFromPCMarket = showInactiveProductsFromPCMarket,
                            AddCNameToEdiFile = AddCNameToEdiFile,
                            NoAddNrToEdiFile = NoAddNrToEdiFile,
                            PLU = PLU,
                            ContractorTypeDefault = ContractorTypeDefault,

                            UserLoginFromDBStore = userLoginFromDBStore,
                            UserLoginIdFromDBStore = userLoginIdFromDBStore_int,
                            CompanyIdFromDBStore = companyIdFromDBStore_int,
                            UserPassFromDBStore = userPassFromDBStore,
                            WorkByInsertSfera = workByInsertSfera,
                            DocumentsFilter = documentFilter,
                            PurchasePriceDefinition = purchasePriceDefinitionFromDBStore,
                            SalesPriceDefinition = salesPriceDefinitionFromDBStore,
                            Company = companyFromDBStore,

                            IsManyBarcodeForCompletion = isManyBarcodeForCompletionBool,
                            IsSalesPriceForCompletion = isSalesPriceForCompletionBool,
                            IsStockReservation = isStockReservation,

                            ProductsTxtFile = ProductTxtFile,
                            CustomizationCode = CustomizationCode,
                            PublicNumber = publicNumber,
                            NrPW = nrPWstring,
                            NamePW = namePW,
                            InwMethod = InwMethod,
                            NetworkDr = networkDrive,
                            NetworkUser = networkUser,
                            NetworkPass = networkPass,
                            OptimaVer = versionOptima,
                            SqlTop = sqlTopString,
                            PriceListName = PriceListName,
                            IqaFile = iqaFile,
                            Kat1 = Kat1,
                            Kat2 = Kat2
                        });


                        //Decodowanie hasła dostępu do Panelu Section Manager
                        using (PassDecode pd = new PassDecode())
                        {
                            // AdminPass is static, so its value is shared by every instance. It is
                            // recomputed for each plugin from the same two inputs. If no plugin
                            // has a Name segment, it keeps its earlier value.
                            AdminPass = pd.Dekode(adminPassEncoded, publicNumber);
                        }
                    }

                } 
                // Reached only when every entry was processed; an exception anywhere above skips
                // it.
                isConfigurationRead = true;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the decoding, is rethrown as a plain Exception.
                // Only the original's text goes into the message; the original is not attached as
                // InnerException.
                throw new Exception("Błąd podczas odczytu configuracji (App.config)." + ex.ToString());
            }
        }
        #endregion
    }
}
