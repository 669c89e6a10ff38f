/*
 * Exposes a GET resource that returns the configured admin password string from
 * AppConfigReader.AdminPass. All three Get overloads log the request path, compute whether it
 * contains "privovio" in any letter case, and call getPlugin. getPlugin logs an admin login and
 * returns the setting. POST answers 406 with a fixed text, and PUT only logs.
 */
using Privovio.CommonLib;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Privovio.Controllers
{
    /// <summary>
    /// Password service
    /// /password - w zasobie
    /// </summary>
    public class PasswordController : ApiController
    {
        /// <summary>
        /// Per-instance lock around reading the setting in getPlugin.
        /// </summary>
        private object thisLock = new Object();
        /// <summary>
        /// POST wywołanie metody
        /// </summary>
        /// <param name="value"></param>
        /// <returns>HttpResponseMessage</returns>
        public HttpResponseMessage Post(Object value)
        {
            Logger.DefaultLogger.Log("PasswordController: Brak implementacji metody POST.");
            return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }

        /// <summary>
        /// PUT
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public void Put(int id, [FromBody] string value)
        {
            Logger.DefaultLogger.Log("PasswordController: Brak implementacji metody PUT.");
        }

        /// <summary>
        /// GET
        /// </summary>
        /// <returns>JSON string</returns>
        public object Get()
        {
            // PathAndQuery includes the query string, so "privovio" appearing only in a query
            // parameter also sets isPrivovio.
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio);
        }

        /// <summary>
        /// GET
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public object Get(string id)
        {
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio, id);
        }

        /// <summary>
        /// GET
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
        /// The result depends only on AppConfigReader.AdminPass, which is read under the lock on
        /// each call.
        /// </summary>
        private string getPlugin(bool isPrivovio, string val1 = "", string val2 = "")
        {
            lock (thisLock)
            {
                Logger.DefaultLogger.Log("PasswordController: Logowanie Admin'a");
                return AppConfigReader.AdminPass;
            }
        }

    }
}
