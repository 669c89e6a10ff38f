/*
 * Contract for the warehouse-side plugin: product, document, contractor and warehouse lookups
 * filtered by the given strings, each returned as object so the plugin picks the concrete shape,
 * plus three document writes that answer with string pairs. PluginAccessFactory binds it to the
 * plugin type named in the configuration entry keyed "IWarehousePlugin" and serves that instance
 * from its WarehousePlugin property.
 */
using Privovio.Model;
using System.Collections.Generic;

namespace Privovio.CommonLib
{
    public interface IWarehousePlugin
    {
        object GetProducts(string privovio);
        object GetProductsByFromName(string privovio, string name);
        object GetProductsByLocation(string privovio, string location);
        object GetProductsBySymbol(string privovio, string symbol);
        object GetProductsByEan(string privovio, string ean);
        object GetProductsByFromEan(string privovio, string ean);
        object GetProductsByWarehouse(string privovio, string id);
        /// <summary>
        /// Through this interface, a call that omits isFromEan gets false from this declaration,
        /// whatever default the implementing class declares.
        /// </summary>
        object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false);
        object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr);
        object GetProductsByWarehouseByFromName(string privovio, string id, string name);
        object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol);
        object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr);
        object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr);
        object GetDocuments(string magazynId);
        object GetDocumentsByNumber(string number, string magazynId, string info);
        object GetDocumentsBySuperNumber(string number, string magazynId, string info);
        object GetDocumentsByShow(string number, string magazynId, string info);
        object GetDocumentsByShowIC(string number, string magazynId, string info);
        object GetDocumentsByAnyNumber(string number, string magazynId);
        object GetDocumentsByAnyNumberOryg(string number, string magazynId);
        object GetDocumentsByDate(string date, string magazynId);
        object GetDocumentsByContractor(string contractor, string magazynId);
        /// <summary>
        /// These writes take an untyped object, so the caller must pass whatever type the loaded
        /// plugin casts it to.
        /// </summary>
        Dictionary<string, string> CompleteDocument(object ob);
        Dictionary<string, string> SetDocument(object ob);
        Dictionary<string, string> EditDocument(object ob);
        /// <summary>
        /// GetContractors, GetWarehouses and GetAllowedDocumentTypes are properties, so their
        /// getter runs on every read and callers use them without parentheses.
        /// </summary>
        object GetContractors { get; }
        object GetContractorsByName(string name, string typ);
        object GetContractorsBySymbol(string symbol, string typ);
        object GetContractorsByNip(string nip, string typ);
        object GetWarehouses { get; }
        List<string> GetAllowedDocumentTypes { get; }
        Dictionary<string, string> GetInfo(string val1, string val2);
        WorkSettings GetWorkSettings();
        byte[] GetProductImage(string ean);
        object GetProductBatch(string prodId, string batchSignature);
        object GetProductBatchAttr(string prodId);
    }
}
