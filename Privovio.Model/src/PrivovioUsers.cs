using System.Collections.Generic;

namespace Privovio.Model
{
    /// <summary>
    /// Server reply wrapper; PrivovioUser is the item type.
    /// </summary>
    public class PrivovioUsers
    {
        public bool isError { get; set; }
        public string Error { get; set; }
        public List<PrivovioUser> UserItems { get; set; }
    }
}
