using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Privovio.Model.ZalvoliaModel
{
    /// <summary>
    /// Wrapper whose items are SolriniaProduct; check isError first.
    /// </summary>
    public class PrivovioSolriniaProduct
    {
        public List<SolriniaProduct> PrivovioProducts { get; set; }
        public bool isError { get; set; }
        public string Error { get; set; }
    }
}
