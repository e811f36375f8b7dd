// Stand-in for MiniJSON, which no registry serves: its two calls, handed on to System.Text.Json.
using System.Collections.Generic;
using System.Text.Json;

namespace MiniJSON {
    /// <summary>
    /// Reads JSON into Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, long, double,
    /// bool and null, and writes such values back.
    /// </summary>
    public static class Json {
        public static object Deserialize (string json) {
            // A null string makes JsonDocument.Parse throw here, unlike MiniJSON, whose
            // Deserialize returns null for null input.
            using (JsonDocument document = JsonDocument.Parse (json)) {
                return Read (document.RootElement);
            }
        }

        public static string Serialize (object obj) {
            return JsonSerializer.Serialize (obj);
        }

        static object Read (JsonElement element) {
            switch (element.ValueKind) {
            case JsonValueKind.Object:
                Dictionary<string, object> dictionary = new Dictionary<string, object> ();
                foreach (JsonProperty property in element.EnumerateObject ()) {
                    dictionary[property.Name] = Read (property.Value);
                }
                return dictionary;
            case JsonValueKind.Array:
                List<object> list = new List<object> ();
                foreach (JsonElement item in element.EnumerateArray ()) {
                    list.Add (Read (item));
                }
                return list;
            case JsonValueKind.String:
                return element.GetString ();
            case JsonValueKind.Number:
                long number;
                return element.TryGetInt64 (out number) ? (object)number : element.GetDouble ();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
            }
        }
    }
}
