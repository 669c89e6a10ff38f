/*
 * Holds an XML error fragment as text and parses it into a new XmlDocument on each read of
 * getXmlDoc. The controllers serialize that document to JSON for non-PRIVOVIO callers.
 */
using System;
using System.Xml;
using Newtonsoft.Json;


namespace Privovio.Controllers
{
    #region Error
    ///<summary>Opis błędu w postaci XML.</summary>
    [JsonObject(Title = "Error")]
    internal class Error
    {
        public Error(String info)
        {
            Info = info;
        }

        [JsonProperty(PropertyName = "Info")]
        public String Info { get; set; }

        ///<summary>Zwraca opis błędu jako dokument XML.</summary>
        public XmlDocument getXmlDoc
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced in Info are not fetched
                // while parsing.
                doc.XmlResolver = null;
                doc.LoadXml(Info);
                return doc;
            }
        }
    }
    #endregion
}
