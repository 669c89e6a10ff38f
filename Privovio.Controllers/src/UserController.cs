/*
 * Handles user accounts over Web API. POST either adds one user, when the body is a JSON object,
 * or sets which users are active, when the body is an array of symbols. GET lists all users or
 * only active ones, or checks a login and returns that user's restriction keys. Post and the Get
 * overloads lock the instance field thisLock and call getPlugin, setToPluginAddUser or
 * setToPluginUsersActive. Each of these checks PrivovioSerwisDBContext.IsConnectionAvail and opens
 * a POCOScenario in a using block. The write helpers return an OK or ERROR entry, which Post maps
 * to 200 or 406. getPlugin returns null on every failure.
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
    public class UserController : ApiController
    {
        /// <summary>
        /// Post and the Get overloads lock this object. It is an instance field, so it orders only
        /// calls made on the same controller instance.
        /// </summary>
        private object thisLock = new object();
        public HttpResponseMessage Post(object value)
        {
            //UWAGA! PrivovioSerwis dodaje 1) dodanie użytkownika 2) lista aktywnych użytkowników -5 listopad 2019
            lock (thisLock)
            {
                Logger.DefaultLogger.Log("/privovio/user/{object}");
                Dictionary<string, string> dRes = new Dictionary<string, string>();

                // The runtime type name of the body chooses the operation. A JObject is a new
                // user; anything else is cast to JArray below, and a failed cast ends in the catch
                // with 406.
                bool isUser = (value.GetType().Name == "JObject") ? true : false;

                try { 
                    if (isUser)
                    {//dodanie użytkownika - value to json([symbol],[name],[pass])
                        // The body's JSON fields are mapped onto PrivovioUser. Name and Symbol
                        // must both be non-empty, and Pass is not checked here.
                        PrivovioUser privovioUser = Newtonsoft.Json.JsonConvert.DeserializeObject<PrivovioUser>(value.ToString());
                        if (privovioUser != null && !String.IsNullOrEmpty(privovioUser.Name) && !String.IsNullOrEmpty(privovioUser.Symbol))
                        {
                            dRes = setToPluginAddUser(privovioUser);
                        }
                        else
                        {
                            dRes.Add("ERROR", "Proszę wprowadzić użytkownika.");
                        }
                    }
                    else
                    {//aktywni użytkownicy
                        List<String> symbols = new List<String>();
                        // Each array element's text becomes one symbol. An empty array is passed
                        // on as an empty list.
                        foreach (JToken t in (JArray)value)
                            symbols.Add(t.ToString());
                        dRes = setToPluginUsersActive(symbols);
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.Log("UserController: Niezgodność typów w metodzie POST: "+ex.Message);
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent("Niezgodność typów. Oczekiwano innego objektu.") };
                }
                // ERROR is checked before OK, so a result carrying both keys is answered as a
                // failure.
                if (dRes.ContainsKey("ERROR"))
                {
                    Logger.DefaultLogger.Log("UserController: " + dRes["ERROR"]);
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent(dRes["ERROR"]) };
                }
                if (dRes.ContainsKey("OK"))
                {
                    Logger.DefaultLogger.Log("UserController: " + dRes["OK"]);
                }
                return new HttpResponseMessage()
                {
                    Content = dRes.ContainsKey("OK") ? new StringContent(dRes["OK"]) : new StringContent("")
                };
            }
        }


        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("UserController: Brak implementacji metody PUT.");
        }


        // GET api/<controller>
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
        /// id becomes arg1. "active" or an empty id lists users. "login" without obj splits an
        /// empty string into one part, so the call returns null.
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
        /// The path goes through getUrlHide before logging, so for login requests its last segment
        /// is written as ***.
        /// </summary>
        public object Get(string id, string obj)
        {
            lock (thisLock)
            {
                String path = this.Url.Request.RequestUri.PathAndQuery;
                Logger.DefaultLogger.Log(getUrlHide(path));
                return getPlugin(path.ToUpper().Contains("PRIVOVIO"), id, obj);
            }
        }
        /// <summary>
        /// Dispatches on arg1 in any case. ACTIVE or empty returns a PrivovioUsers from GetUsers.
        /// LOGIN splits arg2 on '/' into a symbol and a password and returns a list of restriction
        /// keys. Any other arg1, an unavailable database or an exception reaches the final return
        /// null.
        /// </summary>
        private object getPlugin(bool isPrivovio, String arg1 = "", String arg2 = "")
        {
            //get:/privovio/user/active     - lista aktywnych użytkowników
            //get:/privovio/user           - lista  użytkowników
            //get:/privovio/user/Login/symbol/pass - sprawdza dostęp
            //get:/privovio/user/Login/ADMIN/pass - sprawdza hasło ADMINA

            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    using (POCOScenario p = new POCOScenario())
                    {
                        switch (arg1.ToUpper())
                        {
                            case "ACTIVE":
                            case "":
                                PrivovioUsers resPrivovioUsers = new PrivovioUsers()
                                {
                                    isError = false,
                                    Error = "",
                                    UserItems = new List<PrivovioUser>()
                                };
                                // GetUsers(true) serves ACTIVE and GetUsers(false) serves the
                                // empty case. A null result becomes an error object with an empty
                                // UserItems list rather than null.
                                List<EFUser> allUsers = (arg1.ToUpper() == "ACTIVE") ? p.GetUsers(true) : p.GetUsers(false);
                                if (allUsers != null)
                                {
                                    foreach (EFUser r in allUsers)
                                    {
                                        // Pass is set to null on every item, so the response
                                        // carries no password value.
                                        PrivovioUser r1 = new PrivovioUser()
                                        {
                                            Id = r.Id,
                                            Name = r.Name,
                                            Symbol = r.Symbol,
                                            Pass = null,
                                            IsActive = r.IsActive,
                                            Status = r.Status
                                        };
                                        resPrivovioUsers.UserItems.Add(r1);
                                    }
                                    if (MiniLogger.LogEvent != null)
                                        MiniLogger.AddLogEvent("Pobrano listę użytkowników.");
                                    Logger.DefaultLogger.Log("Pobrano listę użytkowników.");
                                }
                                else
                                {
                                    resPrivovioUsers.isError = true;
                                    resPrivovioUsers.Error = "Brak użytkowników.";
                                    if (MiniLogger.LogEvent != null)
                                        MiniLogger.AddLogEvent("Pobrano pustą listę użytkowników.");
                                    Logger.DefaultLogger.Log("Pobrano listę użytkowników. Brak użytkowników.");
                                }
                                return resPrivovioUsers;
                            case "LOGIN":
                                List<string> forUser = new List<string>();
                                // For example, arg2 "JK/secret" gives sym "JK" and pass "secret",
                                // while "JK" alone gives one part and returns null. Parts after
                                // the second are ignored, so text after a further '/' is not part
                                // of the password.
                                string[] def = arg2.Split('/');
                                if (def.Count() < 2)
                                {
                                    if (MiniLogger.LogEvent != null)
                                        MiniLogger.AddLogEvent("Błąd pobrania listy użytkowników");
                                    Logger.DefaultLogger.Log("UserController: Błąd pobrania listy użytkowników. Oczekiwano Symbol + Password");
                                    return null;
                                }
                                string sym = def[0];
                                string pass = def[1];
                                // ADMIN is not looked up in the database. Its password is compared
                                // with AppConfigReader.AdminPass, and on success forUser stays
                                // empty, so an empty list is returned.
                                if (sym.ToUpper() == "ADMIN")
                                {
                                    if (String.IsNullOrEmpty(pass))
                                    {
                                        if (MiniLogger.LogEvent != null)
                                            MiniLogger.AddLogEvent("Login " + sym + ": hasło Admina nie może być puste");
                                        Logger.DefaultLogger.Log("Login " + sym + ": Hasło Admina nie może być puste.");
                                        return null;
                                    }
                                    //użytkownik Admin jest wyliczony
                                    if (AppConfigReader.AdminPass != pass)
                                    {
                                        if (MiniLogger.LogEvent != null)
                                            MiniLogger.AddLogEvent("Login " + sym + ": błąd hasła");
                                        Logger.DefaultLogger.Log("Login " + sym + ": błąd hasła");
                                        return null;
                                    }
                                }
                                else
                                {// Sprawdzenie logowania i zwrócenie listy restrykcji
                                    // For other symbols, a null from LoginUserAndGetRestrictions
                                    // means the login failed. A non-null list holds the user's
                                    // restriction keys.
                                    forUser = p.LoginUserAndGetRestrictions(sym, pass);
                                    if (forUser == null)
                                    {
                                        if (MiniLogger.LogEvent != null)
                                            MiniLogger.AddLogEvent("Login " + sym + ": błąd logowania");
                                        Logger.DefaultLogger.Log("Login " + sym + ": błąd logowania");
                                        return null;
                                    }
                                }
                                //logowanie OK
                                if (MiniLogger.LogEvent != null)
                                    MiniLogger.AddLogEvent("Login " + sym);
                                Logger.DefaultLogger.Log("Login " + sym);
                                // A successful login always returns a list, possibly empty, and
                                // every login failure returns null. Callers therefore tell the two
                                // apart by null.
                                return (forUser == null) ? new List<string>() : forUser;
                        }
                    }
                    // Reached only when arg1 matches no case. The event is still logged, and the
                    // method then returns null.
                    if (MiniLogger.LogEvent != null)
                    MiniLogger.AddLogEvent("Pobrano listę użytkowników.");
                    Logger.DefaultLogger.Log("Pobrano listę użytkowników.");
                }
                else
                {
                    if (MiniLogger.LogEvent != null)
                        MiniLogger.AddLogEvent("Błąd pobrania listy użytkowników");
                    Logger.DefaultLogger.Log("UserController: Błąd pobrania listy użytkowników. Brak dostępu do bazy danych LorrerioSerwis.");
                }
                
            }
            catch (Exception ex)
            {
                if (MiniLogger.LogEvent != null)
                    MiniLogger.AddLogEvent("Błąd pobrania listy użytkowników.");
                Logger.DefaultLogger.LogException(ex, "UserController:");
            }
            return null;
        }

        /// <summary>
        /// Passes the symbols to SetActiveUsers. An empty return text means success and is stored
        /// under OK; other text becomes the ERROR message. An unavailable database or an exception
        /// also yields ERROR, with a generic message pointing to the logs, and the details go only
        /// to Logger.
        /// </summary>
        private Dictionary<string, string> setToPluginUsersActive(List<string> symbols)
        {
            //post - dostaje xml/json/Privovio formatka ;  
            Dictionary<string, string> res = new Dictionary<string, string>();
            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    String resTxt = "";

                    using (POCOScenario p = new POCOScenario())
                    {
                        resTxt = p.SetActiveUsers(symbols);
                    }

                    if (resTxt == "")
                    {
                        res.Add("OK", "Zapisano zmiany aktywności użytkowników");
                        Logger.DefaultLogger.Log("UserController: Zapisano zmiany aktywności użytkowników");
                    }
                    else
                    {
                        res.Add("ERROR", resTxt);
                        Logger.DefaultLogger.Log("UserController: " + resTxt);
                    }
                }
                else
                {
                    res.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                    Logger.DefaultLogger.Log("UserController: Błąd operacji na użytkownikach. Brak dostępu do bazy danych LorrerioSerwis.");
                }
            }
            catch (Exception ex)
            {
                res.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                Logger.DefaultLogger.LogException(ex, "UserController:");
            }
            // OK is checked first, so at most one event is added even if both keys were set.
            if (MiniLogger.LogEvent != null)
                if (res.ContainsKey("OK"))
                    MiniLogger.AddLogEvent(res["OK"]);
                else if (res.ContainsKey("ERROR"))
                    MiniLogger.AddLogEvent(res["ERROR"]);
            return res;
        }
        /// <summary>
        /// Follows the same OK/ERROR contract as setToPluginUsersActive, but calls AddUser with the
        /// whole PrivovioUser, including the Pass from the request body. The success log records
        /// only the user's Name.
        /// </summary>
        private Dictionary<string, string> setToPluginAddUser(PrivovioUser privovioUser)
        {
            //post - dostaje xml/json/Privovio formatka ;  
            Dictionary<string, string> res = new Dictionary<string, string>();
            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    String resTxt = "";

                    using (POCOScenario p = new POCOScenario())
                    {
                        resTxt = p.AddUser(privovioUser);
                    }

                    if (resTxt == "")
                    {
                        res.Add("OK", "Dodano nowego użytkownika");
                        Logger.DefaultLogger.Log("UserController: Dodano nowego użytkownika:"+privovioUser.Name);
                    }
                    else
                    {
                        res.Add("ERROR", resTxt);
                        Logger.DefaultLogger.Log("UserController: " + resTxt);
                    }
                }
                else
                {
                    res.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                    Logger.DefaultLogger.Log("UserController: Błąd dodania nowego użytkownika. Brak dostępu do bazy danych LorrerioSerwis.");
                }
            }
            catch (Exception ex)
            {
                res.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                Logger.DefaultLogger.LogException(ex, "UserController:");
            }
            if (MiniLogger.LogEvent != null)
                if (res.ContainsKey("OK"))
                    MiniLogger.AddLogEvent(res["OK"]);
                else if (res.ContainsKey("ERROR"))
                    MiniLogger.AddLogEvent(res["ERROR"]);
            return res;
        }

        private string getUrlHide(string urlPath)
        {
            // A path without LOGIN is logged unchanged.
            if (!urlPath.ToUpper().Contains("LOGIN")) return urlPath;
            string[] split = urlPath.Split(new Char[] { '/' });
            string retPath = "";
            // Stopping at Length-1 drops the last piece. The empty first piece, produced by the
            // leading '/', puts the leading slash back.
            for (int i=0;i<(split.Length-1);i++)
            {
                retPath = retPath + split[i] + "/";
            }
            if (urlPath[urlPath.Length-1]!='/')
                return retPath + "***";
            return retPath;
        }
    }
}
