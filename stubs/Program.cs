// Stand-ins for the outside HTTP APIs that the site calls, on http://127.0.0.1:8090 (Web.config points at them):
// - POST /pay/unifiedorder: WeChat Pay's JSAPI unified order (a billing service: a plain stand-in). A request that
//   carries every field the site sends gets return_code and result_code SUCCESS and prepay_id "wx" + out_trade_no +
//   nonce_str; one that lacks a field gets return_code FAIL and a message. It never marks an order paid.
// - POST /poll/query.do: kuaidi100's real-time query. The sign must be upper-case MD5(param + key + customer) with the
//   customer and key of Web.config (express_customer, express_key); parcels come from kuaidi100.json beside this file.
// - GET /sns/jscode2session: WeChat's sign-in (a plain stand-in). Rule: session_key = Base64(MD5(UTF-8 js_code)),
//   openid = "o" + js_code; an empty js_code gets WeChat's error 40029.
// Usage: dotnet stubs.dll <path of Web.config> <path of kuaidi100.json>
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var settings = XElement.Load(args[0]).Element("appSettings").Elements("add")
    .ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
var parcels = JsonNode.Parse(File.ReadAllText(args[1])).AsArray();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();

string[] payFields = { "appid", "mch_id", "nonce_str", "body", "detail", "out_trade_no", "total_fee", "spbill_create_ip", "notify_url", "trade_type", "openid", "sign" };
app.MapPost("/pay/unifiedorder", async (HttpRequest request) =>
{
    var order = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    var missing = payFields.FirstOrDefault(f => string.IsNullOrEmpty((string)order.Element(f)));
    var answer = missing != null
        ? new XElement("xml", new XElement("return_code", "FAIL"), new XElement("return_msg", missing + " is missing"))
        : new XElement("xml", new XElement("return_code", "SUCCESS"), new XElement("return_msg", "OK"),
            new XElement("result_code", "SUCCESS"), new XElement("trade_type", "JSAPI"),
            new XElement("prepay_id", "wx" + (string)order.Element("out_trade_no") + (string)order.Element("nonce_str")));
    return Results.Text(answer.ToString(), "text/xml");
});

app.MapPost("/poll/query.do", (HttpRequest request) =>
{
    var form = request.Form;
    string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(form["param"] + settings["express_key"] + settings["express_customer"])));
    if (form["customer"] != settings["express_customer"] || form["sign"] != sign)
    {
        return Results.Json(new { result = false, returnCode = "503", message = "验证签名失败" });
    }
    var param = JsonNode.Parse(form["param"].ToString());
    var parcel = parcels.FirstOrDefault(p => (string)p["com"] == (string)param["com"] && (string)p["nu"] == (string)param["num"]);
    if (parcel == null)
    {
        return Results.Json(new { result = false, returnCode = "500", message = "查询无结果，请隔段时间再查" });
    }
    var answer = parcel.DeepClone().AsObject();
    answer["message"] = "ok";
    answer["status"] = "200";
    return Results.Text(answer.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "application/json");
});

app.MapGet("/sns/jscode2session", (string js_code) => string.IsNullOrEmpty(js_code)
    ? Results.Json(new { errcode = 40029, errmsg = "invalid code" })
    : Results.Text("{\"session_key\":\"" + Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(js_code))) + "\",\"openid\":\"o" + js_code + "\"}", "application/json"));

app.Run("http://127.0.0.1:8090");
