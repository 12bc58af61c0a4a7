global using Xunit;
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>
/// Calls the running site as the mini-program does: a form post to /OpenAPIV1.asmx/&lt;Method&gt; with the day's checkey.
/// </summary>
static class Api
{
    static readonly HttpClient http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/OpenAPIV1.asmx/") };

    /// <summary>
    /// Month and day are appended without padding, so 5 March gives suffix "35". 1 November and 11
    /// January both give "111".
    /// </summary>
    public static string CheckKey => "YOUR_CHECK_KEY" + DateTime.Now.Month + DateTime.Now.Day;

    public static string Call(string method, object form)
    {
        // A null property is sent as an empty string.
        var fields = form.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(form)?.ToString() ?? "");
        // TryAdd keeps a checkey the form already carries, so a wrong key can be sent.
        fields.TryAdd("checkey", CheckKey);
        var response = http.PostAsync(method, new FormUrlEncodedContent(fields)).Result;
        return response.Content.ReadAsStringAsync().Result;
    }

    public static JsonNode Json(string method, object form) => JsonNode.Parse(Call(method, form));

    /// <summary>The data of a ResultInfo answer whose state is "0".</summary>
    public static JsonArray Data(string method, object form)
    {
        var answer = Json(method, form);
        // Checking state first makes a failing call report its state, rather than a null data.
        Assert.Equal("0", (string)answer["state"]);
        return answer["data"].AsArray();
    }

    /// <summary>A new user, signed in through LoginWechat: its id.</summary>
    public static string NewUser() => Data("LoginWechat", new { loginkey = Guid.NewGuid().ToString("N"), username = "u", head = "" })[0]["id"].ToString();
}
