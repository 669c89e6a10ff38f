using System.Collections.Generic;

namespace Privovio.Model
{
    public class PrivovioDocuments
    {
        public bool isError { get; set; }
        public string Error { get; set; }
        public List<PrivovioDocument> PrivovioDocumentItems { get; set; }
    }

    /// <summary>
    /// Document as exchanged with the server, with its product lines nested in PrivovioProducts.
    /// </summary>
    public class PrivovioDocument
    {
        public string ContractorId { get; set; }
        /// <summary>
        /// Enums serialize as integers by default, so reordering DocumentTypes or
        /// ContentDocumentType changes the meaning of stored and sent values.
        /// </summary>
        public DocumentTypes DocType { get; set; }
        public ContentDocumentType ContentDocType { get; set; }

        public bool IsDocUpdateInWarehouse { get; set; }
        /// <summary>
        /// Flags that control how the document is written back to the warehouse.
        /// </summary>
        public bool AllowIncomplete { get; set; }

        public string Number { get; set; }
        public string Date { get; set; }
        public string ContractorName { get; set; }
        public string ContractorNIP { get; set; }
        public string ContractorCity { get; set; }
        public string Deliverer { get; set; }
        public string Uwagi { get; set; }
        public string ShopNumber { get; set; }
        public int WarehouseId { get; set; }
        /// <summary>
        /// ProductsCount is sent separately and is not kept in sync with PrivovioProducts.Count.
        /// </summary>
        public int ProductsCount { get; set; }
        public string DocInfo { get; set; }
        public List<Product> PrivovioProducts { get; set; }


        public bool isError { get; set; }
        public string Error { get; set; }
    }
}
