/*
 * Declares a client enumeration and the settings-reader contract: a name-to-ConfigSettings map,
 * which PluginAccessFactory indexes by plugin interface name, plus port, database context, an
 * integer logs setting and a connection string.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace Privovio.CommonLib
{
    public enum Client
    {
        None,
        OBRIREX,
        IXRETRO,
        TALLATIA,
        NIEC,
        Custom,
        Zalvolia
    }

    public interface IAppConfigReader
    {
        IDictionary<string, ConfigSettings> Configuration { get; }
        string ConfigSetingsPort { get; }
        string ConfigSetingsDBContext { get; }
        int ConfigSetingsLogsDelete { get; }
        string ConfigSetingsPrivovioSerwisConnectionString { get; }
    }
}
