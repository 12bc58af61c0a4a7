/*
 * Runs the catalogue, help, ad and account endpoints end to end against the running site through
 * Api, and compares the results with the rows the database is expected to hold. Each call posts a
 * form. Api.Data also asserts that state is "0" before it returns the data array. The account
 * tests make a fresh loginkey, so each run starts from a new user.
 */
namespace Tests;

/// <summary>Catalogue, help, public information, ads and the account jobs.</summary>
public class CatalogTests
{
    [Fact]
    public void HelloWorld() => Assert.Contains("Hello World", Api.Call("HelloWorld", new { }));

    /// <summary>
    /// The form's own checkey wins over the day's key because Api adds its key only when that field
    /// is missing. The site answers state 1002 with no data.
    /// </summary>
    [Fact]
    public void WrongCheckKeyIsRefused() => Assert.Equal("{\"state\":\"1002\"}", Api.Call("GetProductTypeList", new { checkey = "wrong" }));

    [Fact]
    public void GetProductTypeList() => Assert.Equal(["fruit", "tea"], Api.Data("GetProductTypeList", new { }).Select(t => (string)t["typecode"]));

    /// <summary>
    /// Eleven products contain the key, so page one returns ten. Page two's offset of 10 leaves
    /// only the eleventh.
    /// </summary>
    [Fact]
    public void GetProductList()
    {
        var first = Api.Data("GetProductList", new { key = "绿茶", typecode = "", propertycode = "", isindex = "", pageindex = "1" });
        Assert.Equal(10, first.Count);
        var second = Api.Data("GetProductList", new { key = "绿茶", typecode = "", propertycode = "", isindex = "", pageindex = "2" });
        Assert.Equal("绿茶11", (string)Assert.Single(second)["name"]);
    }

    /// <summary>
    /// Each filter on its own narrows the list to one known product, and an empty string disables a
    /// filter. Combining a key with a type it does not match gives an empty page.
    /// </summary>
    [Fact]
    public void GetProductListFilters()
    {
        Assert.Equal(1, (int)Assert.Single(Api.Data("GetProductList", new { key = "", typecode = "fruit", propertycode = "", isindex = "", pageindex = "1" }))["id"]);
        Assert.Equal(12, (int)Assert.Single(Api.Data("GetProductList", new { key = "", typecode = "", propertycode = "old", isindex = "", pageindex = "1" }))["id"]);
        Assert.Equal(1, (int)Assert.Single(Api.Data("GetProductList", new { key = "", typecode = "", propertycode = "", isindex = "1", pageindex = "1" }))["id"]);
        Assert.Empty(Api.Data("GetProductList", new { key = "苹果", typecode = "tea", propertycode = "", isindex = "", pageindex = "1" }));
    }

    [Fact]
    public void GetProductDetail() => Assert.Equal("红富士苹果", (string)Api.Data("GetProductDetail", new { key = "1" })[0]["name"]);

    [Fact]
    public void GetHelpListAndInfo()
    {
        Assert.Equal(3, Api.Data("GetHelpList", new { userid = "" }).Count);
        Assert.Equal("七天无理由", (string)Api.Data("GetHelpInfo", new { userid = "", id = "3" })[0]["content"]);
    }

    /// <summary>
    /// The endpoint takes a code rather than a title. Both known codes resolve to their help text,
    /// and an unknown code gives an empty data array with state 0.
    /// </summary>
    [Fact]
    public void GetHelpInfoBaseCode()
    {
        Assert.Equal("服务条款", (string)Api.Data("GetHelpInfoBaseCode", new { userid = "", code = "userservice" })[0]["content"]);
        Assert.Equal("隐私条款", (string)Api.Data("GetHelpInfoBaseCode", new { userid = "", code = "privatepolice" })[0]["content"]);
        Assert.Empty(Api.Data("GetHelpInfoBaseCode", new { userid = "", code = "unknown" }));
    }

    [Fact]
    public void PublicInfoDetail() => Assert.Equal("400-000-0000", (string)Api.Data("PublicInfoDetail", new { userid = "", key = "servicephone" })[0]["content"]);

    /// <summary>
    /// GetAdImg answers with an absolute url built from the stored path. AdList returns the img
    /// column as stored, relative and in sort order.
    /// </summary>
    [Fact]
    public void GetAdImgAndAdList()
    {
        var ad = Api.Json("GetAdImg", new { userid = "", type = "index" });
        Assert.Equal("0", (string)ad["state"]);
        Assert.StartsWith("https://www.mallsite.example/", (string)ad["url"]);
        Assert.EndsWith("/upload/ad1.png", (string)ad["url"]);
        Assert.Equal(["../../upload/ad1.png", "../../upload/ad2.png", "../../upload/ad3.png"], Api.Data("AdList", new { userid = "" }).Select(a => (string)a["img"]));
    }

    /// <summary>
    /// The second sign-in with the same loginkey keeps the row id and replaces username and head,
    /// as Login's insert-or-update does.
    /// </summary>
    [Fact]
    public void LoginWechatCreatesThenUpdates()
    {
        var loginkey = Guid.NewGuid().ToString("N");
        var created = Api.Data("LoginWechat", new { loginkey, username = "张三", head = "h1" })[0];
        Assert.Equal("wechat", (string)created["logintype"]);
        var updated = Api.Data("LoginWechat", new { loginkey, username = "李四", head = "h2" })[0];
        Assert.Equal((int)created["id"], (int)updated["id"]);
        var row = Assert.Single(Api.Data("LoginWechatGet", new { loginkey }));
        Assert.Equal("李四", (string)row["username"]);
        Assert.Equal("h2", (string)row["head"]);
    }

    /// <summary>
    /// The user is created first because AgreeSet only updates an existing row.
    /// </summary>
    [Fact]
    public void AgreeSet()
    {
        var loginkey = Guid.NewGuid().ToString("N");
        Api.Data("LoginWechat", new { loginkey, username = "u", head = "" });
        Assert.Equal("0", (string)Api.Json("AgreeSet", new { loginkey, agree = "1" })["state"]);
        Assert.Equal("1", (string)Api.Data("LoginWechatGet", new { loginkey })[0]["agree"]);
    }

    /// <summary>
    /// The head field is a base64 data URL. The site stores the decoded bytes under upload/head,
    /// named after the loginkey, and fetching the returned url must give back the same bytes.
    /// </summary>
    [Fact]
    public void GetHeadImgStoresTheImage()
    {
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var answer = Api.Json("GetHeadImg", new { loginkey = "head1", head = "data:image/png;base64," + Convert.ToBase64String(image) });
        var url = (string)answer["data"];
        Assert.Contains("/upload/head/head1.png", url);
        Assert.Equal(image, new HttpClient().GetByteArrayAsync(url).Result);
    }
}
