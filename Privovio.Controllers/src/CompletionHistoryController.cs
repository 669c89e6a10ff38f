/*
 * Returns completion history entries (date, number and status) read through
 * POCOScenario.GetCompletionHistory. All three Get overloads log the request path and go through
 * getPlugin under one lock. Only the obj segment reaches the query, so the parameterless and
 * single-id forms query with an empty filter. Post answers 406 and Put only logs.
 */
namespace Privovio.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using Privovio.Model;
    using Privovio.CommonLib;
    using Newtonsoft.Json.Linq;

    public class CompletionHistoryController : ApiController
    {
        public HttpResponseMessage Post(object value)
        {
            Logger.DefaultLogger.Log("CompletionHistoryController: Brak implementacji metody POST.");
            return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak implementacji metody.") };
        }
        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("CompletionHistoryController: Brak implementacji metody PUT.");
        }
        public object Get()
        {
            // Every Get overload takes this lock before logging the path and delegating to
            // getPlugin.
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

                return getPlugin(a.ToUpper().Contains("PRIVOVIO"),id);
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
        private object getPlugin(bool isPrivovio, string arg1 = "", string arg2="")
        {
            // Only the item list is set, and no error flag is ever raised. With no connection or
            // on an exception, the caller gets the items collected so far, possibly none.
            PrivovioCompletionHistory retObj = new PrivovioCompletionHistory()
            {
                CompletionHistoryItems = new List<PrivovioCompletionHistoryItem>()
            };
            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    int itemCount = 0;
                    using (POCOScenario scen = new POCOScenario())
                    {

                        List<EFDocumentsCompletionHistory> objList = scen.GetCompletionHistory(arg2);
                        if (objList != null)
                        {

                            foreach (var item in objList)
                            {
                                // The date uses day.month.year with 24-hour hours and minutes. The
                                // dots are literal, while the colon follows the current culture's
                                // time separator.
                                PrivovioCompletionHistoryItem hip = new PrivovioCompletionHistoryItem()
                                                                                    { Date = item.DateStamp.ToString("dd.MM.yyyy HH:mm"),
                                                                                        Number = item.CompletionNumber,
                                                                                        Status = item.Status
                                                                                    };
                                retObj.CompletionHistoryItems.Add(hip);
                            }
                            // Equals the number of entries just added and feeds the log lines; it
                            // stays 0 when the list is null.
                            itemCount = objList.Count;

                        }
                    }
                    // MiniLogger receives an event only when something subscribes to LogEvent,
                    // while Logger always gets the message.
                    if(MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent(string.Format("Pobrano historię kompletacji {0} (x{1})", arg2, itemCount));
                    }
                    Logger.DefaultLogger.Log(string.Format("Pobrano historię kompletacji {0} (x{1})", arg2, itemCount));
                }
                else
                {
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent("Błąd pobrania historii kompletacji " + arg2);
                    }
                    Logger.DefaultLogger.Log(string.Format("RestrictionsController: Błąd pobrania historii kompletacji {0}. Brak dostępu do bazy danych LorrerioSerwis.", arg2));
                }
            }
            catch (Exception ex)
            {
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent("Błąd pobrania historii kompletacji " + arg2);
                }
                Logger.DefaultLogger.LogException(ex, "RestrictionsController:");
            }

            return retObj;
        }



    }
}
