/*
 * Accepts an SdfOrder over POST and has the first loaded ITorsavioPlugin build a report file from
 * it through SetFM2014Report. DocumentService.IsUse works as a static busy flag: while it is set,
 * new POSTs are refused with 406 and the CauseInfo texts explaining why. A static lock lets only
 * one order be processed at a time, and Post raises the flag before the plugin call and clears it
 * again after setToPlugin returns. The GET and PUT actions only log and return null or nothing.
 */
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Unity;


namespace Privovio.Controllers
{
    /// <summary>
    /// Order Controller
    /// </summary>
    public class OrderController : ApiController
    {
        /// <summary>
        /// Static, so it serializes POSTs across every OrderController instance rather than within
        /// one request's object.
        /// </summary>
        private static object thisLock = new Object();
        private object thisLock2 = new Object();

        /// <summary>
        /// POST
        /// </summary>
        /// <param name="value">SdfOrder object</param>
        /// <returns>HttpResponseMessage</returns>
        public HttpResponseMessage Post(SdfOrder value)
        {
            // The flag is read outside the lock, so a request arriving while it is set gets 406
            // with "CauseInfo (CauseInfo2)" instead of waiting on the lock.
            if (Privovio.CommonLib.DocumentService.IsUse)
            {
                var message = $"{DocumentService.CauseInfo} ({DocumentService.CauseInfo2})";
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent(message) };
            }

            lock (thisLock)
            {
                Logger.DefaultLogger.Log("/privovio/order/{object}");
                SdfOrder sdfOrder;

                //Serializacja danych wejściowych
                try
                {
                    sdfOrder = value;
                }
                catch (Exception)
                {
                    Logger.DefaultLogger.Log("OrderController: Oczekiwano SdfOrder objekt w metodzie POST");
                    return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent("Niezgodność typów. Oczekiwano SdfOrder objekt.") };
                }

                // An order that the model already marks with IsError is refused before the busy
                // flag is raised.
                if (sdfOrder == null || sdfOrder.IsError) 
                    return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak zlecenia lub status zlecenia z błędem.") };

                // Raising the flag here makes concurrent POSTs fail fast at the IsUse check, with
                // a message naming the order number being handled.
                DocumentService.IsUse = true;
                DocumentService.CauseInfo = $"Spróbuj później. Obecnie PrivovioSeriws przetwarza wysłane zlecenie {sdfOrder.NrZlecenia}";
                DocumentService.CauseInfo2 = "";

                var dict = setToPlugin(sdfOrder);
                // setToPlugin's early returns leave the flags set above; cleared as in DocumentsController.
                DocumentService.IsUse = false;
                DocumentService.CauseInfo = "";
                DocumentService.CauseInfo2 = "";
                // ERROR wins over OK. As in MediaController, an error gives 406 with the error
                // text; otherwise the response is 200 with the OK text or an empty body.
                if (dict.ContainsKey("ERROR")) return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent(dict["ERROR"]) };

                return new HttpResponseMessage() { Content = dict.ContainsKey("OK") ? new StringContent(dict["OK"]) : new StringContent("") };

            }
        }

        /// <summary>
        /// PUT
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public void Put(int id, [FromBody] string value)
        {
            Logger.DefaultLogger.Log("OrderController: Brak implementacji metody GET.");
        }

        /// <summary>
        /// GET
        /// </summary>
        /// <returns>JSON string</returns>
        public object Get()
        {
            Logger.DefaultLogger.Log("OrderController: Brak implementacji metody GET.");
            return null;
        }

        /// <summary>
        /// GET
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public object Get(string id)
        {
            Logger.DefaultLogger.Log("OrderController: Brak implementacji metody GET.");
            return null;
        }
        /// <summary>
        /// GET
        /// </summary>
        /// <param name="id"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public object Get(string id, string obj)
        {
            Logger.DefaultLogger.Log("OrderController: Brak implementacji metody GET.");
            return null;
        }
        //-----------------------------------------------------------------------------------

        /// <summary>
        /// Wywowałnie pluginu - utworzenie dokumentu SDF
        /// </summary>
        /// <param name="doc">object</param>
        /// <returns>Dictionary<string, string></returns>
        private Dictionary<string, string> setToPlugin(SdfOrder doc)
        {
            // Returns either the plugin's dictionary or a new one holding only "ERROR" with a
            // generic text; the real cause goes to the log.
            Dictionary<string, string> retDictionary = new Dictionary<string, string>();
            var currentPluginType = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(ITorsavioPlugin))).FirstOrDefault().Value;
            if (currentPluginType == null)
            {
                Logger.DefaultLogger.Log("OrderController(post) brak referencji do pluginu");
                retDictionary.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return retDictionary;
            }
            // When called from Post, doc is non-null, because Post has already rejected a null
            // order.
            if (doc == null)
            {
                Logger.DefaultLogger.Log("DocumentsController(post) null dokument lub ContentDocumentType.NONE");
                retDictionary.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return retDictionary;
            }

            try
            {
                var serv = (ITorsavioPlugin)ContainerFactory.DIContainer.Resolve(currentPluginType);
                Logger.DefaultLogger.Log("OrderController: wywołanie metody Utworzenia pliku Sdf.");
                // The flag is set again with a text about file creation, replacing the one Post
                // set, so refused callers see the current step.
                DocumentService.IsUse = true;
                DocumentService.CauseInfo = $"Spróbuj później. Obecnie PrivovioSeriws jest w trakcie tworzenia pliku zlecenia {doc.NrZlecenia}";
                DocumentService.CauseInfo2 = "";
                retDictionary = serv.SetFM2014Report(doc);

            }
            catch (Exception ee)
            {
                // The flag is cleared before logging so that a failing plugin does not leave later
                // orders refused.
                DocumentService.IsUse = false;
                DocumentService.CauseInfo = "";
                DocumentService.CauseInfo2 = "";

                Logger.DefaultLogger.LogException(ee, "OrderController(post)");
                retDictionary.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return retDictionary;
            }

            DocumentService.IsUse = false;
            DocumentService.CauseInfo = "";
            DocumentService.CauseInfo2 = "";

            // Only a result with an "OK" entry is reported to MiniLogger, quoting the OK value.
            if (retDictionary.ContainsKey("OK"))
            {
                if (MiniLogger.LogEvent != null) MiniLogger.AddLogEvent($"Utworzono {retDictionary["OK"]}");
            }

            return retDictionary;
        }


    }
}
