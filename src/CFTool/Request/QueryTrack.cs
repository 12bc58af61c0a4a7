/*
 * Request shapes for the kuaidi100 real-time tracking query, plus an MD5 helper. QueryTrackParam's
 * ToString yields the JSON text that ToolCommon.kuaidi100_query posts as param, while customer and
 * sign are filled in by the caller.
 */
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace CFTool.Request
{
    /// <summary>
    /// 快递100 实时查询参数: 其 JSON 既是签名的内容也是提交的 param
    /// </summary>
    public class QueryTrackParam
    {
        public string com { get; set; }
        public string num { get; set; }

        public override string ToString()
        {
            // Yields text such as {"com":"x","num":"y"}; the signed text and the posted param must
            // be this same string, or the signature won't match.
            return JsonConvert.SerializeObject(this);
        }
    }

    public class QueryTrackReq
    {
        public string customer { get; set; }
        public string sign { get; set; }
        public QueryTrackParam param { get; set; }
    }

    public static class SignUtils
    {
        /// <summary>
        /// UTF-8 文本的 MD5, 大写十六进制
        /// </summary>
        public static string GetMD5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder builder = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    // X2 writes two upper-case hex digits per byte, so the 16-byte hash always
                    // gives 32 characters.
                    builder.Append(b.ToString("X2"));
                }
                return builder.ToString();
            }
        }
    }
}
