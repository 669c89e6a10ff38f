/*
 * Entity for the DocumentItem table, with one row per product line of a document.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Privovio.Model
{
    [Table("DocumentItem")]
    public class EFDocumentItem
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        /// <summary>
        /// DocumentId has no foreign-key attribute or navigation property, so EF neither enforces
        /// nor loads the link.
        /// </summary>
        public int DocumentId { get; set; }
        /// <summary>
        /// These columns repeat the Product fields of the same names, without its stock, batch and
        /// detail fields.
        /// </summary>
        public string Barcode { get; set; }
        public decimal Price { get; set; }
        public decimal NewPrice { get; set; }
        public decimal PriceZak { get; set; }
        public decimal PriceSp { get; set; }
        public decimal PriceLitr { get; set; }
        public decimal Vat { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityTimes { get; set; }
      
        public string Name { get; set; }
        public string Jm { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
    }
}
