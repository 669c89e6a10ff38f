/*
 * Plugin contract taking an HttpRequestMessage and returning string pairs.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Privovio.CommonLib
{
    public interface ITransmissionPlugin
    {
        Dictionary<string, string> SetMediaFile(HttpRequestMessage request);
    }
}
