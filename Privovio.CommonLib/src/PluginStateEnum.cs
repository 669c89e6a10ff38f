/*
 * Plugin states; RunPlugins calls Initialize only on plugins reporting Registered.
 */
namespace Privovio.CommonLib
{
    public enum PluginStateEnum
    {
        NotInitialized = 0,
        Registered = 1,
        Working = 2
    }
}
