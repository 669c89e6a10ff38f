using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Privovio.Controllers
{
    /// <summary>
    /// NOT USE...
    /// </summary>
    public class CustomMiddleware : OwinMiddleware
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="next">OwinMiddleware</param>
        public CustomMiddleware(OwinMiddleware next)
            : base(next)
        { }

        /// <summary>
        /// Invoke
        /// </summary>
        /// <param name="context">IOwinContext</param>
        /// <returns></returns>
        public override async Task Invoke(IOwinContext context)
        {
            // The header is set before calling Next, because headers cannot be changed once
            // downstream code starts sending the body.
            context.Response.Headers["MachineName"] = Environment.MachineName;
            await Next.Invoke(context);
        }
    }
}
