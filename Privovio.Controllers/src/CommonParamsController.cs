/*
 * Exposes the main configuration flags over HTTP. Get reads every configuration entry from the
 * service database and returns them as a permissions object. Post takes a JSON array of strings
 * and hands it to the database layer to store. Both paths first check
 * PrivovioSerwisDBContext.IsConnectionAvail and open a short-lived POCOScenario in a using block.
 * Failures are not thrown to the client: reads report them through the isError and Error fields,
 * and writes through an ERROR entry that Post turns into a 406 response. Each outcome goes to
 * Logger, and also to MiniLogger when something listens on LogEvent.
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

    public class CommonParamsController : ApiController
    {
        /// <summary>
        ///  ustawienie parametrów Basic Permission 
        /// zapisanie parametrów w bazie SerwisZalvolia
        /// </summary>
        /// <param name="value">obiekt zawierający ustawienia parametrów privovio</param>
        /// <returns>HttpResponse zawierający informacje o wyniku przetworzenia żądania</returns>
        public HttpResponseMessage Post(Object value)
        {
            // Post and Get take the same per-instance lock, so a write and a read never overlap on
            // one controller object.
            lock (thisLock)
            {
                Logger.DefaultLogger.Log("/privovio/CommonParams/{object}");

                List<string> rights = new List<string>();

                try
                {
                    // The body must be a JSON array. A single object fails the cast, and a missing
                    // body gives null, which makes the foreach throw; both cases land in the catch
                    // and get 406. Each element is kept as its token's ToString text, so ["A","B"]
                    // gives the two strings A and B.
                    foreach (JToken token in (JArray)value)
                    {
                        rights.Add(token.ToString());
                    }
                }
                catch (Exception )
                {
                    Logger.DefaultLogger.Log("CommonParamsController: Oczekiwano listy w metodzie POST");
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Niezgodność typów. Oczekiwano innego objektu.") };
                }

                if (rights == null)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent("Brak obiektu.") };
                }

                //ustawienie parametrów privovio
                Dictionary<string, string> retDic = setToPlugin(rights);

                // ERROR is checked before OK, so if the dictionary ever held both keys the request
                // would still be reported as failed with 406.
                if (retDic.ContainsKey("ERROR"))
                {
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable) { Content = new StringContent(retDic["ERROR"]) };
                }

                // A plain HttpResponseMessage defaults to 200 OK. Its body is the success message,
                // or empty if setToPlugin returned neither key.
                return new HttpResponseMessage()
                {
                    Content = new StringContent(retDic.ContainsKey("OK") ? retDic["OK"] : "") 
                };
            }

        }


        /// <summary>
        /// Only logs the call and stores nothing; as a void Web API action it answers 204 No
        /// Content.
        /// </summary>
        public void Put(int id, [FromBody]string value)
        {
            Logger.DefaultLogger.Log("CommonParamsController: Brak implementacji metody PUT.");
        }

        /// <summary>
        ///  informuje o stanie aktualnych parametrów Basic Permission
        /// </summary>
        /// <returns>obiekt zawierający informacje o Basic Permission</returns>
        public object Get()
        {
            lock (thisLock)
            {
                string a;
                // Any path containing PRIVOVIO in any letter case, such as /privovio/CommonParams,
                // yields true for the flag passed on.
                a = Url.Request.RequestUri.PathAndQuery;

                Logger.DefaultLogger.Log(a);

                return getPlugin(a.ToUpper().Contains("PRIVOVIO"));
            }
        }

        /// <summary>
        /// Always returns a PrivovioBasicPermissions object. With no database connection, the item
        /// list is empty and isError stays false. On an exception, isError is set and Error carries
        /// a generic message pointing to the logs; any items added before the failure are kept.
        /// </summary>
        private object getPlugin(bool isPrivovio)
        {
            //obiekt zwaracany do czytnika
            PrivovioBasicPermissions retObj = new PrivovioBasicPermissions()
            {
                isError = false,
                Error = "",
                BasicPermissionItems = new List<PrivovioBasicPermission>()
            };

            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    using (POCOScenario scen = new POCOScenario())
                    {
                        List<EFConfiguration> objList = scen.GetConfigurationList();
                        // A null list from GetConfigurationList leaves the item list empty rather
                        // than failing.
                        if (objList != null)
                        {
                            foreach (var item in objList)
                            {
                                // Only the exact string TAK marks an entry active; any other
                                // value, including lowercase or null, gives false.
                                PrivovioBasicPermission bp = new PrivovioBasicPermission()
                                {
                                    Key = item.Key,
                                    Info = item.Info,
                                    IsActive = item.Value == "TAK" ? true : false
                                };

                                retObj.BasicPermissionItems.Add(bp);
                            }

                        }
                    }
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent("Pobrano ustawienia główne.");
                    }
                    Logger.DefaultLogger.Log("Pobrano ustawienia główne.");
                }
                else
                {
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent("Błąd pobrania ustawień głównych");
                    }
                    Logger.DefaultLogger.Log("CommonParamsController: Błąd pobrania ustawień głównych. Brak dostępu do bazy danych LorrerioSerwis.");
                }
            }
            catch (Exception ex)
            {
                if (MiniLogger.LogEvent != null)
                {
                    MiniLogger.AddLogEvent("Błąd pobrania ustawień głównych.");
                }
                retObj.isError = true;
                retObj.Error = "błąd PrivovioSerwis-patrz logi";
                Logger.DefaultLogger.LogException(ex, "CommonParamsController:");
            }

            return retObj;

        }


        /// <summary>
        /// Returns a dictionary with OK and a success message when SetConfiguration returns an
        /// empty string, otherwise ERROR with the returned text. A missing connection or an
        /// exception also yields ERROR, with a generic message. The chosen message is then mirrored
        /// to MiniLogger when a listener is attached.
        /// </summary>
        private Dictionary<String, String> setToPlugin(List<string> rights)
        {
            Dictionary<String, string> retDic = new Dictionary<String, String>();

            try
            {
                if (PrivovioSerwisDBContext.IsConnectionAvail)
                {
                    string retServisMsg = ""; 
                    using (POCOScenario scen = new POCOScenario())
                    {
                        retServisMsg = scen.SetConfiguration(rights);
                    }
                    
                    // The database layer signals success with an empty string. Any other text is
                    // treated as the error message and reaches the client unchanged as the 406
                    // body.
                    if (retServisMsg == "")
                    {
                        retDic.Add("OK", "Zapisano zmiany ustawień głównych");
                        Logger.DefaultLogger.Log("CommonParamsController: Zapisano zmiany ustawień głównych");
                    }
                    else
                    {
                        retDic.Add("ERROR", retServisMsg);
                        Logger.DefaultLogger.Log("CommonParamsController: " + retServisMsg);
                    }
                }
                else
                {
                    retDic.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                    Logger.DefaultLogger.Log("CommonParamsController: Błąd pobrania ustawień głównych. Brak dostępu do bazy danych LorrerioSerwis.");
                }
            }
            catch (Exception ex)
            {
                retDic.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                Logger.DefaultLogger.LogException(ex, "CommonParamsController:");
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

        /// <summary>
        /// Instance field, so it only coordinates calls made through this controller object.
        /// </summary>
        private object thisLock = new object();
    }
}
