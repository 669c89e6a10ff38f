/*
 * Text-typed counterparts of PrivovioDocument and Product for JSON exchange. JsonDocument has a
 * Comment field and no Uwagi, and it lacks the IsDocUpdateInWarehouse and AllowIncomplete flags.
 * JsonProduct keeps only the name, unit, price, VAT, quantity, barcode, symbol and description
 * fields, with no Id or stock, batch, image and detail data.
 */
using System.Collections.Generic;

namespace Privovio.Model.ZalvoliaModel
{
    /// <summary>
    /// String-typed variant of PrivovioDocument: DocType and ContentDocType are carried as text, so
    /// they are not bound to the enum order.
    /// </summary>
    public class JsonDocument
    {
        public string ContractorId { get; set; }
        /// <summary>
        /// Nothing checks that these strings name a member of DocumentTypes or ContentDocumentType,
        /// and turning one into the enum needs Enum.Parse or TryParse, which reject unknown text.
        /// </summary>
        public string DocType { get; set; }
        public string ContentDocType { get; set; }

        public string Number { get; set; }
        public string Comment { get; set; }
        public string Date { get; set; }
        public string ContractorName { get; set; }
        public string ContractorNIP { get; set; }
        public string ContractorCity { get; set; }
        public string Deliverer { get; set; }
        public string ShopNumber { get; set; }
        public int WarehouseId { get; set; }
        /// <summary>
        /// ProductsCount is a separate number, and nothing here ties it to PrivovioProducts.Count.
        /// </summary>
        public int ProductsCount { get; set; }
        public string DocInfo { get; set; }
        public List<JsonProduct> PrivovioProducts { get; set; }

        public bool isError { get; set; }
        public string Error { get; set; }
    }

    public class JsonProduct
    {
        public string Name { get; set; }
        public string Jm { get; set; }
        public decimal Price { get; set; }
        public decimal NewPrice { get; set; }
        public decimal PriceZak { get; set; }
        public decimal PriceSp { get; set; }
        public decimal PriceLitr { get; set; }
        public decimal Vat { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityTimes { get; set; }
        public string Barcode { get; set; }
        public bool IsAdditionalBarcode { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
    }
}
