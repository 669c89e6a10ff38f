/*
 * Manages the kolektor devices stored in the service database. Post takes a JSON array of strings
 * and passes it to SetActiveDevices to record which devices are active. The Get overloads share
 * getPlugin, which branches on the first route segment. LOGIN registers an unknown serial number
 * and returns its restriction list plus marker entries. SN looks up one device, and anything else
 * lists all devices. Each database step opens its own POCOScenario in a using block, and failures
 * are logged and turned into null replies or ERROR entries rather than thrown to the client.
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

    public class DeviceController : ApiController
    {
        /// <summary>
        ///  ustawienie parametrów kolektora 
        /// zapisanie parametrów w bazie SerwisZalvolia
        /// </summary>
        /// <param name="value">obiekt zawierający aktywne kolektory</param>
        /// <returns>HttpResponse zawierający informacje o wyniku przetworzenia żądania</returns>
        public HttpResponseMessage Post(Object value)
        {
            // Post and every Get overload share this lock, so a write and a read never overlap on
            // one controller object.
            lock (thisLock)
            {
                Logger.DefaultLogger.Log("/privovio/Device/{object}");

                List<string> rights = new List<string>();

                try
                {
                    // A non-array or absent body throws inside this loop and is answered with 406.
                    // Each element's ToString text becomes one entry.
                    foreach (JToken token in (JArray)value)
                    {
                        rights.Add(token.ToString());
                    }
                }
                catch (Exception )
                {
                    Logger.DefaultLogger.Log("DeviceController: Oczekiwano listy w metodzie POST");
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Niezgodność typów. Oczekiwano innego objektu.") };
                }

                if (rights == null)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak obiektu.") };
                }

                //ustawienie parametrów privovio
                Dictionary<string, string> retDic = setToPlugin(rights);

                // ERROR is checked before OK, so any failure message reaches the client with
                // status 406.
                if (retDic.ContainsKey("ERROR"))
                {
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent(retDic["ERROR"]) };
                }

                // Success is 200 OK, with the message text as the body.
                return new HttpResponseMessage()
                {
                    Content = new StringContent(retDic.ContainsKey("OK") ? retDic["OK"] : "") 
                };
            }

        }


        /// <summary>
        /// Only logs; as a void action it answers 204 No Content.
        /// </summary>
        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("DeviceController: Brak implementacji metody PUT.");
        }

        /// <summary>
        ///  informuje o aktywnych kolektorach
        /// </summary>
        /// <returns>obiekt zawierający informację o aktywnych kolektorów</returns>
        public object Get()
        {
            lock (thisLock)
            {
                string a;
                a = Url.Request.RequestUri.PathAndQuery;

                Logger.DefaultLogger.Log(a);

                // No further arguments are passed, so getPlugin takes its default branch and
                // returns the full device list.
                return getPlugin(a.ToUpper().Contains("PRIVOVIO"));
            }
        }
        /// <summary>
        /// informuje o uprawnienidach dla numeru seryjnego kolektora 
        /// </summary>
        /// <param name="id">numer seryjny kolektora</param>
        /// <returns>lista uprawnień</returns>
        public object Get(string id)
        {
            lock (thisLock)
            {
                string a;
                a = Url.Request.RequestUri.PathAndQuery;

                Logger.DefaultLogger.Log(a);

                // Here id selects the mode, but arg2 stays empty. As a result, LOGIN is rejected
                // for lacking a semicolon and SN searches for an empty serial number.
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

                // Route form mode/value, for example LOGIN with SN1;user1 or SN with SN1.
                return getPlugin(a.ToUpper().Contains("PRIVOVIO"), id, obj);
            }
        }
        /// <summary>
        /// The mode in arg1 is matched case-insensitively. The result is a List&lt;string&gt; for
        /// LOGIN, a PrivovioDevice for SN and PrivovioDevices otherwise. It is null when the login
        /// argument lacks a semicolon, the database is unreachable, or an exception occurs.
        /// </summary>
        private object getPlugin(bool isPrivovio, string arg1 = "", string arg2="")
        {
            string tmpArg2 = arg2;
            // A login needs the serial number and user joined by a semicolon. Without one, the
            // request is rejected before any database access.
            if (arg1.ToUpper() == "LOGIN" && arg2.Split(';').Length <2)
            {
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent(string.Format("Błąd logowania się kolektora {0}", tmpArg2));
                }
                Logger.DefaultLogger.Log("DeviceController: Brak numeru seryjnego logowanego się kolektora");
                return null;
            }

            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    switch (arg1.ToUpper())
                    {
                        case "LOGIN":
                            {
                                var logonUser = "";
                                // SN1;user1 splits into serial SN1 and user user1, and parts after
                                // the second are ignored. The guard above ensures at least two
                                // parts here.
                                var tmpArgs = arg2.Split(';');
                                if(tmpArgs.Length > 1)
                                {
                                    arg2 = tmpArgs[0];
                                    logonUser = tmpArgs[1];
                                }
                                // A null list means the device could neither be found nor
                                // registered, or the lookup threw; the client then receives null.
                                List<string> rights = getDeviceRestrictions(arg2);
                                if (rights != null)
                                {
                                    //rejestracja logowania
                                    if (MiniLogger.LogEvent != null)
                                    {
                                        MiniLogger.AddLogEvent(string.Format("Zalogowanie sie kolektora ({0}): {1}", logonUser, arg2));
                                    }
                                    Logger.DefaultLogger.Log(string.Format("Zalogowanie sie kolektora ({0}): {1}",logonUser, arg2));
                                }
                                else
                                {
                                    //rejestracja logowania
                                    if (MiniLogger.LogEvent != null)
                                    {
                                        MiniLogger.AddLogEvent(string.Format("Błąd logowania się kolektora ({0}): {1}",logonUser, arg2));
                                    }
                                    Logger.DefaultLogger.Log(string.Format("Błąd logowania się kolektora ({0}): {1}", logonUser, arg2));
                                }

                                return rights;
                            }                           
                        case "SN":
                            {
                                String msg = "";
                                // Unlike LOGIN, this does not register an unknown serial number;
                                // it returns null when none is found.
                                var device = getDevice(arg2);

                                if (device != null)
                                {
                                    msg = "Wyszukanie kolektora: " + arg2;
                                }
                                else
                                {
                                    msg = "Nie znaleziono w bazie kolektora:" + arg2;
                                }
                                Logger.DefaultLogger.Log(msg);

                                return device;
                            }
                        default:
                            {
                                var devices = getDevices();
                                // The MiniLogger event always uses the plain list message, whereas
                                // Logger records the error text when isError is set.
                                if (devices != null)
                                {
                                    string msg = devices.isError ? devices.Error : "Odczyt listy kolektorów";
                                    if(MiniLogger.LogEvent != null)
                                    {
                                        MiniLogger.AddLogEvent("Odczyt listy kolektorów");
                                    }
                                    Logger.DefaultLogger.Log(msg);
                                }
                                else
                                {
                                    Logger.DefaultLogger.Log("Błąd odczytu listy kolektorów.");
                                }

                                return devices;
                            }

                    }
                }
                else
                {
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent("Błąd pobrania listy kolektorów");
                    }
                    Logger.DefaultLogger.Log("DeviceController: Błąd pobrania listy kolektorów. Brak dostępu do bazy danych LorrerioSerwis.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent("Błąd pobrania listy kolektorów");
                }
                Logger.DefaultLogger.LogException(ex, "DeviceController:");
                return null;
            }

        }

        /// <summary>
        /// informuje o uprawnienidach dla numeru seryjnego kolektora 
        /// </summary>
        /// <param name="sn">numer seryjny kolektora</param>
        /// <returns>lista uprawnień</returns>
        private List<string> getDeviceRestrictions (string sn)
        {
            // Stays null unless a device is found or created, and null tells getPlugin the login
            // failed.
            List<string> restrictions = null;

            try
            {

                using (POCOScenario scen = new POCOScenario())
                {
                    var device = scen.GetDevice(sn);
                    // An unknown serial number is registered on its first login, so later logins
                    // find it.
                    if (device == null)
                    {
                        device = scen.AddDevice(sn);
                    }

                    if (device != null)
                    {
                        // The login is written to the main log against the device id before
                        // restrictions are read.
                        scen.AddToMainLog(device.Id, 0, string.Format("Login kolektora {0}", sn));

                        // When the global NeedToLoginAllDevices setting is on, every device
                        // requires a personal login. When it is off, the device's own
                        // UserLoginRequired flag decides.
                        bool mustPersonLogin = scen.GetValueKeyFromConfiguration("NeedToLoginAllDevices") ? true: device.UserLoginRequired;
                        // GetRestrictionList may give null, so each marker step below creates the
                        // list on demand before appending.
                        restrictions = scen.GetRestrictionList(true, device.Id);
                        if (mustPersonLogin)
                        {
                            if (restrictions == null)
                            {
                                restrictions = new List<string>();
                            }
                            // Markers follow the stored restrictions in a fixed order. With one
                            // restriction R1 and both settings on, the result is R1,
                            // MustPersonLogin, UsePersonRights.
                            restrictions.Add("MustPersonLogin");
                        }
                        if(scen.GetValueKeyFromConfiguration("UsePersonRights"))
                        {
                            if (restrictions == null)
                            {
                                restrictions = new List<string>();
                            }
                            restrictions.Add("UsePersonRights");
                        }
                    }
                    else
                    {
                        Logger.DefaultLogger.Log("DeviceController: Nie dopisano kolektora do bazy.");
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and the caller receives whatever
                // restrictions holds at this point.
                Logger.DefaultLogger.LogException(ex, "DeviceController:");
            }
            return restrictions;
        }

        /// <summary>
        /// wyszukuje kolektor o wskazanym numerze seriyjnym
        /// </summary>
        /// <param name="sn">numer seryjny kolektora</param>
        /// <returns>kolektor</returns>
        private PrivovioDevice getDevice(string sn)
        {
            // No try block here: a database exception propagates to getPlugin, which logs it and
            // returns null.
            PrivovioDevice device = null;
            using (POCOScenario scen = new POCOScenario())
            {
                var dev = scen.GetDevice(sn);
                if (dev != null)
                {
                    device = new PrivovioDevice()
                    {
                        Id = dev.Id,
                        Name = dev.Name,
                        Info = dev.Info,
                        SN = dev.SN,
                        BehaviorNumber = dev.BehaviorNumber,
                        UserLoginRequired = dev.UserLoginRequired                        
                    };
                }
            }

            return device;
        }

        /// <summary>
        /// tworzy obiekt z aktywnymi kolektorami 
        /// </summary>
        /// <returns>obiekt z listą aktywnych kolektorów</returns>
        private PrivovioDevices getDevices()
        {
            //obiekt zawierający aktywne kolektory
            PrivovioDevices retObj = new PrivovioDevices()
            {
                isError = false,
                Error = "",
                DeviceItems = new List<PrivovioDevice>()
            };

            // Maps each device with the same fields as getDevice; isError starts false and changes
            // only when the list is null.
            using (POCOScenario scen = new POCOScenario())
            {
                // A null list marks the reply as an error with a message, while an empty list is a
                // normal reply with no items.
                List<EFDevice> objList = scen.GetDevices();
                if (objList != null)
                {
                    foreach (var item in objList)
                    {
                        PrivovioDevice nd = new PrivovioDevice()
                        {
                            Id = item.Id,
                            Name = item.Name,
                            Info = item.Info,
                            SN = item.SN,
                            BehaviorNumber = item.BehaviorNumber,
                            UserLoginRequired = item.UserLoginRequired
                        };

                        retObj.DeviceItems.Add(nd);
                    }

                }
                else
                {
                    retObj.isError = true;
                    retObj.Error = "Nie zarejestrowano żadnych kolektorów do bazy.";
                }
            }

            return retObj;

        }


        /// <summary>
        /// ustawia aktywność kolektorów 
        /// </summary>
        /// <param name="rights">Lista kolektorów, dla których zaznaczouno stan aktywności</param>
        private Dictionary<String, String> setToPlugin(List<string> rights)
        {
            // Same contract as the configuration write: OK when SetActiveDevices returns an empty
            // string, otherwise ERROR with its text. A generic ERROR is added when the connection
            // is unavailable or an exception is thrown. The outcome is echoed to MiniLogger when a
            // listener is attached.
            Dictionary<String, string> retDic = new Dictionary<String, String>();

            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    string retServisMsg = "";
                    using (POCOScenario scen = new POCOScenario())
                    {
                        retServisMsg = scen.SetActiveDevices(rights);
                  }

                    // An empty string from SetActiveDevices means success; any other text becomes
                    // the 406 body sent by Post.
                    if (retServisMsg == "")
                    {
                        retDic.Add("OK", "Zapisano zmiany ustawień kolektorów");
                        Logger.DefaultLogger.Log("DeviceController: Zapisano zmiany ustawień kolektorów");
                    }
                    else
                    {
                        retDic.Add("ERROR", retServisMsg);
                        Logger.DefaultLogger.Log("DeviceController: " + retServisMsg);
                    }
                }
                else
                {
                    retDic.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                    Logger.DefaultLogger.Log("DeviceController: Błąd pobrania ustawień kolektorów. Brak dostępu do bazy danych LorrerioSerwis.");
                }
            }
            catch (Exception ex)
            {
                retDic.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                Logger.DefaultLogger.LogException(ex, "DeviceController:");
            }

            if (MiniLogger.LogEvent != null)
            {
                if (retDic.ContainsKey("OK"))
                {
                    MiniLogger.AddLogEvent(retDic["OK"]);
                }
                else if (retDic.ContainsKey("ERROR"))
                {
                    MiniLogger.AddLogEvent(retDic["ERROR"]);
                }
            }


            return retDic;

        }

        private object thisLock = new object();
    }
}
