/*
 * Starts its own service with LogsDelete set to 7 and puts an old and a fresh log file in the Logs
 * folder. It then writes a trigger file and waits until the cleanup has logged the old file's
 * name. The old file's times are set ten days back, past the seven-day limit, while the fresh file
 * must survive. The service is then stopped, and its saved exe.config is checked for the
 * connection string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Czyszczenie logów (LogsDelete) i zatrzymanie usługi: własna instancja, bo test ją zatrzymuje.</summary>
    public class LifecycleTests
    {
        [Fact]
        public void OldLogsAreDeletedWhenANewFileAppearsAndStopCallsOnStopAndConfigKeepsItsConnectionStrings()
        {
            using (var host = new ServiceHost(new Dictionary<string, string> { ["IWarehousePlugin"] = "Name=SymulatorDb", ["LogsDelete"] = "7" }))
            {
                string logs = Path.Combine(host.Dir, "Logs");
                string old = Path.Combine(logs, "log2020-01-01.log");
                File.WriteAllText(old, "stary");
                // Both the write time and the creation time are moved back, so the file counts as
                // old whichever time the cleanup reads.
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
                File.SetCreationTime(old, DateTime.Now.AddDays(-10));
                string fresh = Path.Combine(logs, "fresh.log");
                File.WriteAllText(fresh, "nowy");
                File.WriteAllText(Path.Combine(logs, "trigger.txt"), "");

                Assert.True(host.WaitForLog("Start procesu usuwania logów"));
                Assert.True(host.WaitForLog("log2020-01-01.log"));
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(fresh));

                // Stop must succeed and log the stop message before the config file is read.
                Assert.True(host.Stop());
                Assert.Contains("Zatrzymanie usługi", host.Log);
                // AppConfigReader saves the exe.config on start; the next start still needs its connection strings.
                Assert.Contains("name=\"PrivovioSerwis\"", File.ReadAllText(Path.Combine(host.Dir, "Privovio.OwinSelfHosting.WindowsService.exe.config")));
            }
        }
    }
}
