/*
 * Reply holding a list of Batch items whose values are all plain strings, with the usual isError
 * and Error pair.
 */
using System.Collections.Generic;

namespace Privovio.Model
{
    public class PrivovioBatch
    {
        public List<Batch> BatchItems { get; set; }
        public bool isError { get; set; }
        public string Error { get; set; }
    }

    public class Batch
    {
        public string Val1 { get; set; }
        public string Val2 { get; set; }
        public string Val2b { get; set; }
        public string Val3 { get; set; }
    }
}
