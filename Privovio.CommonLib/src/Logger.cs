/*
 * Writes entries at Info level and above through an NLog logger named after the application name
 * and version, into one file per day under the application's Logs folder. Constructing a Logger
 * adds a file target and a rule for that name to the shared NLog configuration and reloads it, and
 * the first Logger built becomes DefaultLogger. Exceptions are written at the same Info level as
 * plain messages.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Privovio.CommonLib
{
    public class Logger : ILogger
    {
        /// <summary>
        /// Null until the first Logger is constructed; PluginAccessFactory calls DefaultLogger with
        /// no null check.
        /// </summary>
        private static ILogger _defaultLogger;
        public static ILogger DefaultLogger
        {
            get
            {
                return _defaultLogger;
            }
        }

        private NLog.Logger _Logger;

        public Logger(LoggerConfig cfg)
        {
            InitializeLogger(cfg.AppName, cfg.AppVersion);
        }

        private void InitializeLogger(string AppName, string AppVersion)
        {
            string loggerName = $"{AppName}{AppVersion}";
            // Adds to any configuration already present instead of replacing it, so targets and
            // rules set up elsewhere keep working.
            var config = LogManager.Configuration ?? new LoggingConfiguration();
            FileTarget fileTarget = new FileTarget();
            fileTarget.FileName = "${basedir}\\Logs\\log${shortdate}.log";
            fileTarget.Layout = "${longdate} | ${logger} |  ${message} ${exception:format=Message, Type, StackTrace:separator=\r\n}";
            config.AddTarget("info", fileTarget);
            // Matches only the logger named loggerName, with Info as the lowest level written.
            var rule2 = new LoggingRule(loggerName, LogLevel.Info, fileTarget);
            config.LoggingRules.Add(rule2);
            LogManager.Configuration = config;
            LogManager.Configuration.Reload();

            _Logger = LogManager.GetLogger(loggerName);
            _Logger.Info("Logger zainicjalizowany (Logger.cs)");
            _Logger.Info($"{AppName}_{AppVersion} startuje");

            if (_defaultLogger == null)
            {
                _defaultLogger = this;
            }
        }


        public void LogException(Exception ex, string message)
        {
            if (_Logger != null)
            {
                _Logger.Log(LogLevel.Info, message, ex);
            }
        }

        public void LogException(Exception ex)
        {
            if (_Logger != null)
            {
                _Logger.Log(LogLevel.Info, string.Empty, ex);
            }
        }

        public void Log(string message)
        {
            if (_Logger != null)
            {
                _Logger.Log(LogLevel.Info, message);
            }
        }
    }
}
