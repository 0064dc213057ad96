/*
 * JSON helpers built on Json.NET; the flag chooses whether null members are written out or
 * skipped, and Plan.Copy uses both directions.
 */
using Newtonsoft.Json;

namespace Yolo.Utils
{
    public static class IO
    {
        private static JsonSerializerSettings SettingsFor(bool ignoreNulls)
        {
            return new JsonSerializerSettings { NullValueHandling = ignoreNulls ? NullValueHandling.Ignore : NullValueHandling.Include };
        }

        public static string Serialize(object value, bool ignoreNulls)
        {
            return JsonConvert.SerializeObject(value, SettingsFor(ignoreNulls));
        }

        /// <summary>
        /// ok is true only for a non-null result, so the JSON text "null" gives null with ok false.
        /// Only JsonException is caught; other exceptions reach the caller.
        /// </summary>
        public static T SafeDeserialize<T>(string json, bool ignoreNulls, ref bool ok)
        {
            try
            {
                var value = JsonConvert.DeserializeObject<T>(json, SettingsFor(ignoreNulls));
                ok = value != null;
                return value;
            }
            catch (JsonException)
            {
                ok = false;
                return default;
            }
        }
    }
}
