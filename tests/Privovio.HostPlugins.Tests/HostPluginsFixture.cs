/*
 * Runs one service with the Transmission, Torsavio and PlantApps plugins configured and the
 * warehouse plugin entry removed. The export folder and the directions file are created before the
 * host starts because the plugin settings point at them; Dispose stops the host first and then
 * deletes both.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Privovio.Tests
{
    /// <summary>Jedna usługa z wtyczkami Transmission, Torsavio i PlantApps (stubs/HostPlugins).</summary>
    public class HostPluginsFixture : IDisposable
    {
        /// <summary>
        /// GUID names keep parallel runs from sharing the export folder or the directions file.
        /// </summary>
        public string ExpDir { get; } = Path.Combine(Path.GetTempPath(), "privovio-exp-" + Guid.NewGuid().ToString("N"));
        public string DirectionsFile { get; } = Path.Combine(Path.GetTempPath(), "privovio-kierunki-" + Guid.NewGuid().ToString("N") + ".txt");
        public ServiceHost Host { get; }

        public HostPluginsFixture()
        {
            Directory.CreateDirectory(ExpDir);
            // The empty middle line is written on purpose, between two directions.
            File.WriteAllLines(DirectionsFile, new[] { "Kierunek A", "", "Kierunek B" });
            // IWarehousePlugin set to null removes that entry from the copied App.config.
            Host = new ServiceHost(new Dictionary<string, string>
            {
                ["IWarehousePlugin"] = null,
                ["ITransmissionPlugin"] = $"Name=Transmission;expPath={ExpDir}",
                ["ITorsavioPlugin"] = $"Name=Torsavio;expPath={ExpDir};Produkty={DirectionsFile}",
                ["IPlantAppsPlugin"] = "Name=PlantApps",
            });
        }

        public void Dispose()
        {
            Host.Dispose();
            // Deleted after the host has stopped, and only the folder and file made here.
            Directory.Delete(ExpDir, true);
            File.Delete(DirectionsFile);
        }
    }
}
