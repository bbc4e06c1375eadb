/*
 * Converts values to and from JSON with Newtonsoft. Serialize and Deserialize share camelCase
 * names and leave out nulls, while BuildJsonObject makes a one-off object from name/value pairs.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LevitonDecoraDriver.Helpers
{
    /// <summary>
    /// JSON for the cloud API: camelCase member names; Serialize leaves null members out.
    /// </summary>
    public static class JsonHelper
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        public static KeyValuePair<string, object> Pair(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        public static string BuildJsonObject(params KeyValuePair<string, object>[] pairs)
        {
            // This uses default settings, so names stay exactly as given and null values are
            // written. A repeated name makes ToDictionary throw ArgumentException.
            return JsonConvert.SerializeObject(pairs.ToDictionary(p => p.Key, p => p.Value));
        }

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        /// <summary>Throws on malformed JSON; callers catch it.</summary>
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
