/*
 * Reply carrying a list of permission items, each a Key with its Info and an IsActive flag, while
 * isError and Error report failure.
 */
using System.Collections.Generic;

namespace Privovio.Model
{
    public class PrivovioBasicPermissions
    {
        public bool isError { get; set; }
        public string Error { get; set; }
        public List<PrivovioBasicPermission> BasicPermissionItems { get; set; }
    }

    public class PrivovioBasicPermission
    {
        public string Key { get; set; }
        public string Info { get; set; }
        public bool IsActive { get; set; }
    }
}
