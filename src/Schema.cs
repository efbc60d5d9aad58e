/*
 * Holds schema marker names. IsArray is true only for a JSON object whose $array property holds
 * boolean true, and false for anything else.
 */
using Newtonsoft.Json.Linq;

namespace QuareFen.Configuration
{
    internal static class Schema
    {
        public const string ArrayPropertyName = "$array";
        public const string CollectionChangedPathItem = "%%collectionChanged%%";

        public static bool IsArray(JToken jToken)
        {
            return (((jToken as JObject)?.Property(ArrayPropertyName))?.Value as JValue)?.Value?.Equals(true) ?? false;
        }
    }
}
