/*
 * Returns the work settings from the loaded plugin that implements IWarehousePlugin, resolved
 * through the Unity container. Each GET overload locks the instance field thisLock and calls
 * getPlugin. getPlugin returns the plugin's WorkSettings object, or null when no such plugin is
 * loaded or the call throws. POST answers 406 with a fixed message and PUT only logs.
 */
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web;
using System.Web.Http;
using Unity;

namespace Privovio.Controllers
{
    public class WorkSettingsController : ApiController
    {
        private object thisLock = new object();
        public HttpResponseMessage Post(object value)
        {
            Logger.DefaultLogger.Log("WorkSettingsController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
            { Content = new StringContent("Brak implementacji metody.") };
        }


        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("WorkSettingsController: Brak implementacji metody PUT.");
        }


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

        public object Get(string id, string obj)
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(path);
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        /// <summary>
        /// Neither isPrivovio nor val is read here, so all three GET overloads return the same
        /// result.
        /// </summary>
        private object getPlugin(bool isPrivovio, String val = "")
        {

            // The first PluginsOnWork entry whose Value type implements IWarehousePlugin is used.
            // A null impl returns null without calling the container.
            Type impl = PluginAccessFactory.PluginsOnWork.Where(t => t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin))).
                    FirstOrDefault().Value;
            if (impl == null)
            {
                Logger.DefaultLogger.Log("WorkSettingsController(get) brak referencji do pluginu");
                return null;
            }
            try
            {
                WorkSettings resSettings = null;
                IWarehousePlugin plugin = (IWarehousePlugin)ContainerFactory.DIContainer.Resolve(impl);
                // Whatever GetWorkSettings returns, including null, is passed back unchanged and
                // still logged as returned settings.
                resSettings = plugin.GetWorkSettings();
                Logger.DefaultLogger.Log(string.Format("WorkSettingsController: Zwrócono ustawienia pracy."));
                if (MiniLogger.LogEvent != null)
                    MiniLogger.AddLogEvent(String.Format("Pobrano ustawienia pracy."));
                return resSettings;
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.LogException(ex, "WorkSettingsController(get)");
                return null;
            }
        }
    }
}
