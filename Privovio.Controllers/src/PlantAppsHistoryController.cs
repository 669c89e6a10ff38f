/*
 * Returns the PlantApps message history for one device name given as the id segment. getPlugin
 * requires a loaded IPlantAppsPlugin and a non-empty device name; getHistory then reads stored
 * rows through POCOScenario and copies them into PlantAppsHistoryItem objects. Callers whose path
 * contains "privovio" get the PlantAppsHistory object and others get a JSON string, but the error
 * returns inside getPlugin hand back the object in either case. Every result carries a non-null
 * HistoryItems list, so its count can be logged without a null check.
 */
using Newtonsoft.Json;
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
    /// PlantAppsHistory service
    /// </summary>
    public class PlantAppsHistoryController : ApiController
    {
        /// <summary>
        /// Per-instance lock held across the plugin lookup and the database read.
        /// </summary>
        private object thisLock = new Object();
        /// <summary>
        /// POST wywołanie metody
        /// </summary>
        /// <param name="value"></param>
        /// <returns>HttpResponseMessage</returns>
        public HttpResponseMessage Post(Object value)
        {
            Logger.DefaultLogger.Log("PlantAppsHistoryController: Brak implementacji metody POST.");
            return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }

        /// <summary>
        /// PUT
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public void Put(int id, [FromBody] string value)
        {
            Logger.DefaultLogger.Log("PlantAppsHistoryController: Brak implementacji metody PUT.");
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
        /// Historia zgłoszeń PlantApps dla urządzenia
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
        /// Historia zgłoszeń PlantApps dla urządzenia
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
            lock (thisLock)
            {
                // The null check covers the case where no loaded plugin implements
                // IPlantAppsPlugin. It runs before the argument check, so that error takes
                // precedence.
                var currentPluginType = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IPlantAppsPlugin))).FirstOrDefault().Value;
                if (currentPluginType == null)
                {
                    Logger.DefaultLogger.Log("PlantAppsHistoryController: brak referencji do pluginu");
                    return new PlantAppsHistory() { IsError = true, Error = "Brak referencji do pluginu.", HistoryItems = new List<PlantAppsHistoryItem>() };
                }

                // Get() passes the default "", so a call without an id ends here with IsError set,
                // unless the plugin check has already failed.
                if (val1 == "")
                {
                    Logger.DefaultLogger.Log("PlantAppsHistoryController: brak argumentu-deviceName");
                    return new PlantAppsHistory() { IsError = true, Error = "Brak argumentu-deviceName.", HistoryItems = new List<PlantAppsHistoryItem>() };
                }

                try
                {
                    // The plugin is resolved from the DI container, but the history below is read
                    // from the database by getHistory; a resolution failure still lands in the
                    // catch.
                    var serv = (IPlantAppsPlugin)ContainerFactory.DIContainer.Resolve(currentPluginType);

                    PlantAppsHistory result = getHistory(val1);
                    if (result == null)
                    {
                        result = new PlantAppsHistory()
                        {
                            IsError = true,
                            Error = "Otrzymano null PlantAppsHistory",
                            HistoryItems = new List<PlantAppsHistoryItem>()
                        };
                    }

                    //log
                    Logger.DefaultLogger.Log($"PlantAppsHistoryController: Zwrócono historię z PlantApps: {result.HistoryItems.Count} pozycji");
                    if (MiniLogger.LogEvent != null) MiniLogger.AddLogEvent($"Zwrócono historię z PlantApps: {result.HistoryItems.Count} pozycji");

                    // Only this success path honours isPrivovio; the object returned by each error
                    // path is never turned into a JSON string.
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
                    Logger.DefaultLogger.LogException(ex, "PlantAppsHistoryController");
                    return new PlantAppsHistory() { IsError = true, Error = ex.Message, HistoryItems = new List<PlantAppsHistoryItem>() };
                }
            }
        }

        /// <summary>
        /// Returns IsError false with an empty list when the database connection is not available,
        /// so a missing database looks the same as a device with no history.
        /// </summary>
        private PlantAppsHistory getHistory(string deviceName)
        {
            PlantAppsHistory ret = new PlantAppsHistory() { IsError = false, Error = "", HistoryItems = new List<PlantAppsHistoryItem>() };
            List<EFPlantAppsVelvetHistory> col = null;

            try
            {
                if (PrivovioSerwisDBContextPlantAppsVelvet.IsConnectionAvail)
                {
                    using (var ctx = new POCOScenario())
                    {
                        // The list is fetched inside the using block, and its rows are mapped
                        // after the context is disposed.
                        col = ctx.GetPlantAppsHistory(deviceName);
                    }
                }
            }
            catch (Exception ex1)
            {
                Logger.DefaultLogger.LogException(ex1, "PlantAppsAcceptController - PrivovioSerwisDBContextPlantAppsVelvet");
                // A database error is reported in the result rather than thrown, so getPlugin's
                // catch never sees it.
                return new PlantAppsHistory() { IsError = true, Error = ex1.Message, HistoryItems = new List<PlantAppsHistoryItem>() };
            }

            if (col != null)
            {
                foreach (var item in col)
                {
                    // Each row is copied field by field, in the order GetPlantAppsHistory returned
                    // them.
                    ret.HistoryItems.Add(new PlantAppsHistoryItem()
                    {
                        DateStamp = item.DateStamp,
                        DeviceName = item.DeviceName,
                        EntryCode = item.EntryCode,
                        TamborCode = item.TamborCode,
                        Message = item.Message
                    }
                    );
                }
            }
            return ret;
        }

    }
}
