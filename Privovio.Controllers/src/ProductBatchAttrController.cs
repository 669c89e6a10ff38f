/*
 * Answers GET requests for product batch attributes. It takes the first loaded plugin type
 * implementing IWarehousePlugin, resolves an instance from the Unity container and asks it for the
 * batch XML of the given id. That XML is converted to JSON with its root element dropped. An ERROR
 * root becomes an error PrivovioBatch; otherwise the JSON goes through JsonLists.wrapNestedObjects
 * and is deserialized. Each GET overload reduces to getPlugin with a PRIVOVIO flag taken from the
 * URL and an id, which is empty for the bare GET.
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
    /// Returns batch attributes from the first loaded warehouse plugin, as a PrivovioBatch when the URL
    /// contains PRIVOVIO, otherwise as JSON text.
    /// </summary>
    public class ProductBatchAttrController : ApiController
    {
        /// <summary>
        /// Per-instance lock; each GET holds it for the whole plugin call and conversion.
        /// </summary>
        private object thisLock = new object();

        // POST api/<controller>
        public HttpResponseMessage Post([FromBody] object value)
        {
            Logger.DefaultLogger.Log("ProductBatchAttrController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }


        // PUT api/<controller>/5
        public void Put(int id, [FromBody] string value)
        {
            Logger.DefaultLogger.Log("ProductBatchAttrController: Brak implementacji metody PUT.");
        }


        // GET api/<controller>
        public object Get()
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                // The bare GET asks the plugin with an empty id.
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"), "");
            }
        }


        // GET api/<controller>/5
        public object Get(string id)
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"), id);
            }
        }


        // GET api/<controller>/5
        public object Get(string id, string obj)
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        private object getPlugin(bool isPrivovio, string val = "")
        {
            // Picks the first entry whose Value type implements IWarehousePlugin; that Type is
            // what the DI container resolves below.
            var pl = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin))).FirstOrDefault();
            var Warehouse = pl.Value;

            if (Warehouse == null)
            {
                Logger.DefaultLogger.Log("ProductBatchAttrController(get) brak referencji do pluginu");

                if (isPrivovio)
                {
                    // Callers whose URL contains PRIVOVIO get a typed object; others get serialized
                    // error XML.
                    return new PrivovioBatch { isError = true, Error = "Brak pluginu!" };
                }
                else
                {
                    // The error is returned as an ordinary result value: a JSON string built from
                    // the Error object's XML document.
                    return JsonConvert.SerializeObject(new Error("<error>Brak pluginu!</error>").getXmlDoc);
                }
            }
            else
            {
                try
                {
                    IWarehousePlugin plugin = (IWarehousePlugin)ContainerFactory.DIContainer.Resolve(Warehouse);

                    // The plugin result is cast to XmlDocument; any other type throws
                    // InvalidCastException into the catch below.
                    XmlDocument batch = (XmlDocument)plugin.GetProductBatchAttr(val);
                    // With omitRootObject true the root element is dropped, so
                    // <Batch><BatchItems>…</BatchItems></Batch> becomes {"BatchItems":…}.
                    var xmldata = JsonConvert.SerializeXmlNode(batch, Newtonsoft.Json.Formatting.None, true);
                    // The ChildNodes check keeps DocumentElement from being read on an empty
                    // document. An ERROR root, in any letter case, yields the error object for
                    // both kinds of caller, carrying the JSON text as Error.
                    if (batch.ChildNodes.Count > 0 && batch.DocumentElement.Name.ToUpper() == "ERROR")
                    {
                        return new PrivovioBatch { isError = true, Error = xmldata };
                    }

                    // xmldata is replaced by the reshaped text, so non-Privovio callers also
                    // receive the reshaped JSON rather than the direct conversion.
                    xmldata = JsonLists.wrapNestedObjects(xmldata);

                    PrivovioBatch res = JsonConvert.DeserializeObject<PrivovioBatch>(xmldata);

                    // The count guards both a null deserialization result and a null BatchItems
                    // list, logging 0 in either case.
                    int items = (res != null && res.BatchItems != null) ? res.BatchItems.Count : 0;
                    Logger.DefaultLogger.Log(String.Format("ProductBatchAttrController: ilość zwróconych atrybutów partii do Zalvolia:{0}", items));
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent(String.Format("Zwrócono atrybuty partii: ({0}x)", items));
                    }

                    // Privovio callers get the typed object as deserialized, with no replacement
                    // if it is null; others get the JSON string.
                    if (isPrivovio) { return res; } else { return xmldata; }
                }
                catch (Exception exc)
                {
                    // The full exception goes to the log. Privovio callers see exc.ToString() in
                    // Error, while other callers see only a fixed message.
                    Logger.DefaultLogger.LogException(exc, "ProductBatchAttrController(get)");

                    if (isPrivovio)
                    {
                        return new PrivovioBatch { isError = true, Error = exc.ToString() };
                    }
                    else
                    {
                        return JsonConvert.SerializeObject(new Error(String.Format("<error>Wystąpił wyjątek - problem zapisany w logu.</error>", exc.ToString())).getXmlDoc);
                    }
                }
            }
        }
    }
}
