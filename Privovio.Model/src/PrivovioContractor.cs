/*
 * Contractor list reply and its item type, in which each contractor carries its own isError and
 * Error alongside the list-level pair.
 */
using System.Collections.Generic;

namespace Privovio.Model
{
    public class PrivovioContractors
    {
        public bool isError { get; set; }
        public string Error { get; set; }
        public List<PrivovioContractor> PrivovioContractorItems { get; set; }
    }

    public class PrivovioContractor
    {
        public string ContractorIdInWarehouse { get; set; }

        public int Idx { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string NIP { get; set; }
        public string Address { get; set; }
        public string Extra { get; set; }

        /// <summary>
        /// These are four independent flags, and nothing here keeps them mutually exclusive.
        /// </summary>
        public bool isFiltrIdx1 { get; set; }
        public bool isFiltrIdx2 { get; set; }
        public bool isFiltrIdx3 { get; set; }
        public bool isFiltrIdx4 { get; set; }
        public bool isError { get; set; }
        public string Error { get; set; }
        public string PriceLevel { get; set; }
    }
}
