/*
 * Places a WeChat Pay JSAPI unified order and turns the reply into what a mini-program passes to
 * wx.requestPayment. getdata builds the order fields, signs them with Sign, posts them as XML to
 * the configured URL and reads prepay_id from the XML reply. It then builds and signs a second set
 * of fields around that prepay_id and returns them as JSON. App id, merchant id and signing key
 * are read once from appSettings into static fields.
 */
using CFTool.Request;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace CFTool
{
    /// <summary>
    /// 微信支付 JSAPI 统一下单; 商户参数与下单地址来自 Web.config
    /// </summary>
    public static class WechatPay
    {
        private static string appid = ConfigurationManager.AppSettings["wxpay_appid"];
        private static string mch_id = ConfigurationManager.AppSettings["wxpay_mch_id"];
        private static string key = ConfigurationManager.AppSettings["wxpay_key"];

        /// <summary>
        /// 签名: 非空参数按名字排序, 拼成 k=v&amp;..., 加 &amp;key=商户密钥, MD5 大写
        /// </summary>
        private static string Sign(IDictionary<string, string> data)
        {
            // Example: {b="2", a="1", c=""} gives "a=1&b=2"; Ordinal sorting compares raw
            // characters, so upper case sorts before lower case.
            string text = string.Join("&", data.Where(p => !string.IsNullOrEmpty(p.Value)).OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            return SignUtils.GetMD5(text + "&key=" + key);
        }

        /// <summary>
        /// 统一下单, 返回小程序 wx.requestPayment 所需的 JSON
        /// </summary>
        public static string getdata(string openid, string body, string detail, string out_trade_no, int total_fee)
        {
            // An empty detail is left out of the signature by Sign but is still sent as an empty
            // element.
            Dictionary<string, string> order = new Dictionary<string, string>
            {
                { "appid", appid },
                { "mch_id", mch_id },
                { "nonce_str", Guid.NewGuid().ToString("N") },
                { "body", body },
                { "detail", detail },
                { "out_trade_no", out_trade_no },
                { "total_fee", total_fee.ToString() },
                { "spbill_create_ip", HttpContext.Current.Request.UserHostAddress },
                { "notify_url", ConfigurationManager.AppSettings["wxpay_notify_url"] },
                { "trade_type", "JSAPI" },
                { "openid", openid },
            };
            // sign is added only after signing, so it is never part of its own input.
            order["sign"] = Sign(order);
            // Each pair becomes a child element, as in <xml><appid>…</appid>…</xml>, and XElement
            // escapes special characters in the values.
            XElement xml = new XElement("xml", order.Select(p => new XElement(p.Key, p.Value)));
            string answer;
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                answer = client.UploadString(ConfigurationManager.AppSettings["wxpay_unifiedorder_url"], xml.ToString());
            }
            XElement result = XElement.Parse(answer);
            string prepay_id = (string)result.Element("prepay_id");
            // A missing or empty prepay_id counts as failure; the exception carries return_msg, or
            // the whole reply if that element is absent.
            if (string.IsNullOrEmpty(prepay_id))
            {
                throw new Exception((string)result.Element("return_msg") ?? answer);
            }
            // Signed with the same key and MD5 but over these camel-case names, with a new nonce
            // and the current Unix time in seconds.
            Dictionary<string, string> pay = new Dictionary<string, string>
            {
                { "appId", appid },
                { "timeStamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                { "nonceStr", Guid.NewGuid().ToString("N") },
                { "package", "prepay_id=" + prepay_id },
                { "signType", "MD5" },
            };
            pay["paySign"] = Sign(pay);
            // The JSON holds appId, timeStamp, nonceStr, package, signType and paySign.
            return JsonConvert.SerializeObject(pay);
        }
    }
}
