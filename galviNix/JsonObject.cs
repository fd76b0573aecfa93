/*
 * Parses JSON text into a dictionary once, then serves string members by key or writes the whole
 * dictionary back as JSON.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace galviNix
{
    /// <summary>
    /// A JSON object read from text with JavaScriptSerializer.
    /// </summary>
    public class JsonObject
    {
        private readonly Dictionary<string, object> values;

        public JsonObject(string json)
        {
            values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        public string ToJson()
        {
            return new JavaScriptSerializer().Serialize(values);
        }

        public bool TryGetString(string key, out string value)
        {
            object item;
            // A missing key and a non-string member, such as a number or a nested object, both
            // give null and false.
            value = values.TryGetValue(key, out item) ? item as string : null;
            return value != null;
        }
    }
}
