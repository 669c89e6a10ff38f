/*
 * Product reply together with the Product type it carries. Product is both an EF row for the
 * Product table and the JSON shape of a product, so renaming a property changes both the column
 * and the JSON key.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Privovio.Model
{
    public class PrivovioProduct
    {
        /// <summary>
        /// The attribute makes Json.NET pass this property's JSON to
        /// PackageResultsConverter&lt;Product&gt; instead of reading it as a plain array.
        /// </summary>
        [JsonConverter(typeof(PackageResultsConverter<Product>))]
        public List<Product> PrivovioProducts { get; set; }
        public bool isError { get; set; }
        public string Error { get; set; }   
    }

    [Table("Product")]
    public class Product
    {
        /// <summary>
        /// The database generates Id on insert, and it is separate from idx, which is an ordinary
        /// column.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public int idx { get; set; }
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
        public decimal WarehouseState { get; set; }
        public string Barcode { get; set; }
        public bool IsAdditionalBarcode { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
        public string WhatPrices { get; set; }
        public string Additives { get; set; }

        public string SerialCode { get; set; }
        public string Location { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Info and Detail.Note use the same converter with their own element types, so all three
        /// lists are read the same way.
        /// </summary>
        [JsonConverter(typeof(PackageResultsConverter<Detail>))]
        public List<Detail> Info { get; set; }

        public bool IsImage { get; set; }
        public bool IsProductBatch { get; set; }
        /// <summary>
        /// Batches is a single string, and IsProductBatch is a separate flag that nothing here
        /// derives from it.
        /// </summary>
        public string Batches { get; set; }
    }

    public class Detail
    {
        [JsonConverter(typeof(PackageResultsConverter<string>))]
        public List<string> Note { get; set; }
    }
}
