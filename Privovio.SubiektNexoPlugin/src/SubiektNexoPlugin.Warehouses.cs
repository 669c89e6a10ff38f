/*
 * Builds XML listings of warehouses, each with an Id and a Name, in two ways.
 * getXmlWarehousesBySfera hands the request to getWarehousesThread on a separate STA thread. It
 * exchanges input and results through instance fields and a reset-then-wait event, then turns the
 * returned list into an XDocument. getXmlWarehouses queries the Magazyny table directly over the
 * open SQL connection with FOR XML. Both methods report failures as an <error> document instead of
 * throwing, and they log each case.
 */
using InsERT.Moria.ClientFinancialOperation;
using InsERT.Moria.Dokumenty;
using InsERT.Moria.Konfiguracja;
using InsERT.Moria.ModelDanych;
using Newtonsoft.Json;
using Privovio.CommonLib;
using Privovio.Model;
using System;
using System.Linq;
using System.Xml;
using System.Data.SqlClient;
using InsERT.Mox.ProgramCore.Dokument;
using InsERT.Moria.Model.KartyAtrybutow.Dokumenty;
using InsERT.Moria.UslugiProtokolowe;
using InsERT.Moria.AnalizyDanych;
using InsERT.Moria.UslugiProtokolowe.KsiegaHandlowa;
using System.Data;
using System.Threading;
using InsERT.Mox.DAL;
using InsERT.Mox.NazwySystemowe;

using InsERT.Moria.CennikiICeny;
using System.Xml.Linq;

namespace Privovio.SubiektNexoPlugin
{
    public partial class SubiektNexoPlugin : IBasePlugin, IWarehousePlugin
    {
        private XmlDocument getXmlWarehousesBySfera(string name = "")
        {
            XmlDocument xmlDoc = new XmlDocument();

            connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.ConnectionString = sqlConnString;
         
            // Cleared before each run so that a true left by an earlier call cannot pass as
            // success. The name reaches the worker only through ThreadProcWarehouseParamIn.
            ThreadProcWarehouseResult = false;
            ThreadProcWarehouseParamIn = name;
            Thread workerThread = new Thread(this.getWarehousesThread);
            // The apartment state must be set before Start; setting it afterwards would throw.
            workerThread.SetApartmentState(ApartmentState.STA);   
            // The event is reset before the worker starts, so a worker that signals very quickly
            // cannot have its signal cleared.
            this.syncEventgetWarehouses.Reset();
            workerThread.Start();

            // Waits up to 180000 ms, which is three minutes. The result fields are read only after
            // the event has been signalled.
            if (!syncEventgetWarehouses.WaitOne(180000))
            {
                // On timeout the worker is aborted and the caller gets <error>TimeOut</error> with
                // no partial data.
                workerThread.Abort();
                Logger.DefaultLogger.Log(string.Format("Wątek utworzenia sfery w SubiektNexo został przerwany ze względu na timeout."));
                xmlDoc.LoadXml($"<error>TimeOut</error>");
                return xmlDoc;
            }

            if (!ThreadProcWarehouseResult)
            {
                Logger.DefaultLogger.Log(string.Format($"SubiektNexoPlugin sfera error: nie pobrano magazynów."));
                xmlDoc.LoadXml($"<error>nie pobrano magazynów</error>");
                return xmlDoc;
            }

            // Reached when the flag reports success but no list was supplied; the caller still
            // gets an error document.
            if (ThreadProcResultWarehouses == null)
            {
                Logger.DefaultLogger.Log(string.Format($"SubiektNexoPlugin sfera error: null warehouses object."));
                xmlDoc.LoadXml($"<error>null warehouses object</error>");
            }
            else
            {
                // The worker's list becomes an PrivovioWarehouses root with one
                // PrivovioWarehouseItems element per entry, each holding Id and Name.
                XDocument doc = new XDocument(
                     new XElement("PrivovioWarehouses",
                        ThreadProcResultWarehouses.Select(w => new XElement("PrivovioWarehouseItems",
                                                                 new XElement("Id", w.Id),
                                                                 new XElement("Name", w.Name)
                                                                )
                        )
                     )
                  );

                // Copies the LINQ to XML tree into an XmlDocument, so both methods return the same
                // type.
                using (var xmlReader = doc.CreateReader())
                {
                    xmlDoc.Load(xmlReader);
                }

            }

            return xmlDoc;
        }

        private XmlDocument getXmlWarehouses(string name = "")
        {
            XmlDocument xmlDoc = new XmlDocument();
 
            // Without an open connection nothing is queried, and only an error document is
            // returned.
            if (!isDBopen())
            {
                Logger.DefaultLogger.Log("SubiektNexoPlugin error: Błąd otwarcia bazy");
                xmlDoc.LoadXml($"<error>Błąd otwarcia bazy</error>");
                              
                return xmlDoc;
            }

            string selectStatement =
                @"SELECT 
                                    Id,
                                    Nazwa as Name
                                from ModelDanychContainer.Magazyny ";

            string whereStatement = "";
            // FOR XML PATH wraps each row in a PrivovioWarehouseItems element with Id and Name
            // children, under a PrivovioWarehoses root, sorted by id. With the empty filter, every
            // row of Magazyny is included.
            string orderByStatement = @"ORDER BY id FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')";

            using (SqlCommand cmd = new SqlCommand(selectStatement + whereStatement + orderByStatement, sqlConn))
            {
                using (XmlReader r = cmd.ExecuteXmlReader())
                {
                    // The first Read moves to the root element. If the query produced no XML,
                    // xmlDoc stays empty.
                    if (r.Read())
                    {
                        xmlDoc.Load(r);
                    }
                }
            }

            // Counts the items under the root. With three warehouses the root has three children
            // and 3 is logged; an empty document logs 0.
            int elements = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
            Logger.DefaultLogger.Log(String.Format("SubiektNexoPlugin(getWarehouses) ilość zwróconych pozycji:{0}", elements));

            return xmlDoc;
        }
    }
}
