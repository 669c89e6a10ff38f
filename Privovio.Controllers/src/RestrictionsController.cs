/*
 * Serves restriction definitions over Web API. GET builds the full list of defined restrictions
 * and flags as active those held by a given user or device, and POST saves a set of restriction
 * keys through POCOScenario. Post and each Get take a lock on the instance field thisLock and then
 * call getPlugin or setToPlugin. Both helpers check PrivovioSerwisDBContext.IsConnectionAvail
 * before opening a POCOScenario in a using block. setToPlugin reports its outcome as a dictionary
 * with an OK or ERROR key, which Post turns into a 200 or 406 response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;


namespace Privovio.Controllers
{
    public class RestrictionsController : ApiController
    {
        /// <summary>
        /// Post and the Get overloads lock this object. It is an instance field, so it orders only
        /// calls made on the same controller instance.
        /// </summary>
        private object thisLock = new object();
        public HttpResponseMessage Post(object value)
        {
            lock (thisLock)
            {
                Logger.DefaultLogger.Log("/privovio/Restrictions/{object}");
                List<string> rights = new List<string>();
                try
                {
                    // The body must be a JSON array, and each element's text becomes one entry. A
                    // body that is not a JArray makes the cast throw, and the catch answers 406
                    // with a type-mismatch message.
                    foreach (JToken t in (JArray)value)
                        rights.Add(t.ToString());
                }
                catch (Exception)
                {
                    Logger.DefaultLogger.Log("RestrictionsController: Oczekiwano listy w metodzie POST");
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent("Niezgodność typów. Oczekiwano innego objektu.") };
                }
                if (rights == null)
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent("Brak obiektu.") };

                // setToPlugin treats an entry of the form key==value as the target of the change
                // and every other entry as a restriction key.
                Dictionary<string, string> dRes = setToPlugin(rights);
                if (dRes.ContainsKey("ERROR"))
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent(dRes["ERROR"]) };
                // On success the status stays at the default 200. The body is the OK message, or
                // empty text when neither key was set.
                return new HttpResponseMessage()
                {
                    Content = dRes.ContainsKey("OK") ? new StringContent(dRes["OK"]) : new StringContent("")
                };
            }

        }


        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("RestrictionsController: Brak implementacji metody PUT.");
        }
       
        /// <summary>
        /// The path is checked for PRIVOVIO without regard to case, and the flag goes to getPlugin,
        /// which does not branch on it. With no arguments the result is every restriction, none
        /// marked active.
        /// </summary>
        public object Get()
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(path);
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"));
            }
        }

        /// <summary>
        /// id alone becomes arg1 and arg2 stays empty, so getPlugin skips the user or device lookup
        /// and marks nothing active.
        /// </summary>
        public object Get(string id)
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(path);
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        /// <summary>
        /// id chooses the lookup and obj is the numeric identifier. For example, id "user" and obj
        /// "7" ask for the restrictions of user 7.
        /// </summary>
        public object Get(string id, string obj)
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(path);
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"), id, obj);
            }
        }

        /// <summary>
        /// Builds a PrivovioRestrictions holding every default restriction from GetDefRestrictions.
        /// IsActive is set when the key occurs in the user's or device's list. Any arg1 other than
        /// USER (in any case) selects the device lookup. Failures are reported inside the returned
        /// object rather than thrown. When the database is unavailable, the result is an empty list
        /// that is not flagged as an error.
        /// </summary>
        private object getPlugin(bool isPrivovio, String arg1 = "", String arg2 = "")
        {
            //get:/privovio/restrictions         - wszystkie restrykcje
            //get:/privovio/restrictions/user/id - restrykcje użytkownika
            //get:/privovio/restrictions/device/id - restrykcje urządzenia

            PrivovioRestrictions res = new PrivovioRestrictions() { 
                isError = false, Error = "", RestrictionItems = new List<PrivovioRestriction>() };
            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    using (POCOScenario p = new POCOScenario())
                    {
                        List<EFRestriction> allRes = p.GetDefRestrictions();
                        if (allRes != null)
                        {
                            List<String> forUser = new List<String>();
                            // Only a non-empty arg2 starts the per-user or per-device lookup.
                            // Convert.ToInt32 throws on non-numeric text such as "abc", and the
                            // catch then marks res as an error.
                            if (arg2 != "")//jest idętyfikator user lub device
                            {
                                List<EFRestriction> userRes = (arg1.ToUpper() == "USER") ? 
                                    p.GetRestrictions4User(Convert.ToInt32(arg2)) : 
                                    p.GetRestrictions4Device(Convert.ToInt32(arg2));
                                if (userRes != null)
                                {
                                    foreach (EFRestriction r in userRes)
                                    {
                                        forUser.Add(r.Key);
                                    }                   
                                }
                            }

                            // For example, defaults A, B and C with user keys [B] give A inactive,
                            // B active and C inactive. A user key that is not among the defaults
                            // does not appear in the result.
                            foreach (EFRestriction r in allRes)
                            {
                                PrivovioRestriction r1 = new PrivovioRestriction()
                                {
                                    Key = r.Key,
                                    Info = r.Info,
                                    IsActive = forUser.Contains(r.Key)
                                };
                                res.RestrictionItems.Add(r1);
                            }
                        }
                    }
                    // AddLogEvent is called only when LogEvent is set. The same guard precedes
                    // every AddLogEvent call in these controllers.
                    if (MiniLogger.LogEvent != null)
                        MiniLogger.AddLogEvent("Pobrano restrykcje.");
                    Logger.DefaultLogger.Log("Pobrano restrykcje.");
                }
                else
                {
                    if (MiniLogger.LogEvent != null)
                        MiniLogger.AddLogEvent("Błąd pobrania restrykcji");
                    Logger.DefaultLogger.Log("RestrictionsController: Błąd pobrania restrykcji. Brak dostępu do bazy danych LorrerioSerwis.");
                }
            }
            catch (Exception ex)
            {
                if (MiniLogger.LogEvent != null)
                    MiniLogger.AddLogEvent("Błąd pobrania restrykcji.");
                // Items added before the exception stay in RestrictionItems alongside the error
                // flag.
                res.isError = true;
                res.Error = "błąd PrivovioSerwis-patrz logi";
                Logger.DefaultLogger.LogException(ex, "RestrictionsController:");
            }
            return res;
        }

        /// <summary>
        /// Saves restriction keys through SetRestrictions. An empty return text means success and
        /// is stored under OK; any other text is stored under ERROR. An entry containing "==" is
        /// split into arg1 (before) and arg2 (after) and removed from the list. If several entries
        /// contain "==", the last one sets the arguments and only it is removed. For example,
        /// ["user==5", "R1", "R2"] calls SetRestrictions(["R1","R2"], "user", "5").
        /// </summary>
        private Dictionary<string, string> setToPlugin(List<String> rights)
        {
            //post - formatka xml/json/privovio
            Dictionary<string, string> res = new Dictionary<string, string>();
            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {

                    String resTxt = "";

                    // A null or empty list skips the database call. resTxt stays empty, so the
                    // request is reported as a successful save.
                    if ((rights != null)&& (rights.Count > 0))
                    {
                        String arg1 = "";
                        String arg2 = "";
                        String sOper = "";
                        foreach (String t in rights)
                        {
                            if (t.Contains("=="))
                            {
                                sOper = t;
                                int n = t.IndexOf("==");
                                arg1 = t.Substring(0, n);
                                arg2 = t.Substring(n + 2);
                            }
                        }
                        // The removal comes after the loop, because changing the list inside the
                        // foreach would throw. It changes the list that Post passed in.
                        if (sOper != "")
                            rights.Remove(sOper);
                        using (POCOScenario p = new POCOScenario())
                        {
                            resTxt = p.SetRestrictions(rights, arg1, arg2); 
                        }

                    }

                    if (resTxt == "")
                    {
                        res.Add("OK", "Zapisano zmiany w restrykcjach");
                        Logger.DefaultLogger.Log("RestrictionsController: Zapisano zmiany w restrykcjach");
                    }
                    else
                    {
                        res.Add("ERROR", resTxt);
                        Logger.DefaultLogger.Log("RestrictionsController: " + resTxt);
                    }
                }
                else
                {
                    res.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                    Logger.DefaultLogger.Log("RestrictionsController: Błąd pobrania restrykcji. Brak dostępu do bazy danych LorrerioSerwis.");
                }
            }
            catch (Exception ex)
            {
                res.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                Logger.DefaultLogger.LogException(ex, "RestrictionsController:");
            }
            // OK is checked first, so at most one event is added even if both keys were set.
            if (MiniLogger.LogEvent != null)
                if (res.ContainsKey("OK"))
                    MiniLogger.AddLogEvent(res["OK"]);
                else if (res.ContainsKey("ERROR"))
                    MiniLogger.AddLogEvent(res["ERROR"]);
            return res;
        }


    }
}
