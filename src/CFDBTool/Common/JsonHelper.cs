/*
 * Serializes any object to a JSON string with Json.NET's default settings.
 */
using Newtonsoft.Json;

namespace CFDBTool.Common
{
    /// <summary>
    /// JSON 序列化
    /// </summary>
    public static class JsonHelper
    {
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
