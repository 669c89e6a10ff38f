/*
 * Runs a web host as a Windows service. OnStart reads the listener port and the log retention days
 * from PrivovioManager and starts an OWIN app with Startup on every host name at that port. When
 * retention is positive, it also watches the Logs folder beside the executable. Each new file
 * there triggers deletion of older .log files. Any error in startup or cleanup is logged with its
 * message and swallowed, never thrown. OnStop disposes the host.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Owin.Hosting;
using Privovio.CommonLib;
using Privovio.Controllers;
using System.IO;

namespace Privovio.OwinSelfHosting.WindowsService
{
    class OwinStartService : ServiceBase
    {
        private IDisposable _server;
        /// <summary>
        /// Retention in days from configuration. Zero or less disables cleanup.
        /// FileCreatedOnLogFolder reads it later.
        /// </summary>
        private int days = 0;
        private IContainer components;

        public OwinStartService()
        {
            InitializeComponent();
            
        }

        /// <summary>
        /// Public wrappers so code outside the service control manager can run the protected
        /// OnStart and OnStop, passing an empty argument array.
        /// </summary>
        public void Start()
        {
            OnStart(new string[] {});
        }

        public void Stop()
        {
            OnStop();
        }

        /// <summary>
        /// Because the catch only logs, the service still counts as started even if the listener
        /// never opened.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                PrivovioManager.PreparationToStart(false);
                String port = PrivovioManager.ListenerPort;
                days = PrivovioManager.ListenerLogsDelete;
                base.OnStart(args);

                String baseAddress = String.Format("http://*:{0}", port);

                // The returned handle is what OnStop disposes to stop listening.
                _server = WebApp.Start<Startup>(baseAddress);
                
                Logger.DefaultLogger.Log(String.Format("Start nasłuchu na {0}", baseAddress));

                if (days > 0)
                {
                    FileSystemWatcher _watcher;
                    _watcher = new FileSystemWatcher(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs"));
                    _watcher.Created += FileCreatedOnLogFolder;
                    // Only file name changes raise events, so the Created handler fires when a new
                    // file appears.
                    _watcher.NotifyFilter = NotifyFilters.FileName;
                    _watcher.EnableRaisingEvents = true;

                    Logger.DefaultLogger.Log(String.Format("Aktywny proces usuwania logów starszych niż {0} dni", days));
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log(String.Format("OnStart Error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Cleanup runs only when a file is created in Logs, not on a schedule.
        /// </summary>
        private void FileCreatedOnLogFolder(object sender, FileSystemEventArgs e)
        {
            try
            {
                Logger.DefaultLogger.Log("Start procesu usuwania logów");
                var dirInfo = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs"));
                // Only *.log files at the top level are matched. With days = 7, a file created
                // eight days ago falls before the cutoff and is deleted. One created six days ago
                // is kept.
                var logFileToDelete = dirInfo.GetFiles("*.log").ToList().Where(x => x.CreationTime < DateTime.Now.AddDays(-days)).ToList();
                
                foreach (var info in logFileToDelete)
                {
                    Logger.DefaultLogger.Log(info.FullName);
                }

                // If one Delete throws, the remaining files are skipped and the catch logs the
                // error.
                logFileToDelete.ForEach(x => x.Delete());

            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.Log(String.Format("Error: Błąd podczas usuwania logów: {0}", ex.Message));
            }
            
        }

        protected override void OnStop()
        {
            Logger.DefaultLogger.Log(String.Format("Zatrzymanie usługi"));
            // Stays null when OnStart failed before WebApp.Start returned.
            if (_server != null)
                _server.Dispose();
            base.OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "WindowsService";
        }
    }
}
