/*
 * Configures OWIN to host Web API with one route, "{api}/{controller}/{id}/{*obj}", where the
 * first segment is free text and id and obj are optional. For example,
 * "/privovio/directions/a/b/c" gives controller Directions, id "a" and obj "b/c".
 */
using Microsoft.Owin;
using System.Web.Http;
using Owin;
using Privovio.CommonLib;

namespace Privovio.Controllers
{
    /// <summary>
    /// Startup configuration
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Configuration
        /// </summary>
        /// <param name="appBuilder">IAppBuilder</param>
        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration httpConfiguration = new HttpConfiguration();
            httpConfiguration.Routes.MapHttpRoute(
                "DefaultApi",
                "{api}/{controller}/{id}/{*obj}",
                new { id = RouteParameter.Optional, obj = RouteParameter.Optional }
                );

            appBuilder.UseWebApi(httpConfiguration);
        }
    }
}
