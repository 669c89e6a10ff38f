/*
 * Holds one process-wide Unity container that every caller of DIContainer shares.
 */
using Unity;

namespace Privovio.CommonLib
{
    public static class ContainerFactory
    {
        private static IUnityContainer unityContainer = new UnityContainer();
        public static IUnityContainer DIContainer
        {
            get { return unityContainer;  }
        }
    }
}
