using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privovio.Model
{
    /// <summary>
    /// Czyta List&lt;T&gt; z tablicy albo z pojedynczego obiektu: JSON zrobiony z XML wtyczki daje
    /// obiekt zamiast tablicy, gdy element jest jeden.
    /// </summary>
    public class PackageResultsConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
                return null;
            if (token.Type == JTokenType.Array)
                return token.ToObject<List<T>>(serializer);
            return new List<T> { token.ToObject<T>(serializer) };
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
