/*
 * Serves files from a Labels folder next to the executing assembly over HTTP GET. Without an id it
 * returns the names of the files directly in that folder; with an id it returns the text of the
 * one named file. Each GET overload logs the request path and hands off to getPlugin. getPlugin
 * answers with a list of strings, which is empty when the folder had to be created or when reading
 * threw. POST and PUT only log, and POST replies 406 Not Acceptable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;

using Privovio.CommonLib;

namespace Privovio.Controllers
{
    public class LabelsController : ApiController
    {
        /// <summary>
        /// Lock object held by this controller instance; each GET takes it around the logging and
        /// the folder access.
        /// </summary>
        private object thisLock = new object();


        // POST api/<controller>
        public HttpResponseMessage  Post( [FromBody] object value)
        {
            Logger.DefaultLogger.Log("LabelsController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }


        // PUT api/<controller>/5
        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("LabelsController: Brak implementacji metody PUT.");
        }


        // GET api/<controller>
        public object Get()
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"));
            }
        }


        // GET api/<controller>/5
        public object Get(string id)
        {
            lock (thisLock)
            {
                string requestUri = Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(requestUri);
                // A non-empty id switches getPlugin from listing the folder to reading the single
                // file of that name.
                return getPlugin(requestUri.ToUpper().Contains("PRIVOVIO"),id);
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

        /// <summary>
        /// Result is a List&lt;string&gt; holding either every top-level file name or one element
        /// with a file's full text; name "" selects the listing.
        /// </summary>
        private object getPlugin(bool isPrivovio,string name = "")
        {
            List<String> res = new List<string>(); 
            try
            {
                // CodeBase is a file URI; its local path gives the folder on Windows and on Mono.
                string path = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath) + @"\" + "Labels";
                // The folder is joined with a backslash, so an assembly folder of C:\app\bin gives
                // C:\app\bin\Labels.
                if (!Directory.Exists(path))
                {
                    if (CommonLib.MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent("Brak folderu Labels.");
                    }
                    Logger.DefaultLogger.Log(String.Format("LabelsController: Brak folderu Labels. {0}", path));
                    // When the folder is missing it is created and nothing is listed or read, so
                    // this call returns an empty list.
                    Directory.CreateDirectory(path);
                    Logger.DefaultLogger.Log(String.Format("LabelsController: Utworzono {0}", path));
                }
                else
                {
                    if (name != "")
                    {
                        // Path.GetFileName keeps only the last component of the id, so "sub\a.txt"
                        // reads Labels\a.txt. A file that does not exist makes ReadAllText throw,
                        // and the catch then leaves the list empty.
                        string filePath = path + String.Format(@"\{0}", Path.GetFileName(name));
                        string fileContent = File.ReadAllText(filePath); 
                        res.Add(fileContent);
                        Logger.DefaultLogger.Log(String.Format("LabelsController: zawartość pliku: {0}",filePath));
                    }
                    else
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(path);
                        // Only files directly inside Labels are listed, and Name gives each name
                        // without its folder.
                        foreach (FileInfo file in dirInfo.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                        {
                            res.Add(file.Name);
                        }
                        Logger.DefaultLogger.Log(String.Format("LabelsController: zwrócono {0} plików.", res.Count));
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception is logged by message only and not rethrown; the caller still gets
                // res, which stays empty when the read or listing itself failed.
                Logger.DefaultLogger.Log(String.Format("LabelsController: error: {0}",exc.Message));                
            }
            return res;
        }
    }
}
