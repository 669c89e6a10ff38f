using System;
using System.Collections.Generic;
using Xunit;

namespace Privovio.Tests
{
    /// <summary>Jedna usługa z wtyczką SymulatorDb dla wszystkich testów kolekcji "Symulator".</summary>
    public class SymulatorServiceFixture : ServiceHostFixture
    {
        public SymulatorServiceFixture() : base("Name=SymulatorDb") { }
    }

    [CollectionDefinition("Symulator")]
    public class SymulatorCollection : ICollectionFixture<SymulatorServiceFixture>
    {
    }
}
