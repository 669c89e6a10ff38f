/*
 * Serves GET requests for product batches. Each Get overload logs the request path and checks
 * whether it contains PRIVOVIO, ignoring case, to pick the response shape, then passes its route
 * values to getPlugin. getPlugin takes the first loaded type that implements IWarehousePlugin,
 * resolves an instance through the Unity container and calls GetProductBatch. It converts the
 * returned XML to JSON and either deserializes it into a PrivovioBatch or returns the JSON text. A
 * missing plugin, an ERROR root or an exception becomes a PrivovioBatch with isError set, or
 * serialized error XML for other callers.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using Unity;

namespace Privovio.Controllers
{
    /// <summary>
    /// Same flow as ProductBatchAttrController but calls GetProductBatch with both route values.
    /// </summary>
    public class ProductBatchController : ApiController
    {
        /// <summary>
        /// Each controller instance has its own lock, so requests served by different instances are
        /// not serialized by it.
        /// </summary>
        private object thisLock = new object();

        // POST api/<controller>
        public HttpResponseMessage Post([FromBody] object value)
        {
            Logger.DefaultLogger.Log("ProductBatchController: Brak implementacji metody POST.");
            // POST is not supported, and callers get 406 Not Acceptable with a short message.
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }


        // PUT api/<controller>/5
        public void Put(int id, [FromBody] string value)
        {
            Logger.DefaultLogger.Log("ProductBatchController: Brak implementacji metody PUT.");
        }


        // GET api/<controller>
        public object Get()
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                // With no route values, both lookup arguments reach the plugin as empty strings.
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"), "", "");
            }
        }


        // GET api/<controller>/5
        public object Get(string id)
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                // Only id is given here, so the second lookup argument is an empty string.
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"), id, "");
            }
        }


        // GET api/<controller>/5
        public object Get(string id, string obj)
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                // id and obj go to the plugin as the two batch lookup arguments.
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"), id, obj);
            }
        }

        /// <summary>
        /// Returns a PrivovioBatch for typed callers and a JSON string for others; the declared
        /// type is object so Web API can serialize either.
        /// </summary>
        private object getPlugin(bool isPrivovio, string arg1 = "", string arg2 = "")
        {
            // A default pair with a null Value means no warehouse plugin is loaded.
            var pl = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin))).FirstOrDefault();
            // Value holds the plugin type rather than an instance; it is instantiated by Resolve
            // below.
            var Warehouse = pl.Value;

            if (Warehouse == null)
            {
                Logger.DefaultLogger.Log("ProductBatchController(get) brak referencji do pluginu");

                if (isPrivovio)
                {
                    return new PrivovioBatch { isError = true, Error = "Brak pluginu!" };
                }
                else
                {
                    return JsonConvert.SerializeObject(new Error("<error>Brak pluginu!</error>").getXmlDoc);
                }
            }
            else
            {
                try
                {
                    IWarehousePlugin plugin = (IWarehousePlugin)ContainerFactory.DIContainer.Resolve(Warehouse);

                    XmlDocument batch = (XmlDocument)plugin.GetProductBatch(arg1, arg2);
                    // The true argument leaves out the root element, so the JSON properties are
                    // the root's children and line up with PrivovioBatch.
                    var xmldata = JsonConvert.SerializeXmlNode(batch, Newtonsoft.Json.Formatting.None, true);
                    // A root element named ERROR is passed back as the error text instead of being
                    // parsed.
                    if (batch.ChildNodes.Count > 0 && batch.DocumentElement.Name.ToUpper() == "ERROR")
                    {
                        // The error text is the JSON form of the plugin's XML, because this check
                        // runs after serialization.
                        return new PrivovioBatch { isError = true, Error = xmldata };
                    }

                    // Turns single nested objects into one-element arrays so BatchItems always
                    // deserializes as a list.
                    xmldata = JsonLists.wrapNestedObjects(xmldata);

                    PrivovioBatch res = JsonConvert.DeserializeObject<PrivovioBatch>(xmldata);

                    // The count is only used in the two log lines that follow.
                    int items = (res != null && res.BatchItems != null) ? res.BatchItems.Count : 0; 
                    Logger.DefaultLogger.Log(String.Format("ProductBatchController: ilość zwróconych partii do Zalvolia:{0}", items));
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent(String.Format("Ilość zwróconych partii: ({0}x)", items));
                    }

                    // Other callers get the reshaped JSON, with nested objects already wrapped in
                    // arrays, rather than the plugin's raw conversion.
                    if (isPrivovio) { return res; } else { return xmldata; }
                }
                catch (Exception exc)
                {
                    Logger.DefaultLogger.LogException(exc, "ProductBatchController(get)");

                    if (isPrivovio)
                    {
                        // Typed callers receive the full exception text, including the stack
                        // trace, in Error.
                        return new PrivovioBatch { isError = true, Error = exc.ToString() };
                    }
                    else
                    {
                        // No placeholder in the format, so the exception text stays only in the
                        // log.
                        return JsonConvert.SerializeObject(new Error(String.Format("<error>Wystąpił wyjątek - problem zapisany w logu.</error>", exc.ToString())).getXmlDoc);
                    }
                }
            }
        }
    }
}
