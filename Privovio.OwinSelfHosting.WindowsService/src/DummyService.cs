/*
 * Declares an abstract base with the same service name, start, stop and dispose members as a
 * service base class, every body empty.
 */
using System;

namespace Privovio.OwinSelfHosting.WindowsService
{
    public abstract class DummyService : IDisposable
    {
        public DummyService()
        {            
        }

        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }
        protected virtual void OnStop()
        {
        }
        public void Dispose()
        {
        }
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
