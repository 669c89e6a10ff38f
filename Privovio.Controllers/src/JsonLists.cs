using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privovio.Controllers
{
    /// <summary>
    /// Turns every object-valued property of plugin JSON into a one-element array, so a single
    /// item deserializes into the list property of the model; "{"a":{"b":1}}" becomes
    /// "{"a":[{"b":1}]}". Text values are left as they are.
    /// </summary>
    internal static class JsonLists
    {
        internal static string wrapNestedObjects(string json)
        {
            if (String.IsNullOrEmpty(json)) return json;
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                JToken root = JToken.ReadFrom(reader);
                wrapObjects(root);
                return root.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        private static void wrapObjects(JToken token)
        {
            var obj = token as JObject;
            if (obj != null)
            {
                foreach (var prop in obj.Properties().ToList())
                {
                    wrapObjects(prop.Value);
                    if (prop.Value is JObject) prop.Value = new JArray(prop.Value);
                }
                return;
            }
            var arr = token as JArray;
            if (arr != null)
            {
                foreach (var item in arr) wrapObjects(item);
            }
        }
    }
}
