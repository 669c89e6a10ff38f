using System;
using System.Collections.Generic;

namespace Privovio.Tests
{
    /// <summary>Jedna usługa na klasę testów, z podanym wpisem IWarehousePlugin (null: wpis z App.config).</summary>
    public abstract class ServiceHostFixture : IDisposable
    {
        public ServiceHost Host { get; }

        protected ServiceHostFixture(string warehousePlugin)
        {
            var settings = new Dictionary<string, string>();
            if (warehousePlugin != null)
                settings["IWarehousePlugin"] = warehousePlugin;
            Host = new ServiceHost(settings);
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }
}
