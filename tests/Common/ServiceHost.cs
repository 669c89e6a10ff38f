/*
 * Runs the built service as a real mono-service process in a throwaway copy, so tests can talk to
 * it over HTTP and read its log files. The constructor copies the build output (without Logs),
 * picks a free loopback port, rewrites the copy's App.config, starts mono-service and blocks in
 * WaitForListener until the service listens. Log rereads every *.log file on each access, and
 * WaitForLog and WaitForListener poll it. Dispose stops the process, disposes the client and then
 * deletes the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Privovio.Tests
{
    /// <summary>
    /// Usługa zbudowana w 002 (z wtyczkami w Plugins/), skopiowana do folderu tymczasowego, z App.config
    /// zmienionym o podane appSettings, uruchomiona jak u użytkownika: mono-service --no-daemon.
    /// Dispose wysyła SIGTERM (OnStop) i czeka na koniec procesu.
    /// </summary>
    public class ServiceHost : IDisposable
    {
        /// <summary>
        /// Resolved relative to the test binary folder, so it only holds while the test output sits
        /// at this depth below the repository root.
        /// </summary>
        public static readonly string BuiltServiceDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../Privovio.OwinSelfHosting.WindowsService/bin/Debug/net48"));
        private const string ExeName = "Privovio.OwinSelfHosting.WindowsService.exe";

        public string Dir { get; }
        public int Port { get; }
        public HttpClient Http { get; }
        private readonly Process process;

        /// <param name="appSettings">klucz appSettings i wartość; null usuwa klucz</param>
        /// <param name="connectionStrings">nazwa i connection string dodane do connectionStrings</param>
        public ServiceHost(IDictionary<string, string> appSettings, IDictionary<string, string> connectionStrings = null)
        {
            // A fresh GUID folder per host keeps config, logs and the lock file of hosts in
            // parallel test classes apart.
            Dir = Path.Combine(Path.GetTempPath(), "privovio-" + Guid.NewGuid().ToString("N"));
            CopyDir(BuiltServiceDir, Dir);
            // The OS picks the port: FreePort binds port 0 on loopback and releases it straight
            // away.
            Port = FreePort();

            string configPath = Path.Combine(Dir, ExeName + ".config");
            XDocument config = XDocument.Load(configPath);
            XElement settings = config.Root.Element("appSettings");
            // The port entry is added after the caller's settings, so it overrides any
            // OwinAppStartupPort passed in. A null appSettings throws in this copy constructor.
            var all = new Dictionary<string, string>(appSettings) { ["OwinAppStartupPort"] = Port.ToString() };
            foreach (var kv in all)
            {
                // Every existing add with this key is removed first, so each key ends up at most
                // once; a null value leaves it removed (HostPluginsFixture drops IWarehousePlugin
                // this way).
                settings.Elements("add").Where(e => (string)e.Attribute("key") == kv.Key).Remove();
                if (kv.Value != null)
                    settings.Add(new XElement("add", new XAttribute("key", kv.Key), new XAttribute("value", kv.Value)));
            }
            // Connection strings are appended without removing entries of the same name; null
            // means none. The config must already have a connectionStrings element or Add hits a
            // null.
            foreach (var kv in connectionStrings ?? new Dictionary<string, string>())
                config.Root.Element("connectionStrings").Add(new XElement("add", new XAttribute("name", kv.Key),
                    new XAttribute("connectionString", kv.Value), new XAttribute("providerName", "System.Data.SqlClient")));
            config.Save(configPath);

            // The -l lock file sits in the copied folder, so concurrent hosts never share a lock.
            var psi = new ProcessStartInfo("mono-service", $"--no-daemon -l:{Path.Combine(Dir, "service.lock")} {Path.Combine(Dir, ExeName)}")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono tolerate Windows-style path case and separators in the
            // service's file access.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(psi);
            // Both redirected pipes are read asynchronously and the lines discarded, so the child
            // cannot stall on a full pipe; the log files are what tests check.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Get and Post block on .Result, so a hung request fails the test after these 60
            // seconds.
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(60) };
            WaitForListener();
        }

        /// <summary>Cały tekst logów usługi.</summary>
        public string Log
        {
            get
            {
                string logs = Path.Combine(Dir, "Logs");
                if (!Directory.Exists(logs)) return "";
                // Files are opened with ReadWrite and Delete sharing because the running service
                // keeps writing to them; before any Logs folder exists the result is "", so
                // Contains checks fail instead of throwing.
                return string.Join("\n", Directory.GetFiles(logs, "*.log").Select(f =>
                {
                    using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
                }));
            }
        }

        public HttpResponseMessage Get(string path)
        {
            return Http.GetAsync(path).Result;
        }

        public string GetString(string path)
        {
            return Get(path).Content.ReadAsStringAsync().Result;
        }

        public HttpResponseMessage Post(string path, string json)
        {
            return Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        /// <summary>Czeka, aż w logu pojawi się tekst (np. wpis z wątku w tle).</summary>
        public bool WaitForLog(string text, int seconds = 20)
        {
            // Polls every 200 ms and returns false on timeout instead of throwing, so the caller
            // asserts on the result.
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (Log.Contains(text)) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>SIGTERM, tak jak zatrzymanie usługi; zwraca true, gdy proces się zakończył.</summary>
        public bool Stop()
        {
            if (process.HasExited) return true;
            // kill -TERM stops the service the way a service stop does; after 20 s without exit
            // the process is killed and false returned.
            Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
            if (process.WaitForExit(20000)) return true;
            process.Kill();
            return false;
        }

        public void Dispose()
        {
            Stop();
            Http.Dispose();
            // Only IOException is swallowed, leaving the folder behind if a file is still held;
            // other errors propagate.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        private void WaitForListener()
        {
            var until = DateTime.Now.AddSeconds(90);
            while (DateTime.Now < until)
            {
                // An early exit fails fast with the exit code and the log instead of waiting out
                // the 90 s.
                if (process.HasExited)
                    throw new InvalidOperationException("mono-service zakończył się: " + process.ExitCode + "\n" + Log);
                // The log line alone is not enough; a TCP connect proves the port accepts, and a
                // SocketException just means try again on the next 200 ms round.
                if (Log.Contains("Start nasłuchu"))
                {
                    try
                    {
                        using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, Port); return; }
                    }
                    catch (SocketException) { }
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("Usługa nie zaczęła nasłuchu\n" + Log);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Logs is skipped so log files from earlier runs in the build folder never show up in a
        /// new host's Log.
        /// </summary>
        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                if (Path.GetFileName(dir) != "Logs")
                    CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
