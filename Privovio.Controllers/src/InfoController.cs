/*
 * Returns extra key/value data from the warehouse plugin over GET; POST answers 406 and PUT only
 * writes a log line. The GET overloads log the path and, inside an instance lock, pass zero, one
 * or two route values to getPlugin as val1 and val2. Values that are missing become empty strings.
 * getPlugin resolves the first running IWarehousePlugin from the DI container and returns its
 * GetInfo(val1, val2) map. A missing plugin or an exception gives an empty dictionary.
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
    #region InfoController
    ///<summary>Udostępnia dane dodatkowe z programu magazynowego.</summary>
    public class InfoController : ApiController
    {
        /// <summary>do celów synchronizacji wątków</summary>
        private Object thisLock = new Object();

        // POST
        ///<summary>POST do InfoController. Reserved for future.</summary> 
        public HttpResponseMessage Post(Object value)
        {
            DefaultLogger.Log("InfoController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
            { Content = new StringContent("Brak implementacji metody.") };
        }


        // PUT
        ///<summary>PUT do InfoController. Reserved for future.</summary>
        public void Put(int id, [FromBody]String value)
        {
            DefaultLogger.Log("InfoController: Brak implementacji metody PUT.");
        }

        // GET api/values
        ///<summary>Zwraca dane dodatkowe z bieżącego pluginu (bez parametrów). GET api/values</summary>
        public Object Get()
        {
            lock (thisLock)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                // With no route values, GetInfo is called with two empty strings.
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"));
            }
        }

        // GET api/values/5
        ///<summary>Zwraca dane dodatkowe z bieżącego pluginu.</summary>
        public Object Get(String id)
        {
            lock (thisLock)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        // GET api/xxxxxxx/id
        ///<summary>Zwraca dane dodatkowe z bieżącego pluginu (dwa parametry).</summary>
        public Object Get(String id, String obj)
        {
            lock (thisLock)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"), id, obj);
            }
        }

       
        /// <summary>
        /// Zwraca extrę danne dodatkowe.
        /// </summary>
        private object getPlugin(bool isPrivovio, String val1 = "", String val2 = "" )
        {
            
            // Uses the first running plugin type that implements IWarehousePlugin; if none is
            // found, an empty dictionary is returned.
            Type plug = PluginAccessFactory.PluginsOnWork.Where(t => (t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin)))).FirstOrDefault().Value;
            if (plug == null)
            {
                DefaultLogger.Log("InfoController(get) brak referencji do pluginu");
                return new Dictionary<String, String>();
            }

            try
            {
                // If the resolved object is not an IWarehousePlugin, hand is null and the next
                // call throws into the catch.
                IWarehousePlugin hand = ContainerFactory.DIContainer.Resolve(plug) as IWarehousePlugin;

                // The map is returned as the plugin built it, null included; both log lines name
                // only val1, even when val2 was given.
                Dictionary<String, String> d = hand.GetInfo(val1, val2);
                DefaultLogger.Log(String.Format("InfoController: Zwrócono informacje dodatkowe: {0}", val1));
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent(String.Format("Pobrano dane dodatkowe: {0}", val1));
                }
                return d;
            }
            catch (Exception ex)
            {
                DefaultLogger.LogException(ex, "InfoController(get)");
            }

            // Reached only after an exception; the empty dictionary looks the same as a plugin
            // reply with no entries.
            return new Dictionary<string, string>();

        }


        

    }
        #endregion
}
