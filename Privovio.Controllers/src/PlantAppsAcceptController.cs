/*
 * Confirms a PlantApps entry over GET. The id segment carries "deviceId;deviceName" and the
 * trailing path carries "entryCode;tamborCode". getPlugin splits both, calls GetAccept(entryCode,
 * tamborCode) on the first loaded IPlantAppsPlugin, and records the outcome in a database through
 * addMessageFromPlantAppsVelvet when a connection is available. Callers whose path contains
 * "privovio" get the PlantAppsResponse object; others get it as a JSON string serialized by
 * Newtonsoft. Errors come back in the same shape with IsError set, rather than as an HTTP error
 * status.
 */
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Unity;

namespace Privovio.Controllers
{
    /// <summary>
    /// PlantAppsAcceptController service
    /// Obsługa/zatwierdzenie obsługi zgłoszenia PlantApps.
    /// </summary>
    public class PlantAppsAcceptController : ApiController
    {
        /// <summary>
        /// POST wywołanie metody
        /// </summary>
        /// <param name="value"></param>
        /// <returns>HttpResponseMessage</returns>
        public HttpResponseMessage Post(Object value)
        {
            Logger.DefaultLogger.Log("PlantAppsAcceptController: Brak implementacji metody POST.");
            return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }

        /// <summary>
        /// PUT
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public void Put(int id, [FromBody] string value)
        {
            Logger.DefaultLogger.Log("PlantAppsAcceptController: Brak implementacji metody PUT.");
        }


        /// <summary>
        /// GET
        /// </summary>
        /// <returns>JSON string</returns>
        public object Get()
        {
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio);
        }

        /// <summary>
        /// Zatwierdzenie zgłoszenia PlantApps
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public object Get(string id)
        {
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio, id); ;
        }

        /// <summary>
        /// Zatwierdzenie zgłoszenia PlantApps
        /// </summary>
        /// <param name="id"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public object Get(string id, string obj)
        {
            string pathInfo = this.Url.Request.RequestUri.PathAndQuery;
            Logger.DefaultLogger.Log(pathInfo);
            bool isPrivovio = pathInfo.ToUpper().Contains("PRIVOVIO");
            return getPlugin(isPrivovio, id, obj);
        }


        private object getPlugin(bool isPrivovio, string val1 = "", string val2 = "")
        {

            string deviceId = "";
            string deviceName = "";
            string entryCode = "";
            string tamborCode = "";

            // Split always yields at least one element, so deviceId is assigned even for "" (it
            // stays ""). For example, "7;Press;x" gives deviceId "7" and deviceName "Press", and
            // the third part is dropped.
            string[] deviceTab = val1.Split(';');
            if (deviceTab.Length > 0)
                deviceId = deviceTab[0];
            if (deviceTab.Length > 1)
                deviceName = deviceTab[1];

            // From Get() and Get(id), val2 is "", so entryCode and tamborCode stay "" and
            // GetAccept receives empty codes.
            string[] tamborTab = val2.Split(';');
            if (tamborTab.Length > 0)
                entryCode = tamborTab[0];
            if (tamborTab.Length > 1)
                tamborCode = tamborTab[1];

            // Takes the first entry in PluginsOnWork whose type implements IPlantAppsPlugin; the
            // null check below handles the case where none is found.
            var currentPluginType = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IPlantAppsPlugin))).FirstOrDefault().Value;
            if (currentPluginType == null)
            {
                Logger.DefaultLogger.Log("PlantAppsAcceptController: brak referencji do pluginu");
                addMessageFromPlantAppsVelvet(deviceId, deviceName, entryCode, tamborCode, "Brak referencji do pluginu");
                PlantAppsResponse noPlugin = new PlantAppsResponse() { IsError = true, Message = "Brak referencji do pluginu." };
                // The cast to object gives both branches of the conditional one type: either the
                // response object or its JSON text.
                return isPrivovio ? (object)noPlugin : JsonConvert.SerializeObject(noPlugin);
            }

            try
            {
                var serv = (IPlantAppsPlugin)ContainerFactory.DIContainer.Resolve(currentPluginType);
                PlantAppsResponse result = serv.GetAccept(entryCode, tamborCode);
                // A null plugin result is replaced by an error response and recorded, so the code
                // below can read Message. On this path two history rows are written, one here and
                // one below.
                if (result == null)
                {
                    result = new PlantAppsResponse()
                    {
                        IsError = true,
                        Message = "null obiekt"

                    };
                    addMessageFromPlantAppsVelvet(deviceId, deviceName, entryCode, tamborCode, "PlantAppsResponse = null");
                }

                //log
                Logger.DefaultLogger.Log("PlantAppsAcceptController: Zwrócono odpowiedź z PlantApps:" + result.Message);
                if (MiniLogger.LogEvent != null) MiniLogger.AddLogEvent("Zwrócono odpowiedź z PlantApps:" + result.Message);
                // Every call that reaches this point is recorded with Message and ResponseCode;
                // for example, Message "Accepted" with ResponseCode 0 is stored as "Accepted(0)".
                addMessageFromPlantAppsVelvet(deviceId, deviceName, entryCode, tamborCode, $"{result.Message}({result.ResponseCode})");

                if (isPrivovio)
                {
                    return result;
                }
                else
                {
                    return JsonConvert.SerializeObject(result);
                }

            }
            catch (Exception ex)
            {
                // The exception message is both recorded in the database and returned to the
                // caller inside the response.
                Logger.DefaultLogger.LogException(ex, "PlantAppsAcceptController");
                addMessageFromPlantAppsVelvet(deviceId, deviceName, entryCode, tamborCode, ex.Message);
                PlantAppsResponse errorResult = new PlantAppsResponse() { IsError = true, Message = ex.Message };
                return isPrivovio ? (object)errorResult : JsonConvert.SerializeObject(errorResult);
            }
        }

        /// <summary>
        /// Best-effort audit write. It runs only when IsConnectionAvail is true, and treats a
        /// non-empty string from AddMessageFromPlantAppsVelvet as an error text to log. It also
        /// swallows every exception, so recording never changes the response.
        /// </summary>
        private void addMessageFromPlantAppsVelvet(string deviceId, string deviceName, string entryCode, string tamborCode, string messageResponse)
        {
            try
            {
                if (PrivovioSerwisDBContextPlantAppsVelvet.IsConnectionAvail)
                {
                    // A new POCOScenario is opened for each write and disposed by the using block.
                    using (var ctx = new POCOScenario())
                    {
                        string s = ctx.AddMessageFromPlantAppsVelvet(deviceId, deviceName, entryCode, tamborCode, messageResponse);
                        if (s != "") Logger.DefaultLogger.Log("PlantAppsAcceptController DBContextPlantAppsVelvet Error:" + s);
                    }
                }
            }
            catch (Exception ex1)
            {
                Logger.DefaultLogger.LogException(ex1, "PlantAppsAcceptController - PrivovioSerwisDBContextPlantAppsVelvet");
            }
        }
    }
}
