/*
 * Entry point that hands a single OwinStartService to the service control manager.
 */
using System.ServiceProcess;

namespace Privovio.OwinSelfHosting.WindowsService
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            ServiceBase.Run(new[] { new OwinStartService() });
        }
    }
}
