/*
 * Covers parcel tracking and WeChat sign-in through the local services in stubs, which answer by
 * fixed rules.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>Parcel tracking through kuaidi100 and WeChat sign-in, through the stand-ins of stubs/.</summary>
public class OutsideTests
{
    /// <summary>
    /// A known parcel's fields come back as the tracking service sent them. An unknown number
    /// passes the service's returnCode 500 through, and an empty express company gives an empty
    /// body.
    /// </summary>
    [Fact]
    public void GetExpressInfo()
    {
        var known = Api.Json("GetExpressInfo", new { ordersn = "", express = "yuantong", expressnum = "YT1234567890", userid = "" });
        Assert.Equal("3", (string)known["state"]);
        Assert.Equal("客户已签收", (string)known["data"][0]["context"]);
        var unknown = Api.Json("GetExpressInfo", new { ordersn = "", express = "yuantong", expressnum = "NOPE", userid = "" });
        Assert.Equal("500", (string)unknown["returnCode"]);
        Assert.Equal("", Api.Call("GetExpressInfo", new { ordersn = "", express = "", expressnum = "YT1234567890", userid = "" }));
    }

    /// <summary>
    /// The sign-in service sets openid to "o" plus the code and session_key to MD5 of the code. The
    /// test therefore encrypts the phone data with AES-CBC under that 16-byte key. GetMobile finds
    /// the session key by openid, and an openid that never signed in gives an empty answer.
    /// </summary>
    [Fact]
    public void GetCodeThenGetMobile()
    {
        var code = Guid.NewGuid().ToString("N");
        Assert.Equal("{\"openid\":\"o" + code + "\"}", Api.Call("GetCode", new { json_code = code }));

        using var aes = Aes.Create();
        aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(code));
        var data = aes.EncryptCbc(Encoding.UTF8.GetBytes("{\"phoneNumber\":\"13812345678\",\"countryCode\":\"86\"}"), aes.IV);
        var form = new { encryptedData = Convert.ToBase64String(data), iv = Convert.ToBase64String(aes.IV), openid = "o" + code };
        Assert.Equal("13812345678", Api.Call("GetMobile", form));
        Assert.Equal("", Api.Call("GetMobile", new { form.encryptedData, form.iv, openid = "never" }));
    }
}
