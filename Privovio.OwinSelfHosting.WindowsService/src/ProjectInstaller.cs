/*
 * Installer run by installation tools through RunInstaller. It registers PrivovioSerwis to run as
 * LocalSystem with automatic start. After install it creates Logs, ERPOptimaLibrary and Labels
 * beside the executable, gives NetworkService full control of Logs and Labels, and starts the
 * service.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

namespace Privovio.OwinSelfHosting.WindowsService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
        
        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            // The install context supplies the service executable path. All folders are made in
            // its directory.
            string fullPath = Path.GetFullPath(Context.Parameters["assemblypath"]);
            string path = Path.Combine(Path.GetDirectoryName(fullPath), "Logs");
            string path2 = Path.Combine(Path.GetDirectoryName(fullPath), "ERPOptimaLibrary");
            // CreateDirectory does nothing if the folder exists, so reinstalling does not fail
            // here.
            Directory.CreateDirectory(path);
            Directory.CreateDirectory(path2);
            ReplacePermissions(path, WellKnownSidType.NetworkServiceSid, FileSystemRights.FullControl);
            string path3 = Path.Combine(Path.GetDirectoryName(fullPath), "Labels");
            Directory.CreateDirectory(path3);
            ReplacePermissions(path3, WellKnownSidType.NetworkServiceSid, FileSystemRights.FullControl);
            // Starts the service right away instead of waiting for the next boot.
            ServiceController service = new ServiceController(serviceInstaller1.ServiceName);
            service.Start();

        }

        /// <summary>
        /// Removes every explicit rule for that SID, then adds a single allow rule with the given
        /// rights. Rules for other accounts remain.
        /// </summary>
        private static void ReplacePermissions(string filepath, WellKnownSidType sidType, FileSystemRights allow)
        {
            FileSecurity accessControl = File.GetAccessControl(filepath);
            var user = new SecurityIdentifier(sidType, null);
            // Odebranie wszystkich uprawnień i nadanie jedynie onych wymaganych.
            accessControl.PurgeAccessRules(user);
            accessControl.AddAccessRule(new FileSystemAccessRule(user, allow, AccessControlType.Allow));
            File.SetAccessControl(filepath, accessControl);
        }

        private void InitializeComponent()
        {
            serviceInstaller1 = new ServiceInstaller();
            ServiceProcessInstaller serviceProcessInstaller1 = new ServiceProcessInstaller();
            
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = "";
            serviceProcessInstaller1.Username = "";
            serviceProcessInstaller1.AfterInstall += new InstallEventHandler(serviceProcessInstaller1_AfterInstall);
            serviceInstaller1.DisplayName = "PrivovioSerwis";
            serviceInstaller1.ServiceName = "PrivovioSerwis";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            
            serviceInstaller1.AfterInstall += new InstallEventHandler(serviceInstaller1_AfterInstall);
            
            Installers.AddRange(
                new Installer[]
                    {
                        serviceProcessInstaller1, serviceInstaller1
                    });
        }
    }
}
