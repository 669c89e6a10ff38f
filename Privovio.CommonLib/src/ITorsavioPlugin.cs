using Privovio.Model;
using System.Collections.Generic;

namespace Privovio.CommonLib
{
    /// <summary>
    /// Available only when the configuration has an ITorsavioPlugin entry that names a loaded
    /// plugin.
    /// </summary>
    public interface ITorsavioPlugin
    {
        List<string> GetDirections();
        Dictionary<string, string> SetFM2014Report(object ob);
    }
}
