/*
 * Name and version that Logger joins into its NLog logger name.
 */
namespace Privovio.CommonLib
{
    public class LoggerConfig
    {
        public string AppName { get; set; }

        public string AppVersion { get; set; }
    }
}
