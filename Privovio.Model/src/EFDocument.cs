/*
 * Entity Framework entity for the Document table, holding the document header as flat columns with
 * no navigation properties.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Privovio.Model
{
    [Table("Document")]
    public class EFDocument
    {
        /// <summary>
        /// The database assigns Id on insert, so new rows leave it at 0 and EF fills it in after
        /// SaveChanges.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string DocType { get; set; }
        public string Number { get; set; }
        public string Info { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// CreateDate is a plain string, so its format is whatever the writer chose, while
        /// DateStamp is a typed DateTime.
        /// </summary>
        public string CreateDate { get; set; }
        public DateTime DateStamp { get; set; }

        public int WarehouseId { get; set; }
        public string ContractorId { get; set; }
        public string ContractorName { get; set; }
        public string ContractorNIP { get; set; }
        public string WhatPrices { get; set; }
        /// <summary>
        /// PositionsNumber is a stored count and is not computed from item rows.
        /// </summary>
        public int PositionsNumber { get; set; }
        public string Deliverer { get; set; }
        public bool WasSended { get; set; }
        public bool IsCompletion { get; set; }
        public int UserId { get; set; }
        public int DeviceId { get; set; }
    }
}
