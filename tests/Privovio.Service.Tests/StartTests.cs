/*
 * Uses the shared service of the "Symulator" collection to check that GET privovio/products
 * returns a non-error result with 24 products, one of them a known barcode with its name, and that
 * the log records the plug-in run.
 */
using System.Linq;
using Newtonsoft.Json;
using Privovio.Model;
using Xunit;

namespace Privovio.Tests
{
    [Collection("Symulator")]
    public class StartTests
    {
        private readonly ServiceHost host;

        public StartTests(SymulatorServiceFixture fixture)
        {
            host = fixture.Host;
        }

        [Fact]
        public void ServiceStartedByMonoServiceLoadsSymulatorAndServesProducts()
        {
            var products = JsonConvert.DeserializeObject<PrivovioProduct>(host.GetString("privovio/products"));

            Assert.False(products.isError);
            Assert.Equal(24, products.PrivovioProducts.Count);
            Assert.Contains(products.PrivovioProducts, p => p.Barcode == "5900232200214" && p.Name == "PESTKI DYNI ŁUSKANE");
            Assert.Contains("RunPlugins SymulatorDb", host.Log);
        }
    }
}
