/*
 * Serves the contractor list from the warehouse plugin. getPlugin finds a loaded plugin type
 * implementing IWarehousePlugin, resolves it from the Unity container, and calls one of its lookup
 * methods chosen by the first route segment. The plugin's XmlDocument is converted to JSON, passed
 * through JsonLists.wrapNestedObjects and deserialized into PrivovioContractors. When the request
 * path contains PRIVOVIO the typed object is returned, otherwise the JSON text. Post answers 406
 * and Put only logs.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Privovio.CommonLib;
using System;
using System.Xml;
using System.Linq;
using Privovio.Model;
using Newtonsoft.Json;
using Unity;

namespace Privovio.Controllers
{
    public class ContractorsController : ApiController
    {
        public HttpResponseMessage Post(object value)
        {
            Logger.DefaultLogger.Log("ContractorsController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
            { Content = new StringContent("Brak implementacji metody.") };
        }

        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("ContractorsController: Brak implementacji metody PUT.");
        }

        /// <summary>
        /// Zwraca listę kontrahentów
        /// </summary>
        public object Get()
        {
            lock (thisLock)
            {
                string a;
                a = Url.Request.RequestUri.PathAndQuery;

                Logger.DefaultLogger.Log(a);

                return getPlugin(a.ToUpper().Contains("PRIVOVIO"));
            }
        }
        public object Get(string id)
        {
            lock (thisLock)
            {
                string a;
                a = Url.Request.RequestUri.PathAndQuery;

                Logger.DefaultLogger.Log(a);

                return getPlugin(a.ToUpper().Contains("PRIVOVIO"), id);
            }
        }
        public object Get(string id, string obj)
        {
            lock (thisLock)
            {
                string a;
                a = Url.Request.RequestUri.PathAndQuery;

                Logger.DefaultLogger.Log(a);

                return getPlugin(a.ToUpper().Contains("PRIVOVIO"), id, obj);
            }
        }

        private object thisLock = new object();

        /// <summary>
        /// Zwraca listę kontrahentów
        /// </summary>
        /// <param name="isPrivovio">Flaga, jeśli prawda zwraca dane do Zalvolia w formacie JSON</param>
        /// <param name="arg1">Rodzaj listy, puste zwraca wszystkich</param>
        /// <param name="arg2">Kryteria wyszukiwania, wykorzystywane zapytania LIKE</param>
        private object getPlugin(bool isPrivovio, string arg1 = "", string arg2 = "")
        {
            // Takes the first entry in PluginsOnWork whose type implements IWarehousePlugin; if
            // several do, enumeration order decides which one is used.
            Type pluginType = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin))).FirstOrDefault().Value;

            // Without a plugin type, the caller still gets a reply: a PrivovioContractors error
            // for Privovio paths, otherwise the JSON form of an Error XML document.
            if (pluginType == null)
            {
                Logger.DefaultLogger.Log("ContractorsController(get) brak referencji do pluginu");
                if (isPrivovio)
                {
                    return new PrivovioContractors() { isError = true, Error = "Brak pluginu!" };
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(new Error("<error>Brak pluginu!</error>").getXmlDoc);
            }

            try
            {
                string warehouse = "";

                // The search text may carry a warehouse after a slash. For example, ABC/W1 gives
                // search ABC and warehouse W1, and null/W1 gives an empty search in W1. Text
                // without a slash keeps the whole value with an empty warehouse, and parts after
                // the second are ignored.
                string[] argPar = arg2.Split('/');
                if (argPar.Length > 1)
                {
                    arg2 = argPar[0];
                    if (arg2 == "null")
                    {
                        arg2 = "";
                    }
                    warehouse = argPar[1];
                }

                IWarehousePlugin warehousePlugin = ContainerFactory.DIContainer.Resolve(pluginType) as IWarehousePlugin;

                XmlDocument retXml = null;
                // The match is case-sensitive. NAME, SYMBOL and NIP select a filtered search;
                // anything else, including an empty value or lowercase name, returns the full list
                // from GetContractors.
                switch (arg1)
                {
                    case "NAME":
                        {
                            retXml = warehousePlugin.GetContractorsByName(arg2, warehouse) as XmlDocument;
                            break;
                        }
                    case "SYMBOL":
                        {
                            retXml = warehousePlugin.GetContractorsBySymbol(arg2, warehouse) as XmlDocument;
                            break;
                        }
                    case "NIP":
                        {
                            retXml = warehousePlugin.GetContractorsByNip(arg2, warehouse) as XmlDocument;
                            break;
                        }
                    default:
                        {
                            retXml = warehousePlugin.GetContractors as XmlDocument;
                            break;
                        }

                }

                // The final true omits the root element's name from the JSON. The conversion runs
                // before the error check, so a plugin document whose root is named ERROR (in any
                // letter case) becomes the Error text of the returned object, for Privovio paths
                // and others alike.
                string jsonText = Newtonsoft.Json.JsonConvert.SerializeXmlNode(retXml, Newtonsoft.Json.Formatting.None, true);

                //błąd z pluginu?
                if (retXml.ChildNodes.Count > 0 && retXml.DocumentElement.Name.ToUpper() == "ERROR")
                {
                    return new PrivovioContractors() { isError = true, Error = jsonText };
                }
                jsonText = JsonLists.wrapNestedObjects(jsonText);


                PrivovioContractors item = Newtonsoft.Json.JsonConvert.DeserializeObject<PrivovioContractors>(jsonText); ;

                // A null result or a null item list counts as 0 in the log lines.
                var itemCount = item != null && item.PrivovioContractorItems != null ? item.PrivovioContractorItems.Count : 0;
                Logger.DefaultLogger.Log(string.Format("ContractorsController: ilość zwróconych pozycji do Zalvolia:{0}", itemCount));
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent(string.Format("Pobrano listę kontrahentów ({0}x)", itemCount));
                }
                if (isPrivovio)
                {
                    return item;
                }
                return jsonText;
            }
            catch (Exception ex)
            {
                // Privovio paths get the full exception text in Error, while other callers get
                // only a fixed message pointing to the log.
                Logger.DefaultLogger.LogException(ex, "ContractorsController(get)");
                if (isPrivovio)
                {
                    return new PrivovioContractors() { isError = true, Error = ex.ToString() };
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(new Error(string.Format("<error>Wystąpił wyjątek - problem zapisany w logu.</error>", ex.ToString())).getXmlDoc);
            }
        }

    }
}
