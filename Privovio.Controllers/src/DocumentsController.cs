/*
 * Accepts a document by POST and hands it to the warehouse plugin to create, edit or complete it,
 * and serves document lookups by GET. POST uses a static lock and the static DocumentService flags
 * IsUse, CauseInfo and CauseInfo2, so a request that arrives while a document is being processed
 * is turned away with 406 and the busy message. setToPlugin sets and clears the same flags around
 * the plugin call. The GET overloads pass route values to getPlugin, which parses them into a
 * query kind, a code and a search text. It converts the plugin's XML to JSON and returns typed
 * objects or a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using System.Xml;
using Unity;
using Unity.Injection;
using Unity.Registration;
using Unity.Resolution;
using System.Reflection;
using static Privovio.CommonLib.Logger;
using Privovio.CommonLib;
using Privovio.Model;
using Newtonsoft.Json;


namespace Privovio.Controllers
{
    #region DocumentsController
    ///<summary>Udostępnia dokumenty z programu magazynowego.</summary>
    public class DocumentsController : ApiController
    {
        /// <summary>do celów synchronizacji wątków</summary>
        private static readonly Object thisLock = new Object();

        /// <summary>
        /// Instance lock for the GET overloads; unlike thisLock it is not static, so it is created
        /// with each controller instance.
        /// </summary>
        private Object thisLock2 = new Object();

        // POST task/documents/object - wysłanie dokumentu
        ///<summary>Wysłanie dokumentu.</summary>
        public HttpResponseMessage Post(PrivovioDocument value)
        {
            // Checked before the lock is taken, so a request that finds another document in
            // progress is refused at once with the stored busy reason instead of waiting.
            if (DocumentService.IsUse) 
            {
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                { Content = new StringContent(String.Format("{0} ({1})", DocumentService.CauseInfo, DocumentService.CauseInfo2)) };
            }

            // Web API creates a new controller for each request, so the lock is static to
            // serialise writes across requests; the static DocumentService flags are what other
            // callers see.
            lock (thisLock)
            {
                DefaultLogger.Log("/privovio/documents/{object}");
                PrivovioDocument nobj;
                try
                {
                    nobj = value;
                }
                catch (Exception ex)
                {
                    DefaultLogger.Log("DocumentController: Oczekiwano PrivovioDocument objekt w metodzie POST");
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent("Niezgodność typów. Oczekiwano PrivovioDocument objekt.") };
                }
                // A missing body or a document already flagged isError is refused before any
                // shared flag is touched.
                if (nobj == null || nobj.isError)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent("Brak dokumentu lub status dokumentu z błędem.") };
                }

                // Marks the service busy for the whole plugin call. setToPlugin may overwrite
                // CauseInfo with a more specific message and clears all three flags before it
                // returns; IsUse is then cleared once more below.
                DocumentService.IsUse = true;
                DocumentService.CauseInfo = String.Format("Spróbuj później. Obecnie PrivovioSeriws przetwarza wysłany dokument {0} {1}", nobj.DocType, nobj.Number);
                DocumentService.CauseInfo2 = "";

                Dictionary<String, String> dret = setToPlugin(nobj);
                DocumentService.IsUse = false;
                // A reply with an ERROR key becomes a 406 carrying that text. Otherwise the 200
                // response carries the OK value, or an empty body when there is none.
                if (dret.ContainsKey("ERROR"))
                {
                    return new HttpResponseMessage(HttpStatusCode.NotAcceptable)
                    { Content = new StringContent(dret["ERROR"]) };
                }
                return new HttpResponseMessage()
                {
                    Content = new StringContent(dret.ContainsKey("OK") ? dret["OK"] : "")
                };
            }
        }


        // PUT task/documents/xml
        ///<summary>Metoda PUT <reserved />.</summary>
        public void Put(int id, [FromBody]String value)
        {
            DefaultLogger.Log("DocumentController: Brak implementacji metody PUT.");
        }

        // GET task/xml

        ///<summary>Wysyła dokumenty do ZalvoLia (żądanie ostatnich). Metoda GET.</summary>
        public Object Get()
        {
            // Lowercase and uppercase paths are treated alike, because the "PRIVOVIO" test is done
            // on the upper-cased path. A match selects typed objects for the app, and anything
            // else gets a JSON string.
            lock (thisLock2)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"));
            }
            
        }

        // GET task/xml/id
        ///<summary>Wysyła dokumenty do ZalvoLia (metoda GET).</summary>
        public Object Get(String id)
        {
            lock (thisLock2)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"), id);
            }
        }

        // GET task/xml/id/obj
        ///<summary>Wysyła dokumenty do ZalvoLia (metoda GET).</summary>
        public Object Get(String id, String obj)
        {
            lock (thisLock2)
            {
                String host = Request.RequestUri.PathAndQuery;
                DefaultLogger.Log(host);
                return getPlugin(host.ToUpper().Contains("PRIVOVIO"), id, obj);
            }
        }

        //przekazanie dokumentu do pluginu (tworzenie lub kompletacja)
        private Dictionary<String, String> setToPlugin(PrivovioDocument doc)
        {
            // The reply is a key/value map in which ERROR holds a failure message and OK a success
            // text; Post reads only those two keys.
            Dictionary<String, String> ret = new Dictionary<string, string>();

            // Same plugin lookup as in getPlugin: the first running type that implements
            // IWarehousePlugin.
            Type plug = PluginAccessFactory.PluginsOnWork.Where(t => (t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin)))).FirstOrDefault().Value;
            if (plug == null)
            {
                DefaultLogger.Log("DocumentsController(post) brak referencji do pluginu");
                ret.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return ret;
            }

            // NONE is refused here.
            if (doc == null || doc.ContentDocType == ContentDocumentType.NONE)
            {
                DefaultLogger.Log("DocumentsController(post) null dokument lub ContentDocumentType.NONE");
                ret.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return ret;
            }

            try
            {
                
                IWarehousePlugin hand = ContainerFactory.DIContainer.Resolve(plug) as IWarehousePlugin;
                String txt = "";
                // This first switch only picks the log text; a ContentDocType not listed here logs
                // an empty string.
                switch (doc.ContentDocType)
                {
                    case ContentDocumentType.NEW: txt = "DocumentsController: wywołanie metody tworzenia dokumentu."; break;
                    case ContentDocumentType.EDIT: txt = "DocumentsController: wywołanie metody edycji dokumentu."; break;
                    case ContentDocumentType.COMPLETE: txt = "DocumentsController: wywołanie metody kompletacji dokumentu."; break;
                    case ContentDocumentType.UPDATE_COMPLETE: txt = "DocumentsController: wywołanie metody kompletacji dokumentu."; break;
                }
                DefaultLogger.Log(txt);
                // Only NEW and COMPLETE/UPDATE_COMPLETE replace the busy message with their own;
                // EDIT keeps the one set by Post. Any other ContentDocType leaves ret as the empty
                // map created above, so Post answers 200 with an empty body.
                switch (doc.ContentDocType)
                {
                    case ContentDocumentType.NEW:
                        DocumentService.IsUse = true;
                        DocumentService.CauseInfo = String.Format("Spróbuj później. Obecnie PrivovioSeriws jest w trakcie tworzenia dokumentu {0} {1}", doc.DocType, doc.Number);
                        DocumentService.CauseInfo2 = "";
                        ret = hand.SetDocument(doc);  break;
                    case ContentDocumentType.EDIT:
                        ret = hand.EditDocument(doc); break;
                    case ContentDocumentType.UPDATE_COMPLETE:
                    case ContentDocumentType.COMPLETE:
                        DocumentService.IsUse = true;
                        DocumentService.CauseInfo = String.Format("Spróbuj później. Obecnie PrivovioSeriws jest w trakcie realizacji kompletacji dokumentu {0} {1}", doc.DocType, doc.Number);
                        DocumentService.CauseInfo2 = "";
                        ret = hand.CompleteDocument(doc);  break;
                }
                // A plugin without the operation answers null; the caller gets an error, not 200.
                if (ret == null)
                {
                    DefaultLogger.Log("DocumentsController(post) brak odpowiedzi pluginu");
                    ret = new Dictionary<string, string> { { "ERROR", "błąd PrivovioSerwis-patrz logi" } };
                }
            }
            catch (Exception ex)
            {
                // Flags are cleared here as well as after the try, so a plugin that throws does
                // not leave the busy message set for later POSTs.
                DocumentService.IsUse = false;
                DocumentService.CauseInfo = "";
                DocumentService.CauseInfo2 = "";
                DefaultLogger.LogException(ex, "DocumentsController(post)");
                ret.Add("ERROR", "błąd PrivovioSerwis-patrz logi");
                return ret;
            }
            // Normal path: the busy state is cleared before returning, so Post finds IsUse already
            // false when it resets it.
            DocumentService.IsUse = false;
            DocumentService.CauseInfo = "";
            DocumentService.CauseInfo2 = "";

            //logujemy
            if (MiniLogger.LogEvent != null && ret.ContainsKey("OK"))
            {
                // Only successful replies that carry an OK text are written to the mini log, and
                // only when LogEvent is set.
                MiniLogger.AddLogEvent(String.Format("Utworzono {0}", ret["OK"]));
            }

            return ret;
        }

        //pokaż lub poprawna lista
        private Object getPlugin(bool isPrivovio, String arg1 = "", String arg2 = "")
        {
            // Without a plugin, a PRIVOVIO caller gets an error PrivovioDocument and any other
            // caller gets a JSON string built from an error XML element.
            Type plug = PluginAccessFactory.PluginsOnWork.Where(t => (t.Value.GetInterfaces().Contains(typeof(IWarehousePlugin)))).FirstOrDefault().Value;
            if (plug == null)
            {
                DefaultLogger.Log("DocumentController: brak referencji do pluginu");
                if (isPrivovio)
                    return new PrivovioDocument() { isError = true, Error = "Brak pluginu!" };
                else
                    return JsonConvert.SerializeObject(new Error("<error>Brak pluginu!</error>").getXmlDoc);
            }

            // A single route value is rewritten as an ANYNUMBER query: Get("12") gives arg1
            // "ANYNUMBER" and arg2 "12/", which the split below turns into op1 "12" and an empty
            // search text. With no route values both stay empty, and the slash check that follows
            // returns a route error.
            if (arg2 == "" && arg1 != "")
            {
                arg2 = arg1 + "/";
                arg1 = "ANYNUMBER";
                DefaultLogger.Log(String.Format("DocumentController change routing to: {0}/{1}", arg1, arg2));
            }
            // arg2 must contain a slash. The part before the first slash becomes op1 and the rest
            // becomes the search text, so "3/ABC" gives op1 "3" and arg2 "ABC".
            int pos = arg2.IndexOf("/");
            if (pos < 0)
            {
                DefaultLogger.Log("DocumentController: routing arg2 error (brak /)");
                if (isPrivovio)
                    return new PrivovioDocument() { isError = true, Error = "Route error." };
                else
                    return JsonConvert.SerializeObject(new Error("<error>Route error! (brak /)</error>").getXmlDoc);
            }
            
            //mamy dwa parametry
            String arg3 = "";
            String op1 = arg2.Substring(0, pos);
            arg2 = arg2.Substring(pos + 1);
            //W2014.1 mogą być dwa parametry np 1.2 gdzie pierwszy to numer magazynu
            int secpos = op1.IndexOf(".");
            // secpos > 0 splits only when the dot is not the first character: op1 "1.2" becomes
            // op1 "1" and arg3 "2", while ".2" stays whole and arg3 stays empty.
            if (secpos > 0)
            {
                String op0 = op1;
                op1 = op0.Substring(0, secpos);
                arg3 = op0.Substring(secpos + 1);
            }

            try
            {
                IWarehousePlugin hand = ContainerFactory.DIContainer.Resolve(plug) as IWarehousePlugin;

                XmlDocument odoc;
                // arg1 picks the plugin query without regard to case. Any unknown kind, including
                // an empty one, falls back to GetDocuments(op1) and ignores the search text.
                switch (arg1.ToUpper())
                {
                    case "ANYNUMBER": odoc = (XmlDocument)hand.GetDocumentsByAnyNumber(arg2, op1); break;
                    case "ANYNUMBERORYG": odoc = (XmlDocument)hand.GetDocumentsByAnyNumberOryg(arg2, op1); break;
                    case "SHOW": odoc = (XmlDocument)hand.GetDocumentsByShow(arg2, op1, arg3); break; //pokaż dokument
                    case "SHOWIC": odoc = (XmlDocument)hand.GetDocumentsByShowIC(arg2, op1, arg3); break; //pokaż dokument
                    case "NUMBER": odoc = (XmlDocument)hand.GetDocumentsByNumber(arg2, op1, arg3); break;
                    case "SUPERNUMBER": odoc = (XmlDocument)hand.GetDocumentsBySuperNumber(arg2, op1, arg3); break;
                    case "DATE": odoc = (XmlDocument)hand.GetDocumentsByDate(arg2, op1); break;
                    case "CONTRACTOR": odoc = (XmlDocument)hand.GetDocumentsByContractor(arg2, op1); break; //arg2 prefiks kontrachenta
                    default: odoc = (XmlDocument)hand.GetDocuments(op1); break;
                }

                //konwertujemy 
                String sjson = JsonConvert.SerializeXmlNode(odoc, Newtonsoft.Json.Formatting.None, true);

                // SerializeXmlNode was called with omitRootObject true, so sjson has lost the root
                // element's name. The root is therefore checked on the XML itself: an ERROR root
                // is returned as a flagged PrivovioDocuments, whatever the caller type, with the
                // JSON as its Error text.
                if (odoc.ChildNodes.Count > 0)
                {
                    if (odoc.DocumentElement.Name.ToUpper() == "ERROR")
                    {
                        return new PrivovioDocuments() { isError = true, Error = sjson };
                    }
                }
                //powstał jeden element dokumentów jako element główny więc zmieniamy aby zachować strukturę jSON
                sjson = JsonLists.wrapNestedObjects(sjson);

                //czy jeden dokument czy lista?
                Object o;
                // ds starts as an empty list so that a single deserialized document can be added
                // to it; for list queries it is replaced by the deserialized object, which may be
                // null.
                PrivovioDocuments ds = new PrivovioDocuments();
                ds.PrivovioDocumentItems = new List<PrivovioDocument>();
                // SHOW, SHOWIC, NUMBER and SUPERNUMBER are read as one document; every other kind
                // is read as a list.
                switch (arg1.ToUpper())
                {
                    case "SHOW": o = (Object)JsonConvert.DeserializeObject<PrivovioDocument>(sjson); break;
                    case "SHOWIC": o = (Object)JsonConvert.DeserializeObject<PrivovioDocument>(sjson); break;
                    case "NUMBER": o = (Object)JsonConvert.DeserializeObject<PrivovioDocument>(sjson); break;
                    case "SUPERNUMBER": o = (Object)JsonConvert.DeserializeObject<PrivovioDocument>(sjson); break;
                    default: o = (Object)JsonConvert.DeserializeObject<PrivovioDocuments>(sjson); break;
                }
                // If a single-document read yields null, o is not a PrivovioDocument, so the cast
                // below leaves ds null. The list branches then run with a count of 0, and a
                // PRIVOVIO caller gets a "Brak danych" error.
                if (o is PrivovioDocument)
                    ds.PrivovioDocumentItems.Add((PrivovioDocument)o);
                else
                    ds = (PrivovioDocuments)o;

                // ile counts the product lines of a single document, or the documents in a list;
                // it is 0 when nothing was deserialized.
                Int32 ile = 0;
                if (o is PrivovioDocument)
                {
                    ile = (ds != null && ds.PrivovioDocumentItems.First().PrivovioProducts != null) ? ds.PrivovioDocumentItems.First().PrivovioProducts.Count() : 0;
                }
                else
                {
                    ile = (ds != null && ds.PrivovioDocumentItems != null) ? ds.PrivovioDocumentItems.Count() : 0;
                }
                //logujemy fakt wyslania
                if (o is PrivovioDocument)
                {
                    DefaultLogger.Log(String.Format("DocumentsController: zwrócono do Zalvolia 1 dokument(PrivovioDocument), pozycji:{0}", ile));
                    if (MiniLogger.LogEvent != null && ds != null)
                    {
                        MiniLogger.AddLogEvent(String.Format("Pobrano dokument {0}", ds.PrivovioDocumentItems.First().Number));
                    }
                }
                else
                {
                    DefaultLogger.Log(String.Format("DocumentsController: zwrócono do Zalvolia {0} dokumentów (PrivovioDocuments)", ile));
                    if (MiniLogger.LogEvent != null)
                    {
                        MiniLogger.AddLogEvent(String.Format("Pobrano listę dokumentów ({0}x)", ile));
                    }
                }

                // Non-PRIVOVIO callers skip this block and get the wrapped JSON string at the end.
                if (isPrivovio)
                {
                    // With no data, the type of the error object follows arg1: an empty arg1 gets
                    // PrivovioDocuments, and any other value gets PrivovioDocument.
                    if (ds == null)
                    {
                        if (arg1 == "")
                        {
                            return new PrivovioDocuments() { isError = true, Error = "Brak danych." };
                        }
                        else
                        {
                            return new PrivovioDocument() { isError = true, Error = "Brak danych." };
                        }
                    }
                    else
                    {
                        if (o is PrivovioDocument)
                        {
                            PrivovioDocument dok = ds.PrivovioDocumentItems.First();
                            if (dok != null && !dok.isError)
                            {
                                //sprawdzamy czy ewentualnie nie był już taki dokument wysłany
                                if (PrivovioSerwisDBContext.IsConnectionAvail)
                                {
                                    // These checks run only while the service database connection
                                    // is available; otherwise the document goes back as the plugin
                                    // produced it. A NONE document is replaced by an error object,
                                    // and that object is what the log switch below sees and what
                                    // is returned.
                                    if (dok.DocType == DocumentTypes.NONE)
                                    {
                                        String numer = dok.Number;
                                        dok = new PrivovioDocument() { isError = true, Error = String.Format("Odmowa:nieznany typ dokumentu {0}", numer) };
                                    }

                                    using (POCOScenario db = new POCOScenario())
                                    {
                                        // SUPERNUMBER records the fetch with "priority" without
                                        // checking earlier fetches, so it can fetch the same
                                        // document again. SHOW, SHOWIC and NUMBER refuse a number
                                        // already in the log, reporting its last fetch time, and
                                        // record first fetches. Other kinds write nothing.
                                        switch (arg1.ToUpper())
                                        {
                                            case "SUPERNUMBER": db.AddDocumentsLog(true, dok.Number, "priority"); break;
                                            case "SHOW":
                                            case "SHOWIC":
                                            case "NUMBER":
                                                EFDocumentsLog dj = db.GetDocumentsLog(dok.Number);
                                                if (dj != null)
                                                {
                                                    dok.isError = true;
                                                    dok.Error = String.Format("Dokument {0} już pobrano. Ostatnie pobranie: {1}. ", dj.Number, dj.DateStamp);
                                                }
                                                else
                                                {
                                                    db.AddDocumentsLog(true, dok.Number, "");
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                            return dok;
                        }
                        else
                            return ds;
                    }
                }
                // JSON string for non-PRIVOVIO callers, after the wrap step; the repeat-fetch
                // check above does not apply to it.
                return sjson;
            }
            catch (Exception ex)
            {
                // The app receives an PrivovioProduct carrying the error, not a document type.
                DefaultLogger.LogException(ex, "DocumentController(get)");
                if (isPrivovio)
                    return new PrivovioProduct() { isError = true, Error = "Wystąpił wyjątek - problem zapisany w logu." };
                else
                    return JsonConvert.SerializeObject(new Error(String.Format("<error>Wystąpił wyjątek - problem zapisany w logu.</error>", ex.ToString())).getXmlDoc);
            }
        }
    }
    #endregion
}
