/*
 * Answers HTTP GET requests with the product list from the first loaded plugin whose type
 * implements IWarehousePlugin, while POST and PUT do nothing useful. Each Get overload logs the
 * request path and query, derives a Privovio flag from it, and hands off to getPlugin. getPlugin
 * resolves the plugin type through the shared Unity container, calls GetProducts, and logs the
 * result to DefaultLogger and, when subscribed, to MiniLogger. Privovio callers get a
 * PrivovioSolriniaProduct object, and all others get a JSON string built from an Error's
 * getXmlDoc.
 */
using Newtonsoft.Json;
using Privovio.CommonLib;
using static Privovio.CommonLib.Logger;
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Net.Http;
using Unity;

namespace Privovio.Controllers.CONTROLLERS
{
    public class SolriniaProductsController : ApiController
    {
        /// <summary>
        /// Rejects every POST with 406 Not Acceptable and a plain-text message, without touching
        /// the plugin.
        /// </summary>
        public HttpResponseMessage Post(object value)
        {
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("ProductsController: Brak implementacji metody POST.") };
        }

        /// <summary>
        /// PUT only writes a log line, and the framework answers with an empty success response
        /// because the method returns void.
        /// </summary>
        public void Put(int id, [FromBody]string value)
        {
            DefaultLogger.Log("ProductsController: Brak implementacji metody PUT.");
        }

        public object Get()
        {
            string dana = Url.Request.RequestUri.PathAndQuery;
            DefaultLogger.Log(dana);
            // Any path or query containing "privovio" in any letter case gets the typed product
            // object; every other caller gets only a JSON-serialized status message.
            bool isPrivovioVersion = dana.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovioVersion);
        }

        /// <summary>
        /// Same flow as the parameterless Get; id is passed on to getPlugin but does not change
        /// which plugin is chosen or which GetProducts call is made.
        /// </summary>
        public object Get(string id)
        {
            string dana = Url.Request.RequestUri.PathAndQuery;
            DefaultLogger.Log(dana);
            bool isPrivovioVersion = dana.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovioVersion, id);
        }

        public object Get(string id, string obj)
        {
            string dana = Url.Request.RequestUri.PathAndQuery;
            DefaultLogger.Log(dana);
            bool isPrivovioVersion = dana.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovioVersion, id, obj);
        }

        private object getPlugin(bool isPrivovio, string arg1 = "", string arg2 = "")
        {
            DefaultLogger.Log("SolriniaProductsController: Wywołanie metody GET");
            // Takes the first entry in PluginsOnWork whose Value type lists IWarehousePlugin among
            // its interfaces, so if several qualify, enumeration order decides which one serves.
            var plugin = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin))).FirstOrDefault().Value;

            // Without a plugin type there is nothing to resolve, so an error answer is returned in
            // the caller's format instead of calling the container.
            if (plugin == null)
            {
                DefaultLogger.Log("SolriniaProductsController: brak referencji do pluginu");
                if (isPrivovio)
                    return new Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct() { isError = true, Error = "Brak pluginu!" };
                else
                    return JsonConvert.SerializeObject(new Error("<error>Brak pluginu!</error>").getXmlDoc);
            }

            try
            {
                // The container builds or returns an instance for the plugin's Type, and the
                // as-cast turns it into the interface, with String.Empty always passed as the
                // products argument.
                var start = ContainerFactory.DIContainer.Resolve(plugin);
                var res = (start as IWarehousePlugin).GetProducts(String.Empty);
                // The result is cast to PrivovioSolriniaProduct; any other return type throws
                // InvalidCastException and ends in the catch block below.
                if (((Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct)res).isError)
                    DefaultLogger.Log(String.Format("SolriniaProductsController: {0}", ((Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct)res).Error));

                // Count() runs on every use of PrivovioProducts, and a null list would throw here
                // and end in the catch block.
                DefaultLogger.Log(String.Format("SolriniaProductsController: ilość pozycji do InwentaryzatorSolriniaA:{0}", ((Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct)res).PrivovioProducts.Count()));

                // MiniLogger events are added only when something has subscribed to LogEvent; for
                // example 12 products give "Pobrano listę produktów (12x)".
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent(String.Format("Pobrano listę produktów ({0}x)", ((Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct)res).PrivovioProducts.Count()));
                    if (((Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct)res).isError)
                        MiniLogger.AddLogEvent(String.Format("ProductsController: {0}", ((Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct)res).Error));
                }

                // Zwróć wynik z Plugina
                if (isPrivovio)
                    return res as Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct;
                else
                    return JsonConvert.SerializeObject(new Error(String.Format("<OK>Metoda Get SolriniaProducts wystawia {0} produktów</OK>", ((Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct)res).PrivovioProducts.Count())).getXmlDoc);

            }
            catch (Exception e)
            {
                // The exception is logged in full before either response branch is built.
                DefaultLogger.LogException(e, "SolriniaProductsController(get)");
                // Privovio callers receive the full exception text in Error, while other callers
                // only get a generic message pointing to the log.
                if (isPrivovio)
                    return new Privovio.Model.ZalvoliaModel.PrivovioSolriniaProduct() { isError = true, Error = e.ToString() };
                else
                    return JsonConvert.SerializeObject(new Error(String.Format("<error>Wystąpił wyjątek - problem zapisany w logu.</error>", e.ToString())).getXmlDoc);
            }
        }
    }
}
