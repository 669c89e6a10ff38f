/*
 * Plugin contract returning a PlantAppsResponse for two strings.
 */
using Privovio.Model;

namespace Privovio.CommonLib
{
    public interface IPlantAppsPlugin
    {
        PlantAppsResponse GetAccept(string entryCode, string tambor);
    }
}
