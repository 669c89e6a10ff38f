/*
 * Returns the warehouse list from the loaded plugin that implements IWarehousePlugin, resolved
 * through the Unity container. Each GET takes the instance lock thisLock and calls getPlugin.
 * getPlugin converts the plugin's XmlDocument to JSON, reshapes it with
 * JsonLists.wrapNestedObjects and deserializes it into PrivovioWarehouses. The PRIVOVIO flag from
 * the request path chooses the shape of the answer: the typed object when set, otherwise JSON
 * text. POST answers 406 and PUT only logs.
 */
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web;
using System.Web.Http;
using System.Xml;
using Unity;

namespace Privovio.Controllers
{
    public class WarehousesController : ApiController
    {
        /// <summary>
        /// The Get overloads lock this object. It is an instance field, so it orders only calls on
        /// the same controller instance.
        /// </summary>
        private object thisLock = new object();
        public HttpResponseMessage Post(object value)
        {
            Logger.DefaultLogger.Log("WarehousesController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
            { Content = new StringContent("Brak implementacji metody.") };
        }


        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("WarehousesController: Brak implementacji metody PUT.");
        }


        // GET api/<controller>
        public object Get()
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(path);
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"));
            }
        }

        // GET api/<controller>/5
        public object Get(string id)
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(path);
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        /// <summary>
        /// obj is not passed on, so this overload answers exactly like Get(id).
        /// </summary>
        public object Get(string id, string obj)
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(path);
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        private object getPlugin(bool isPrivovio, String name = "")
        {
            // The first PluginsOnWork entry whose Value type implements IWarehousePlugin supplies
            // the implementation type resolved below.
            Type impl = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin))).
                    FirstOrDefault().Value;
            // Without such a plugin, the caller gets an error object or an error document
            // serialized as JSON, depending on isPrivovio.
            if (impl == null)
            {
                Logger.DefaultLogger.Log("WarehousesController: Brak referencji do pluginu");
                if (isPrivovio)
                    return new PrivovioProduct() { isError = true, Error = "Brak pluginu!" };
                return JsonConvert.SerializeObject(new Error("<error>Brak pluginu!</error>").getXmlDoc);
            }
            try
            {
                IWarehousePlugin plugin = (IWarehousePlugin)ContainerFactory.DIContainer.Resolve(impl);
                XmlDocument docXML = (XmlDocument)((name == "") ? plugin.GetWarehouses : plugin.GetWarehouses);
                // The third argument omits the XML root element from the JSON, so the JSON starts
                // at the root's children.
                String docJSON = JsonConvert.SerializeXmlNode(docXML, Newtonsoft.Json.Formatting.None, true);
                // A root element named ERROR, in any case, marks a plugin failure. Its JSON text
                // becomes the Error message.
                if ((docXML.ChildNodes.Count > 0) && (docXML.DocumentElement.Name.ToUpper() == "ERROR"))
                {
                    return new PrivovioWarehouses() { isError = true, Error = docJSON };
                }
                else
                {
                    String json = docJSON;
                    json = JsonLists.wrapNestedObjects(json);
                    PrivovioWarehouses privovioWarehouses = JsonConvert.DeserializeObject<PrivovioWarehouses>(json);

                    // The count is taken before the null replacements below, so a missing list is
                    // logged as 0.
                    int cnt = (privovioWarehouses != null) && (privovioWarehouses.PrivovioWarehouseItems != null) ? privovioWarehouses.PrivovioWarehouseItems.Count : 0;
                    Logger.DefaultLogger.Log(string.Format("WarehousesController: ilość zwróconych pozycji do Zalvolia:{0}", cnt));
                    if (MiniLogger.LogEvent != null)
                        MiniLogger.AddLogEvent(String.Format("Pobrano listę magazynów ({0}x)", cnt));
                    // Nulls are replaced with empty containers, so the typed result on this path
                    // always has a non-null item list.
                    if (privovioWarehouses == null)
                    {
                        privovioWarehouses = new PrivovioWarehouses() { isError = false, Error = "", PrivovioWarehouseItems = new List<PrivovioWarehouse>() };
                    }
                    if (privovioWarehouses.PrivovioWarehouseItems == null)
                        privovioWarehouses.PrivovioWarehouseItems = new List<PrivovioWarehouse>();
                    if (isPrivovio)
                        return privovioWarehouses;
                    // The untyped answer is the reshaped JSON text, not a serialization of
                    // privovioWarehouses.
                    return json;
                }
            }
            catch (Exception ex)
            {
                // The typed error carries the full exception text; the untyped error carries only
                // a fixed message.
                Logger.DefaultLogger.LogException(ex, "WarehousesController: ");
                if (isPrivovio)
                    return new PrivovioWarehouses() { isError = true, Error = ex.ToString(), PrivovioWarehouseItems = new List<PrivovioWarehouse>() };
                return JsonConvert.SerializeObject(new Error(String.Format("<error>Wystąpił wyjątek - problem zapisany w logu.</error>", ex.ToString())).getXmlDoc);

            }
        }
    }
}
