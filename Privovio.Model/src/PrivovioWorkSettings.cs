/*
 * Settings reply, plus Temp1, a small pair of decimals.
 */
using System;
using System.Collections.Generic;

namespace Privovio.Model
{
    public class WorkSettings
    {
        /// <summary>
        /// isError, KindOfContractor and Error are public fields with initialisers, so a new
        /// WorkSettings starts with no error, an empty list and a non-null Error.
        /// </summary>
        public bool isError=false;

        public int FirstIdx { get; set; }
        public bool isShowContractorsGroupOffline { get; set; }
        public List<Tuple<string, string, string>> KindOfContractor = new List<Tuple<string, string, string>>();
        public string Error = "";
    }

    public class Temp1
    {
        public decimal quantity, price;
    }
}
