/*
 * Turns DataTables into the JSON shapes the handlers send back and parses a JSON object into a
 * dictionary.
 */
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utils.Serialization
{
    /// <summary>
    /// DataTable 转 json
    /// </summary>
    public static class JsonString
    {
        /// <summary>行数组: [{"列":值,...},...]</summary>
        public static string DataTable2MiniAjaxJson(DataTable dt)
        {
            // A null table serializes as an empty array, [].
            return JsonConvert.SerializeObject(dt ?? new DataTable());
        }

        /// <summary>{"type":"success","result":[行...]}</summary>
        public static string DataTable2AjaxJson(DataTable dt)
        {
            return "{\"type\":\"success\",\"result\":" + DataTable2MiniAjaxJson(dt) + "}";
        }
    }

    public static class JSON
    {
        public static Dictionary<string, object> ToDictionary(string json)
        {
            // Throws unless the text is a JSON object; nested objects and arrays stay as JSON.NET
            // tokens in the values.
            return JObject.Parse(json).ToObject<Dictionary<string, object>>();
        }
    }
}
