/*
 * Accepts multipart file uploads over POST and hands the whole request to the first loaded plugin
 * implementing ITransmissionPlugin, which returns a status dictionary. The dictionary is mapped to
 * HTTP: an "ERROR" key gives 406 with its text, otherwise the response is 200 with the "OK" text
 * or an empty body. GET without arguments returns a fixed JSON test payload, the other GETs return
 * null, and PUT only logs.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using Privovio.CommonLib;
using System.Collections.Generic;
using Newtonsoft.Json;
using Unity;

namespace Privovio.Controllers
{
    /// <summary>
    /// Media service
    /// </summary>
    public class MediaController : ApiController
    {
        /// <summary>
        /// Per-instance lock held for the whole POST, including the plugin call.
        /// </summary>
        private object thisLock = new Object();
        /// <summary>
        /// POST
        /// </summary>
        /// <returns>HttpResponseMessage</returns>
        public HttpResponseMessage Post()
        {
            lock(thisLock)
            {
                Logger.DefaultLogger.Log("/privovio/media/{multiPartContent}");

                if (MiniLogger.LogEvent != null) MiniLogger.AddLogEvent("MediaController: wywołanie metody POST serwisu.");

                // This is checked before the plugin is resolved, so a non-multipart body never
                // reaches SetMediaFile and is answered with 406.
                if (!Request.Content.IsMimeMultipartContent())
                {
                    if (MiniLogger.LogEvent != null) MiniLogger.AddLogEvent("MediaController: nieobsługiwany typ w metodzie POST");
                    Logger.DefaultLogger.Log("MediaController: nieobsługiwany typ w metodzie POST");
                    return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent("Media: nieobsługiwany typ.") };
                }

                var dict = setToPlugin(this.Request);

                // ERROR is tested before OK, so a dictionary carrying both keys yields 406.
                if (dict.ContainsKey("ERROR")) return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent(dict["ERROR"]) };

                // Example: {"OK": "x"} gives 200 with body "x"; an empty dictionary gives 200 with
                // an empty body.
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
            Logger.DefaultLogger.Log("MediaController: Brak implementacji metody PUT.");
        }

        /// <summary>
        /// GET
        /// </summary>
        /// <returns>JSON string</returns>
        public object Get()
        {
            Logger.DefaultLogger.Log("MediaController: Brak implementacji metody GET.");
            // Serializes the getXmlDoc value of an Error built from a fixed message, so the caller
            // receives a JSON string.
            return JsonConvert.SerializeObject(new Error("<OK>Test metody Get MediaController - zdalny zasób został wywołany prawidłowo</OK>").getXmlDoc);
        }

        /// <summary>
        /// GET/{value}
        /// </summary>
        /// <param name="id"></param>
        /// <returns>JSON string</returns>
        public object Get(string id)
        {
            Logger.DefaultLogger.Log("MediaController: Brak implementacji metody GET.");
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
            Logger.DefaultLogger.Log("MediaController: Brak implementacji metody GET.");
            return null;
        }

        /// <summary>
        /// Failures never throw out of this method. A missing plugin, or any exception from
        /// resolving the plugin or from SetMediaFile, is logged and turned into an "ERROR" entry
        /// with a generic text that points to the logs.
        /// </summary>
        private Dictionary<string, string> setToPlugin(HttpRequestMessage request)
        {
            Dictionary<string, string> retDictionary = new Dictionary<string, string>();
            var currentPluginType = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(ITransmissionPlugin))).FirstOrDefault().Value;
            if (currentPluginType == null)
            {
                Logger.DefaultLogger.Log("MediaController(post) brak referencji do pluginu typu ITransmissionPlugin");
                retDictionary.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return retDictionary;
            }

            try
            {
                var serv = (ITransmissionPlugin)ContainerFactory.DIContainer.Resolve(currentPluginType);

                Logger.DefaultLogger.Log("MediaController: wywołanie metody skopiowania pliku.");
                // On success the plugin's own dictionary replaces the empty one built above and is
                // returned unchanged.
                retDictionary = serv.SetMediaFile(request);
            }
            catch (Exception ee)
            {
                Logger.DefaultLogger.LogException(ee, "MediaController(post)");
                retDictionary.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return retDictionary;
            }

            return retDictionary;
        }

    }
}
