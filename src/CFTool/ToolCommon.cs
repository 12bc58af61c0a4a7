/*
 * Two request helpers. One decodes a base64 image, optionally a data: URL, into a PNG file under
 * upload/head and returns its absolute URL built from the current request's host. The other posts
 * a kuaidi100 tracking query as a form to the URL in appSettings and returns the response body
 * decoded as UTF-8.
 */
using CFTool.Request;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace CFTool
{
    /// <summary>
    /// 公共工具
    /// </summary>
    public static class ToolCommon
    {
        /// <summary>
        /// base64 图片保存到站点的 upload/head 目录, 返回其地址
        /// </summary>
        public static string base64ToImg(string base64, string name)
        {
            int comma = base64.IndexOf(',');
            // Only text starting with "data:" loses its header up to the first comma, so
            // "data:image/png;base64,iVBO" keeps "iVBO"; invalid base64 throws FormatException.
            byte[] bytes = Convert.FromBase64String(base64.StartsWith("data:") ? base64.Substring(comma + 1) : base64);
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "upload", "head");
            // GetFileName drops any directory part of name, so the file stays in upload/head; .png
            // is added whatever the bytes are, and an existing file is overwritten.
            string file = Path.GetFileName(name) + ".png";
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, file), bytes);
            return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + "/upload/head/" + file;
        }

        /// <summary>
        /// 快递100 实时查询: 表单提交 customer, sign, param
        /// </summary>
        public static string kuaidi100_query(QueryTrackReq req)
        {
            using (WebClient client = new WebClient())
            {
                // param is the JSON text of QueryTrackParam, the same text the sign is expected to
                // cover.
                NameValueCollection form = new NameValueCollection
                {
                    { "customer", req.customer },
                    { "sign", req.sign },
                    { "param", req.param.ToString() },
                };
                // An HTTP error status raises a WebException instead of returning a body.
                return Encoding.UTF8.GetString(client.UploadValues(ConfigurationManager.AppSettings["kuaidi100_url"], form));
            }
        }
    }
}
