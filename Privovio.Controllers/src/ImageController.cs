/*
 * Returns a product image from the warehouse plugin over GET; POST answers 406 and PUT only writes
 * a log line. The GET overloads log the request path and call getPlugin inside an instance lock,
 * giving the id as the product key. getPlugin resolves the first running IWarehousePlugin from the
 * DI container and returns GetProductImage's array as it is, logging whether an image came back. A
 * missing plugin or an exception returns an empty Dictionary, so the response type differs between
 * success and failure.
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
    #region ImageController
    ///<summary>Udostępnia zdjęcia produktów z programu magazynowego.</summary>
    public class ImageController : ApiController
    {
        /// <summary>do celów synchronizacji wątków</summary>
        private Object thisLock = new Object();

        // POST
        ///<summary>POST do ImageController. Reserved for future.</summary> 
        public HttpResponseMessage Post(Object value)
        {
            DefaultLogger.Log("ImageController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
            { Content = new StringContent("Brak implementacji metody.") };
        }


        // PUT
        ///<summary>PUT do ImageController. Reserved for future.</summary>
        public void Put(int id, [FromBody]String value)
        {
            DefaultLogger.Log("ImageController: Brak implementacji metody PUT.");
        }

        // GET api/values
        ///<summary>Zwraca zdjęcie produktu (bez identyfikatora). GET api/values</summary>
        public Object Get()
        {
            lock (thisLock)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                // With no id, the plugin is asked for the image of an empty key.
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"));
            }
        }

        // GET api/values/5
        ///<summary>Zwraca zdjęcie produktu z bieżącego pluginu.</summary>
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
        ///<summary>Redundacja.</summary>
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
        /// Zwraca zdjęcie produktu.
        /// </summary>
        private object getPlugin(bool isPrivovio, String val = "" )
        {
            
            // Uses the first running plugin type that implements IWarehousePlugin; if none is
            // found, an empty dictionary is returned in place of image bytes.
            Type plug = PluginAccessFactory.PluginsOnWork.Where(t => (t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin)))).FirstOrDefault().Value;
            if (plug == null)
            {
                DefaultLogger.Log("ImageController(get) brak referencji do pluginu");
                return new Dictionary<String, String>();
            }

            try
            {
                // If the resolved object is not an IWarehousePlugin, hand is null and the next
                // call throws into the catch.
                IWarehousePlugin hand = ContainerFactory.DIContainer.Resolve(plug) as IWarehousePlugin;

                byte[] image = hand.GetProductImage(val);
                // A null or empty array is still returned to the caller; only the log lines differ
                // between the two branches.
                if (image == null || image.Count() == 0)
                {
                    DefaultLogger.Log(String.Format("ImageController: Brak zdjęcia."));
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent(String.Format("Nie pobrano zdjęcia produktu"));
                    }
                }
                else
                {
                    DefaultLogger.Log(String.Format("ImageController: Zwrócono zdjęcie produktu"));
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent(String.Format("Pobrano zdjęcie produktu"));
                    }
                }
                return image;
            }
            catch (Exception ex)
            {
                DefaultLogger.LogException(ex, "ImageController(get)");
            }

            // Reached only after an exception; the caller then gets an empty dictionary, not
            // bytes.
            return new Dictionary<string, string>();

        }


        

    }
        #endregion
}
