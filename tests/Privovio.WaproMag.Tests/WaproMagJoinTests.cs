using System;
using System.Collections.Generic;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Usługa z wtyczką WaproMag; connection string "WaproMag" z App.config wskazuje 127.0.0.1, gdzie nie ma SQL Servera.</summary>
    public class WaproMagServiceFixture : IDisposable
    {
        public ServiceHost Host { get; } = new ServiceHost(new Dictionary<string, string> { ["IWarehousePlugin"] = "Name=WaproMag" });

        public void Dispose() => Host.Dispose();
    }

    public class WaproMagJoinTests : IClassFixture<WaproMagServiceFixture>
    {
        private readonly ServiceHost host;

        public WaproMagJoinTests(WaproMagServiceFixture fixture) => host = fixture.Host;

        [Fact]
        public void ServiceLoadsWaproMagFromPluginsAndInitializeTriesTheDatabase()
        {
            string log = host.Log;
            Assert.Contains("/Plugins/Privovio.WaproMagPlugin.dll to registered", log);
            Assert.Contains("Registered: WaproMag", log);
            Assert.Contains("RunPlugins method", log);
            // Initialize otwiera połączenie; bez serwera SqlConnection.Open rzuca wyjątek, zanim powstanie wiersz logu wtyczki.
            Assert.Contains("in InitializePlugin", log);
            Assert.Contains("System.Data.SqlClient.SqlException", log);
            Assert.Contains("Privovio.WaproMagPlugin.WaproMagPlugin.Initialize", log);
            Assert.DoesNotContain("RunPlugins WaproMag", log);
            Assert.Contains("Brak pluginu!", host.GetString("privovio/documents"));
        }
    }
}
