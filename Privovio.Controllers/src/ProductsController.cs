/*
 * Answers GET requests for product lists from the first loaded IWarehousePlugin. The id segment
 * (LOCATION, EAN, WAREHOUSE+SYMBOL and so on) chooses the plugin query, and obj supplies its
 * arguments. A static lock serializes requests across all instances, and the shared ServiceStatus
 * flags IsLock and CauseInfo signal that a request is in progress. getPlugin turns a request away
 * while IsLock is set; getPluginR sets IsLock on entry, and each of its returns passes through
 * ret, which clears it. The plugin's XML becomes JSON with its root dropped, and Privovio callers,
 * recognised by the first path segment, get a PrivovioProduct while others get the JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Xml;
using Newtonsoft.Json;

using Privovio.CommonLib;
using Privovio.Model;
using Unity;

namespace Privovio.Controllers
{
    public class ProductsController : ApiController
    {
        /// <summary>
        /// Static, so one lock covers all controller instances and only one getPluginR body runs at
        /// a time in the process.
        /// </summary>
        private static readonly object thisLock = new object();
        
        // POST api/<controller>
        public HttpResponseMessage Post([FromBody] object value)
        {
            try
            {
                // A [FromBody] object from JSON is normally not a PrivovioProduct, so this cast
                // usually lands in the catch.
                PrivovioProduct temp = (PrivovioProduct)value;
            }
            catch (Exception)
            {
                Logger.DefaultLogger.Log("ProductsController: Oczekiwano PrivovioProduct object w metodzie POST");
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Niezgodność typów. Oczekiwano PrivovioProduct objekt.")};
            }

            // Reached when the cast succeeds; the reply is still 406, only with a different
            // message.
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("ProductsController: Brak implementacji metody POST.") };
        }


        // PUT api/<controller>/5
        public void Put(int id, [FromBody] string value)
        {
        }


        // GET api/<controller>
        public object Get()
        {                
            string requestUri = Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(requestUri);
            // Unlike the other controllers, the whole upper-cased path goes on, and the PRIVOVIO check
            // is done later against path segments.
            return getPlugin(requestUri.ToUpper(), "","");
        }    


        // GET api/<controller>/5
        public object Get(string id)
        {
            string requestUri = Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(requestUri);
            // id becomes arg1 and selects the query. With no obj, arg2 stays "", so id EAN calls
            // GetProductsByEan with an empty second argument.
            return getPlugin(requestUri.ToUpper(),id);
        }


        // GET api/<controller>/5
        public object Get(string id, string obj)
        {
            string requestUri = Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(requestUri);
            // obj carries the query value; for the WAREHOUSE+ queries it packs several values
            // separated by '/'.
            return getPlugin(requestUri.ToUpper(), id, obj);         
        }

        /// <summary>
        /// Sleeps at most twice for 100 ms while IsLock stays set; it returns nothing and changes
        /// no shared state.
        /// </summary>
        private void privovioState()
        {
            if (ServiceStatus.IsLock)
            {
                Thread.Sleep(100);
                if (ServiceStatus.IsLock)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private object getPlugin(string privovio, string arg1 = "", string arg2 = "")
        {
            // Busy checking only happens when IsUse is on; otherwise a concurrent request just
            // waits on the static lock in getPluginR.
            if (CommonLib.ServiceStatus.IsUse)
            {
                // The thread is started but never joined, so its sleeps do not delay this request
                // and the IsLock check below runs at once.
                System.Threading.Thread thisThread = new System.Threading.Thread(privovioState);
                thisThread.SetApartmentState(System.Threading.ApartmentState.STA);
                thisThread.Start();

                // This rejection returns directly rather than through ret, so the IsLock belonging
                // to the request already running stays set.
                if (CommonLib.ServiceStatus.IsLock)
                {
                    //sprawdź czy inna akcja odwołuje się to usługi
                    return new PrivovioProduct { isError = true, Error = CommonLib.ServiceStatus.CauseInfo };
                }
            }

            return getPluginR(privovio, arg1, arg2);
        }

        private object getPluginR(string privovio,string arg1 = "", string arg2 = "")
        {
            lock (thisLock)
            {
                // Set while the static lock is held, so requests reaching getPlugin in the
                // meantime are turned away with CauseInfo instead of queuing on the lock.
                CommonLib.ServiceStatus.IsLock = true;
                CommonLib.ServiceStatus.CauseInfo = "Pobieranie produktów przez inny kolektor. Spróbuj później.";

                // A segment matching a DocumentTypes name or PRIVOVIO selects the typed response.
                List<string> codeList = Enum.GetNames(typeof(DocumentTypes)).ToList();
                codeList.Add("PRIVOVIO");

                // PathAndQuery starts with "/", so parts[0] is empty and parts[1] is the first
                // path segment, e.g. "/PRIVOVIO/API/PRODUCTS" gives "PRIVOVIO".
                List<string> parts = privovio.Split('/').ToList();
                // Split on a path with no '/' gives one element. That path is rejected as a bad
                // URL with JSON error text, since isPrivovio is not yet known.
                if (parts.Count < 2)
                {
                    Logger.DefaultLogger.Log("ProductsController(get) niewłaściwy adres URL.");
                    return ret(JsonConvert.SerializeObject(new Error("<error>Niewłaściwy adres URL.</error>").getXmlDoc));
                }

                // Text after a dot is dropped before matching, so "PRIVOVIO.X" still counts as PRIVOVIO.
                string part0 = parts[0].Split('.')[0];
                string part1 = parts[1].Split('.')[0];

                // "/PRIVOVIO.X/API/PRODUCTS" gives part1 PRIVOVIO and a typed reply;
                // "/API/PRODUCTS" gives API and a JSON-text reply unless API is a DocumentTypes
                // name.
                bool isPrivovio = codeList.Contains(part1) || codeList.Contains(part0);
                // The plugin gets the whole first segment, dot suffix included (for example
                // PRIVOVIO.X), not the trimmed part1.
                privovio = parts[1];


                // The same first-IWarehousePlugin lookup as in ProductBatchAttrController; Value
                // is the plugin Type.
                var pl = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin))).FirstOrDefault();
                var Warehouse = pl.Value;

                if (Warehouse == null)
                {
                    Logger.DefaultLogger.Log("ProductsController(get) brak referencji do pluginu");

                    if (isPrivovio)
                    {
                        // Goes through ret like every other exit, so IsLock is cleared even when
                        // no plugin is found.
                        return ret(new PrivovioProduct { isError = true, Error = "Brak pluginu!" });
                    }
                    else
                    {
                        return ret(JsonConvert.SerializeObject(new Error("<error>Brak pluginu!</error>").getXmlDoc));
                    }
                }
                else
                {
                    try
                    {
                        // A plugin instance is resolved from the Unity container on every request.
                        IWarehousePlugin plugin = (IWarehousePlugin)ContainerFactory.DIContainer.Resolve(Warehouse);
                        XmlDocument products;

                        // In the multi-value cases arg_1 takes the first '/'-separated value of
                        // arg2 and arg_5 the second (CONTRACTOR cases only). arg_2, arg_3 and
                        // arg_4 collect the remaining values for the EAN, FROMNAME and SYMBOL
                        // queries.
                        string arg_1 = "";
                        string arg_2 = "";
                        string arg_3 = "";
                        string arg_4 = "";
                        string arg_5 = "";
                        // Matching is case-insensitive on id; any other id, including the "" from
                        // the bare GET, falls through to default.
                        switch (arg1.ToUpper())
                        {
                            case "LOCATION":
                                // The single-value queries pass arg2 whole, slashes included.
                                products = (XmlDocument)plugin.GetProductsByLocation(privovio, arg2);
                                break;

                            case "FROMNAME":
                                {
                                    products = (XmlDocument)plugin.GetProductsByFromName(privovio, arg2);
                                }
                                break;

                            case "SYMBOL":
                                {
                                    products = (XmlDocument)plugin.GetProductsBySymbol(privovio, arg2);
                                }
                                break;
                                        
                            case "WAREHOUSE":
                                {
                                    products = (XmlDocument)plugin.GetProductsByWarehouse(privovio, arg2);
                                }
                                break;

                            case "EAN":
                                {
                                    products = (XmlDocument)plugin.GetProductsByEan(privovio, arg2);
                                }
                                break;

                            case "FROMEAN":
                                {
                                    products = (XmlDocument)plugin.GetProductsByFromEan(privovio, arg2);
                                }
                                break;

                            case "WAREHOUSE+EAN":
                                {
                                    // arg2 "M1/590/12" gives arg_1 "M1" and arg_2 "590/12": the
                                    // loop rejoins every element from the second onward with '/'.
                                    // "M1" alone leaves arg_2 "".
                                    String[] prms = arg2.Split('/');
                                    arg_1 = (prms.Count() > 0) ? prms[0] : "";
                                    arg_2 = "";
                                    int idx = 0;
                                    foreach (String p in prms)
                                    {
                                        idx++;
                                        if (idx >= 2)
                                        {
                                            arg_2 = (arg_2 == "") ? p : arg_2 + '/' + p;
                                        }
                                    }
                                    // The final false selects the plain EAN lookup;
                                    // WAREHOUSE+FROMEAN makes the same call with true.
                                    products = (XmlDocument)plugin.GetProductsByWarehouseByEan(privovio, arg_1, arg_2, false);
                                }
                                break;

                            case "WAREHOUSE+FROMEAN":
                                {
                                    String[] prms = arg2.Split('/');
                                    arg_1 = (prms.Count() > 0) ? prms[0] : "";
                                    arg_2 = "";
                                    int idx = 0;
                                    foreach (String p in prms)
                                    {
                                        idx++;
                                        if (idx >= 2)
                                        {
                                            arg_2 = (arg_2 == "") ? p : arg_2 + '/' + p;
                                        }
                                    }
                                    // The split is the same as in WAREHOUSE+EAN; only the true
                                    // flag differs.
                                    products = (XmlDocument)plugin.GetProductsByWarehouseByEan(privovio, arg_1, arg_2, true);
                                }
                                break;

                            case "WAREHOUSE+FROMNAME":
                                {
                                    String[] prms = arg2.Split('/');
                                    arg_1 = (prms.Count() > 0) ? prms[0] : "";
                                    arg_3 = "";
                                    int idx = 0;
                                    foreach (String p in prms)
                                    {
                                        idx++;
                                        if (idx >= 2)
                                        {
                                            arg_3 = (arg_3 == "") ? p : arg_3 + '/' + p;
                                        }
                                    }
                                    // The remainder after the first value is passed as the name
                                    // text in arg_3.
                                    products = (XmlDocument)plugin.GetProductsByWarehouseByFromName(privovio, arg_1, arg_3);
                                }
                                break;

                            case "WAREHOUSE+SYMBOL":
                                {
                                    String[] prms = arg2.Split('/');
                                    arg_1 = (prms.Count() > 0) ? prms[0] : "";
                                    arg_4 = "";
                                    int idx = 0;
                                    foreach (String p in prms)
                                    {
                                        idx++;
                                        if (idx >= 2)
                                        {
                                            arg_4 = (arg_4 == "") ? p : arg_4 + '/' + p;
                                        }
                                    }
                                    // The remainder after the first value is passed as the symbol
                                    // text in arg_4.
                                    products = (XmlDocument)plugin.GetProductsByWarehouseBySymbol(privovio, arg_1, arg_4);
                                }
                                break;

                            case "WAREHOUSE+CONTRACTOR+EAN":
                                {
                                    String[] prms = arg2.Split('/');
                                    arg_1 = (prms.Count() > 0) ? prms[0] : "";
                                    // The second value goes to arg_5, and the rejoin starts at the
                                    // third. "M1/K7/590/12" gives arg_1 "M1", arg_5 "K7" and arg_2
                                    // "590/12", while "M1" gives arg_5 "".
                                    arg_5 = (prms.Count() > 1) ? prms[1] : "";
                                    arg_2 = "";
                                    int idx = 0;
                                    foreach (String p in prms)
                                    {
                                        idx++;
                                        if (idx >= 3)
                                        {
                                            arg_2 = (arg_2 == "") ? p : arg_2 + '/' + p;
                                        }
                                    }
                                    // The plugin receives the remainder before arg_5, so the
                                    // argument order differs from the order in the URL.
                                    products = (XmlDocument)plugin.GetProductsByWarehouseByEanAndContractor(privovio, arg_1, arg_2, arg_5);
                                }
                                break;

                            case "WAREHOUSE+CONTRACTOR+FROMNAME":
                                {
                                    String[] prms = arg2.Split('/');
                                    arg_1 = (prms.Count() > 0) ? prms[0] : "";
                                    arg_5 = (prms.Count() > 1) ? prms[1] : "";
                                    arg_3 = "";
                                    int idx = 0;
                                    foreach (String p in prms)
                                    {
                                        idx++;
                                        if (idx >= 3)
                                        {
                                            arg_3 = (arg_3 == "") ? p : arg_3 + '/' + p;
                                        }
                                    }
                                    // The split is the same as in WAREHOUSE+CONTRACTOR+EAN, with
                                    // the remainder in arg_3.
                                    products = (XmlDocument)plugin.GetProductsByWarehouseByFromNameAndContractor(privovio, arg_1, arg_3, arg_5);
                                }
                                break;

                            case "WAREHOUSE+CONTRACTOR+SYMBOL":
                                {
                                    String[] prms = arg2.Split('/');
                                    arg_1 = (prms.Count() > 0) ? prms[0] : "";
                                    arg_5 = (prms.Count() > 1) ? prms[1] : "";
                                    arg_4 = "";
                                    int idx = 0;
                                    foreach (String p in prms)
                                    {
                                        idx++;
                                        if (idx >= 3)
                                        {
                                            arg_4 = (arg_4 == "") ? p : arg_4 + '/' + p;
                                        }
                                    }
                                    // The split is the same as in WAREHOUSE+CONTRACTOR+EAN, with
                                    // the remainder in arg_4.
                                    products = (XmlDocument)plugin.GetProductsByWarehouseBySymbolAndContractor(privovio, arg_1, arg_4, arg_5);
                                }
                                break;

                            default:
                                // Without a recognised id only the first path segment reaches the
                                // plugin.
                                products = (XmlDocument)plugin.GetProducts(privovio);
                                break;
                        }

                        Logger.DefaultLogger.Log("++++-----+++++");

                        // omitRootObject drops the root element, so the JSON's top-level
                        // properties are the root's children, which PrivovioProduct must match.
                        var xmldata = JsonConvert.SerializeXmlNode(products, Newtonsoft.Json.Formatting.None, true); 
                        // The full JSON of every product response is written to the log.
                        Logger.DefaultLogger.Log(xmldata);

                        // An ERROR root yields the error object for both kinds of caller, with the
                        // JSON text as Error.
                        if (products.ChildNodes.Count > 0 && products.DocumentElement.Name.ToUpper() == "ERROR")
                        {
                            return ret(new PrivovioProduct { isError = true, Error = xmldata });
                        }

                        // No array reshaping here, unlike the batch controllers, so the JSON must
                        // already match PrivovioProduct.
                        PrivovioProduct res = JsonConvert.DeserializeObject<PrivovioProduct>(xmldata);

                        // The count is taken before the null replacement below, so a null result
                        // is logged as 0 items.
                        int items = (res != null && res.PrivovioProducts != null) ? res.PrivovioProducts.Count : 0; 
                        Logger.DefaultLogger.Log(String.Format("ProductsController: ilość pozycji do Zalvolia:{0}", items));
                        if (MiniLogger.LogEvent != null)
                        {
                            MiniLogger.AddLogEvent(String.Format("Pobrano listę produktów ({0}x)", items));
                        }
                        // After a successful call, Privovio callers always get an object with a
                        // non-null PrivovioProducts list.
                        if (res == null)
                        {
                            res = new PrivovioProduct { isError = false, Error = "", PrivovioProducts = new List<Product>() };
                        }

                        if (res.PrivovioProducts == null)
                        {
                            res.PrivovioProducts = new List<Product>();
                        }

                        if (isPrivovio) { 
                            return ret(res); 
                        } else { 
                            // Other callers get the JSON string, which is unaffected by the
                            // replacements above.
                            return ret(xmldata); 
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.DefaultLogger.LogException(exc, "ProductsController(get)");

                        if (isPrivovio)
                        {
                            // The catch covers resolving the plugin, the plugin call, the cast and
                            // deserialization, and it also supplies an empty list.
                            return ret(new PrivovioProduct { isError = true, Error = exc.ToString(), PrivovioProducts = new List<Product>() });
                        }
                        else
                        {
                            return ret(JsonConvert.SerializeObject(new Error(String.Format("<error>Wystąpił wyjątek - problem zapisany w logu.</error>", exc.ToString())).getXmlDoc));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each return in getPluginR passes its value through here, so IsLock is cleared while the
        /// static lock is still held; CauseInfo keeps its text.
        /// </summary>
        private object ret(object r)
        {
            CommonLib.ServiceStatus.IsLock = false;
            return r;
        }
    }
}
