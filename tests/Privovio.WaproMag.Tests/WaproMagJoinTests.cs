using System;
using System.Collections.Generic;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Usługa z wtyczką WaproMag; connection string "WaproMag" z App.config wskazuje 127.0.0.1, gdzie nie ma SQL Servera.</summary>
    public class WaproMagServiceFixture : ServiceHostFixture
    {
        public WaproMagServiceFixture() : base("Name=WaproMag") { }
    }

    public class WaproMagJoinTests : IClassFixture<WaproMagServiceFixture>
    {
        private readonly ServiceHost host;

        public WaproMagJoinTests(WaproMagServiceFixture fixture) => host = fixture.Host;

        [Fact]
        public void ServiceLoadsWaproMagFromPluginsAndInitializeTriesTheDatabase()
        {
            Assert.Contains("/Plugins/Privovio.WaproMagPlugin.dll to registered", host.Log);
            // Initialize otwiera połączenie; bez serwera SqlConnection.Open rzuca wyjątek, zanim powstanie wiersz logu wtyczki.
            PluginJoin.AssertInitializeStopsAtSql(host, "WaproMag", "Privovio.WaproMagPlugin.WaproMagPlugin.Initialize");
            Assert.Contains("Brak pluginu!", host.GetString("privovio/documents"));
        }
    }
}
