using System;
using System.Reflection;
using Privovio.CommonLib;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Reguły wtyczki ERPOptima wywołane w procesie testu, bez SQL Servera.</summary>
    public class RulesTests
    {
        static RulesTests()
        {
            if (Logger.DefaultLogger == null)
                new Logger(new LoggerConfig { AppName = "ERPOptimaTests", AppVersion = "1" });
        }

        /// <summary>Initialize zapisuje filtr klas przed otwarciem połączenia, które bez serwera rzuca wyjątek.</summary>
        [Theory]
        [InlineData("10100", "301,305,308,309")]
        [InlineData("1010", "308,309")]           // inna długość niż 5: tylko klasy dodawane zawsze
        public void DocumentsFilterMapsFlagsToClassesAndAlwaysKeeps308And309(string flags, string classes)
        {
            var plugin = new ERPOptimaPlugin.ERPOptimaPlugin();
            Assert.ThrowsAny<InvalidOperationException>(() => plugin.Initialize(new ConfigSettings("ERPOptima") { DocumentsFilter = flags, ConnectionString = "", PublicNumber = "", OptimaVer = "2020.1" }));

            Assert.Equal(classes, (string)plugin.GetType().GetProperty("documentsFilter", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }
    }
}
