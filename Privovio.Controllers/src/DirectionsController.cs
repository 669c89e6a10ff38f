/*
 * Serves GET requests for a list of directions by resolving the first loaded plugin that
 * implements ITorsavioPlugin from the DI container and returning its GetDirections list. All three
 * Get overloads log the request path, work out whether it contains "privovio" in any letter case,
 * and funnel into getPlugin. POST answers 406 Not Acceptable with a fixed text, and PUT only logs.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using Privovio.CommonLib;
using System.Collections.Generic;
using Newtonsoft.Json;
using Unity;

namespace Privovio.Controllers
{
    /// <summary>
    /// Directions service
    /// </summary>
    public class DirectionsController : ApiController
    {
        /// <summary>
        /// This is an instance field, so it orders only calls made through the same controller
        /// object.
        /// </summary>
        private object thisLock = new Object();
        /// <summary>
        /// POST wywołanie metody
        /// </summary>
        /// <param name="value"></param>
        /// <returns>HttpResponseMessage</returns>
        public HttpResponseMessage Post(Object value)
        {
            Logger.DefaultLogger.Log("DirectionsController: Brak implementacji metody POST.");
            return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }

        /// <summary>
        /// PUT
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public void Put(int id, [FromBody] string value)
        {
            Logger.DefaultLogger.Log("DirectionsController: Brak implementacji metody PUT.");
        }

        /// <summary>
        /// GET
        /// </summary>
        /// <returns>JSON string</returns>
        public object Get()
        {
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            // ToUpper makes the test case-insensitive, so both "/privovio/directions" and
            // "/PriVovio/x" give true.
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio);
        }

        /// <summary>
        /// Kolekcja kierunków torsavio
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public object Get(string id)
        {
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio, id); ;
        }

        /// <summary>
        /// Kolekcja kierunków torsavio
        /// </summary>
        /// <param name="id"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public object Get(string id, string obj)
        {
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio, id, obj);
        }


        /// <summary>
        /// Results and failures share one shape. On a missing plugin or an exception, the list
        /// holds a single entry starting with "*:". The HTTP status stays 200, so an error is told
        /// apart from real directions only by that prefix.
        /// </summary>
        private List<string> getPlugin(bool isPrivovio, string val1 = "", string val2 = "")
        {
            lock (thisLock)
            {
                // Takes the first entry of PluginsOnWork whose type implements ITorsavioPlugin;
                // the null check below handles the case where no matching plugin is found.
                var currentPluginType = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(ITorsavioPlugin))).FirstOrDefault().Value;
                if (currentPluginType == null)
                {
                    Logger.DefaultLogger.Log("DirectionsController: brak referencji do pluginu");
                    return new List<string>() { "*:PrivovioSerwis nie ma dostępu do biblioteki Torsavio." };
                }

                try
                {
                    var serv = (ITorsavioPlugin)ContainerFactory.DIContainer.Resolve(currentPluginType);
                    var dirsCol = serv.GetDirections();
                    Logger.DefaultLogger.Log($"DirectionsController: Zwrócono kierunki(Torsavio): {dirsCol.Count} pozycji");
                    // AddLogEvent is called only when MiniLogger.LogEvent is non-null, here and in
                    // the other controllers.
                    if (MiniLogger.LogEvent != null) MiniLogger.AddLogEvent($"Zwrócono kierunki(Torsavio): {dirsCol.Count} pozycji");
                    return dirsCol;
                }
                catch (Exception ex)
                {
                    // The exception text is passed back to the caller inside the list, after the
                    // "*:" marker.
                    Logger.DefaultLogger.LogException(ex, "DirectionsController");
                    return new List<string>() { "*:Błąd w PrivovioSerwis:" + ex.Message };
                }
            }
        }

    }
}
