/*
 * Loads and unloads plugins and serves each plugin interface; PluginAccessFactory's getters throw
 * until InitializePlugin has completed without an exception.
 */
using Privovio.Model;

namespace Privovio.CommonLib
{
    public interface IPluginAccessFactory
    {
        bool IsInitialized { get; }
        void InitializePlugin();
        void RemovePlugin();
        IWarehousePlugin WarehousePlugin { get; }
        ITransmissionPlugin TransmissionPlugin { get; }
        IPlantAppsPlugin PlantAppsPlugin { get; }
        ITorsavioPlugin TorsavioPlugin { get; }
    }
}
