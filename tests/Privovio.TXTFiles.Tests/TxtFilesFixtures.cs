/*
 * Starts the service with the Pliki_txt plugin, reading its shipped files and writing into a fresh
 * temporary folder, and removes both on disposal. The subclasses differ only in the extra settings
 * appended to the plugin entry. The plain one is shared by the test classes in the PlikiTxt
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>
    /// Usługa z wtyczką Pliki_txt: czyta pliki z Pliki_txt/ obok usługi (kopiowane przy budowie),
    /// zapisuje do własnego folderu tymczasowego ExpDir. extra to dodatkowe pola wpisu IWarehousePlugin.
    /// </summary>
    public abstract class TxtFilesHost : IDisposable
    {
        /// <summary>
        /// A hyphen-free Guid gives each host its own output folder, so files from different
        /// fixtures never mix.
        /// </summary>
        public string ExpDir { get; } = Path.Combine(Path.GetTempPath(), "privovio-txt-" + Guid.NewGuid().ToString("N"));
        public ServiceHost Host { get; }

        protected TxtFilesHost(string extra)
        {
            Directory.CreateDirectory(ExpDir);
            // extra must begin with a semicolon, as in ";CInEDI=True", because it is appended
            // directly after the expPath value.
            Host = new ServiceHost(new Dictionary<string, string> { ["IWarehousePlugin"] = $"Name=Pliki_txt;impPath=Pliki_txt;expPath={ExpDir}{extra}" });
        }

        public HttpResponseMessage PostDocument(string json)
        {
            return Host.Post("privovio/documents", json);
        }

        /// <summary>Plik zapisany przez wtyczkę, odczytany w Windows-1250.</summary>
        public string ReadWritten(string fileName)
        {
            return File.ReadAllText(Path.Combine(ExpDir, fileName), Encoding.GetEncoding(1250));
        }

        public void Dispose()
        {
            // The host is disposed first so the plugin stops using the folder. An IOException on
            // delete, for example from a file still open, is ignored.
            Host.Dispose();
            try { Directory.Delete(ExpDir, true); } catch (IOException) { }
        }
    }

    public class TxtFilesFixture : TxtFilesHost
    {
        public TxtFilesFixture() : base("") { }
    }

    [CollectionDefinition("PlikiTxt")]
    public class TxtFilesCollection : ICollectionFixture<TxtFilesFixture>
    {
    }

    public class TxtFilesCInEdiFixture : TxtFilesHost
    {
        public TxtFilesCInEdiFixture() : base(";CInEDI=True") { }
    }

    public class TxtFilesNetworkDriveFixture : TxtFilesHost
    {
        public TxtFilesNetworkDriveFixture() : base(";NetworkDrive=Z") { }
    }
}
