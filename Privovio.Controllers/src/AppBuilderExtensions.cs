/*
 * Adds an OWIN middleware that logs each request's UTC arrival time to the console. After the rest
 * of the pipeline has run, it writes a line built from a host name and a welcome text to the
 * response.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Privovio.Controllers
{
    internal static class AppBuilderExtensions
    {
        public static IAppBuilder UseWelcome(this IAppBuilder appBuilder)
        {
            // With these defaults the appended line reads "PrivovioSerwis. Test strony" followed
            // by Environment.NewLine.
            return UseWelcome(appBuilder, new WelcomeOption("PrivovioSerwis", "Test strony"));
        }

        public static IAppBuilder UseWelcome(this IAppBuilder appBuilder, WelcomeOption option)
        {
            return appBuilder.Use(typeof(WelcomeMiddleware), option);
        }
    }

    internal class WelcomeMiddleware : OwinMiddleware
    {
        private readonly WelcomeOption _option;

        public WelcomeMiddleware(OwinMiddleware next, WelcomeOption option)
            : base(next)
        {
            _option = option;
        }


        public override async System.Threading.Tasks.Task Invoke(IOwinContext context)
        {
            Console.WriteLine("Http request received at " + DateTime.UtcNow.ToString());

            // Downstream middleware runs first, so the welcome line lands after whatever body it
            // wrote.
            await Next.Invoke(context);

            var welcome = string.Format("{0}. {1}{2}", _option.HostName, _option.Welcome, Environment.NewLine);
            await context.Response.WriteAsync(welcome).ConfigureAwait(false);
        }
    }
    internal class WelcomeOption
    {
        public string HostName { get; set; }
        public string Welcome { get; set; }

        public WelcomeOption(string hostName, string welcome)
        {
            this.HostName = hostName;
            this.Welcome = welcome;
        }
    }


}
