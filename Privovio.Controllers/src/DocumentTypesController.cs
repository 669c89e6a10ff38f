/*
 * Serves the warehouse plugin's allowed document types over GET. POST answers 406 and PUT only
 * writes a log line. The GET overloads log the request path and call getPlugin inside an instance
 * lock. getPlugin takes the first running plugin type that implements IWarehousePlugin, resolves
 * it from the DI container and returns its GetAllowedDocumentTypes list. A missing plugin or any
 * exception gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using Unity;
using Unity.Injection;
using Unity.Registration;
using Unity.Resolution;
using System.Reflection;
using static Privovio.CommonLib.Logger;
using Privovio.CommonLib;
using Privovio.Model;
using Newtonsoft.Json;


namespace Privovio.Controllers
{
    #region DocumentTypesController
    ///<summary>Udostępnia typy dokumentów z programu magazynowego.</summary>
    public class DocumentTypesController : ApiController
    {
        /// <summary>do celów synchronizacji wątków</summary>
        private Object thisLock = new Object();

        // POST
        ///<summary>POST do DocumentTypesController. Reserved for future.</summary> 
        public HttpResponseMessage Post(Object value)
        {
            DefaultLogger.Log("DocumentTypesController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
            { Content = new StringContent("Brak implementacji metody.") };
        }


        // PUT
        ///<summary>PUT do DocumentTypesController. Reserved for future.</summary>
        public void Put(int id, [FromBody]String value)
        {
            DefaultLogger.Log("DocumentTypesController: Brak implementacji metody PUT.");
        }

        // GET api/values
        ///<summary>Zwraca listę typów dokumentów GET api/values</summary>
        public Object Get()
        {
            lock (thisLock)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                // The flag is true when the upper-cased path contains PRIVOVIO, so /privovio/...
                // and /Privovio/... match alike.
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"));
            }
        }

        // GET api/values/5
        ///<summary>Zwraca listę typów dokumentów (redundancja).</summary>
        public Object Get(String id)
        {
            lock (thisLock)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        // GET api/values/5/obj
        ///<summary>Zwraca listę typów dokumentów (redundancja).</summary>
        public Object Get(String id, String obj)
        {
            lock (thisLock)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        /// <summary>
        /// Zwraca listę typów dokumentów (redundancja).
        /// </summary>
        private object getPlugin(bool isPrivovio, string name = "")
        {
            
            // PluginsOnWork is scanned in its own order, and only the first entry whose Type
            // implements IWarehousePlugin is used; any later matching entries are ignored.
            Type plug = PluginAccessFactory.PluginsOnWork.Where(t => (t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin)))).FirstOrDefault().Value;
            if (plug == null)
            {
                DefaultLogger.Log("DocumentTypesController(get) brak referencji do pluginu");
                return new List<String>();
            }

            try
            {
                // The as cast gives null rather than throwing if the resolved object is not an
                // IWarehousePlugin; the next line then throws into the catch, and the caller gets
                // an empty list.
                IWarehousePlugin hand = ContainerFactory.DIContainer.Resolve(plug) as IWarehousePlugin;

                List<String> returnObj = hand.GetAllowedDocumentTypes;
                // The mini log entry is written only when MiniLogger.LogEvent is set. The count is
                // the number of types returned, so a list of 3 types gives "(3x)".
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent(String.Format("Pobrano listę typów dokumentów ({0}x)", returnObj.Count));
                }
                return returnObj;
            }
            catch (Exception ex)
            {
                DefaultLogger.LogException(ex, "DocumentTypesController(get)");
            }

            // Reached only after an exception, so callers can't tell a failure from a plugin that
            // has no types; both give an empty list.
            return new List<String>();

        }






    }
        #endregion

}
