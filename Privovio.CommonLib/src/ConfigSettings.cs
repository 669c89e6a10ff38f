/*
 * Holds the parsed settings of one plugin entry. AppConfigReader creates one object for each
 * entry, with defaults already applied, and assigns its properties through an object initializer.
 */
namespace Privovio.CommonLib
{
    /// <summary>
    /// Klasa pozwalajacą przechowywać ustawienia konfigurujące wtyczki
    /// </summary>
    public class ConfigSettings
    {
        public ConfigSettings(string pluginName)
        {
            PluginName = pluginName;
        }
        /// <summary>
        /// Fixed by the constructor and read-only from outside the class.
        /// </summary>
        public string PluginName { get; private set; }
        /// <summary>
        /// For a plugin named SubiektNexo this holds the SDKPath value; when not empty, it ends
        /// with a backslash.
        /// </summary>
        public string expPath { get; set; }
        public string impPath { get; set; }
        public string ImagePath { get; set; }
        /// <summary>
        /// Stored upper-cased by the reader, for example "NETTO" by default.
        /// </summary>
        public string JakieCeny { get; set; }
        public bool ShowInactiveProductsFromPCMarket { get; set; }
        public string UserLoginFromDBStore { get; set; }
        public int UserLoginIdFromDBStore { get; set; }
        public string UserPassFromDBStore { get; set; }
        /// <summary>
        /// 1 when the segment is absent and 0 when its text is not a number.
        /// </summary>
        public int CompanyIdFromDBStore { get; set; }
        /// <summary>
        /// When filled by AppConfigReader it has 5 characters, "00001" by default.
        /// </summary>
        public string WorkByInsertSfera { get; set; }
        public string ConnectionString { get; set; }
        public string SqlSerwer { get; private set; }
        public string SqlUser { get; private set; }
        public string SqlPass { get; private set; }
        public string SqlDB { get; private set; }
        /// <summary>
        /// When filled by AppConfigReader its length depends on the plugin: 5 for ERPOptima, 6 for
        /// WaproMag and 8 for any other plugin.
        /// </summary>
        public string DocumentsFilter { get; set; }
        public string PurchasePriceDefinition { get; set; }
        public string SalesPriceDefinition { get; set; }
        public string Company { get; set; }
        public string ProductsTxtFile { get; set; } // Plik produktów
        /// <summary>
        /// Kod z pliku konfiguracji do podmieniania ewentualnych dodatkowych ustawień
        /// </summary>
        public string CustomizationCode { get; set; }
        public string PublicNumber { get; set; }
        public bool IsManyBarcodeForCompletion { get; set; }
        public bool AddCNameToEdiFile { get; set; }
        public bool NoAddNrToEdiFile { get; set; }
        public string ContractorTypeDefault { get; set; }
        /// <summary>
        /// NrPW and SqlTop hold unparsed text, with the defaults "0" and "100".
        /// </summary>
        public string NrPW { get; set; }
        public string NamePW { get; set; }
        public string InwMethod { get; set; }
        public string NetworkDr { get; set; }
        public string NetworkUser { get; set; }
        public string NetworkPass { get; set; }
        public string OptimaVer { get; set; }

        public bool IsSalesPriceForCompletion { get; set; }
        public bool IsStockReservation { get; set; }
        public string SqlTop { get; set; }
        public string PriceListName { get; set; }
        public string IqaFile { get; set; }
        public string Kat1 { get; set; }
        public string Kat2 { get; set; }

        public bool PLU { get; set; }

    }
}
