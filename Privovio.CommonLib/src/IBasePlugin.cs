/*
 * Lifecycle contract that PluginAccessFactory casts each created plugin to.
 */
using System.Diagnostics.CodeAnalysis;

namespace Privovio.CommonLib
{
    public interface IBasePlugin
    {
        void Initialize(ConfigSettings config);

        void Finalize();

        PluginStateEnum PluginState { get; }
    }
}
