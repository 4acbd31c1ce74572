// Stand-in of the host platform's JSON types: a dictionary and a list that read and write JSON text.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
        public static JSONObject Parse(string json)
        {
            // Dates stay the text they were sent as.
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return (JSONObject)FromToken(JToken.ReadFrom(reader));
            }
        }

        /// <summary>Objects become JSONObject, arrays JSONArray, values their plain .NET value.</summary>
        internal static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = new JSONObject();
                    foreach (var property in (JObject)token) obj[property.Key] = FromToken(property.Value);
                    return obj;
                case JTokenType.Array:
                    var array = new JSONArray();
                    foreach (var item in (JArray)token) array.Add(FromToken(item));
                    return array;
                case JTokenType.Null:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        public object Get(string key)
        {
            return this.TryGetValue(key, out var value) ? value : null;
        }

        public T GetValue<T>(string key, T defaultValue)
        {
            var value = this.Get(key);
            if (value == null) return defaultValue;
            if (value is T typed) return typed;
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public JSONObject GetJSONObject(string key)
        {
            return this.Get(key) as JSONObject;
        }

        public string GetString(string key)
        {
            return Convert.ToString(this.Get(key));
        }

        public string ToJSONString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class JSONArray : List<object>
    {
        public JSONArray()
        {
        }

        public JSONArray(IEnumerable<object> items) : base(items)
        {
        }

        public string GetString(int index)
        {
            return Convert.ToString(this[index]);
        }

        public string ToJSONString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public T ConvertToObject<T>()
        {
            return JArray.FromObject(this).ToObject<T>();
        }
    }
}
