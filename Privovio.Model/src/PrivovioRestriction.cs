using System.Collections.Generic;

namespace Privovio.Model
{
    /// <summary>
    /// Server reply wrapper for restrictions; the items mirror PrivovioBasicPermission.
    /// </summary>
    public class PrivovioRestrictions
    {
        public bool isError { get; set; }
        public string Error { get; set; }
        public List<PrivovioRestriction> RestrictionItems { get; set; }
    }

    public class PrivovioRestriction
    {
        public string Key { get; set; }
        public string Info { get; set; }
        public bool IsActive { get; set; }
    }
}
