using System;
using System.Collections.Generic;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Jedna usługa z wtyczką SymulatorDb dla wszystkich testów kolekcji "Symulator".</summary>
    public class SymulatorServiceFixture : IDisposable
    {
        public ServiceHost Host { get; } = new ServiceHost(new Dictionary<string, string> { ["IWarehousePlugin"] = "Name=SymulatorDb" });

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    [CollectionDefinition("Symulator")]
    public class SymulatorCollection : ICollectionFixture<SymulatorServiceFixture>
    {
    }
}
