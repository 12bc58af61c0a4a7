/*
 * Exercises addresses, the cart and orders end to end, each test with a fresh user from
 * Api.NewUser. Fixed rows of user 101 (address 100 and order SN-OTHER) check that another user's
 * calls neither return nor change them. Order creation goes through the local payment service, and
 * the test recomputes the payment signature to check how the site signs it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Tests;

/// <summary>Addresses, the shopping cart and orders with WeChat Pay (through the stand-in of stubs/).</summary>
public class OrderTests
{
    /// <summary>
    /// Builds an AddressSet form in which only userid, id, name and option vary; id is empty when
    /// adding.
    /// </summary>
    static object Address(string userid, string id, string name, string option) =>
        new { userid, id, name, mobile = "13800000000", provincename = "上海市", cityname = "上海市", districtname = "浦东新区", detailad = "世纪大道1号", option };

    [Fact]
    public void AddressSetAddEditDelete()
    {
        var userid = Api.NewUser();
        Assert.Equal("0", (string)Api.Json("AddressSet", Address(userid, "", "家", "add"))["state"]);
        var id = Assert.Single(Api.Data("GetAddressList", new { userid }))["id"].ToString();
        Api.Call("AddressSet", Address(userid, id, "公司", "edit"));
        Assert.Equal("公司", (string)Assert.Single(Api.Data("GetAddressInfo", new { userid, id }))["name"]);
        Api.Call("AddressSet", Address(userid, id, "", "delete"));
        Assert.Empty(Api.Data("GetAddressList", new { userid }));
    }

    /// <summary>
    /// Makes the second address the default, then the first. Each time, the chosen address is
    /// listed first and exactly one address has isdefault 1. User 101's default address 100 stays
    /// the default throughout.
    /// </summary>
    [Fact]
    public void AddressDefaultSetKeepsOneDefault()
    {
        var userid = Api.NewUser();
        Api.Call("AddressSet", Address(userid, "", "一", "add"));
        Api.Call("AddressSet", Address(userid, "", "二", "add"));
        var ids = Api.Data("GetAddressList", new { userid }).Select(a => a["id"].ToString()).ToList();
        foreach (var id in new[] { ids[1], ids[0] })
        {
            Assert.Equal("0", (string)Api.Json("AddressDefaultSet", new { userid, id })["state"]);
            var list = Api.Data("GetAddressList", new { userid });
            Assert.Equal(id, list[0]["id"].ToString());
            Assert.Equal(1, list.Sum(a => (int)a["isdefault"]));
        }
        Assert.Equal(1, (int)Api.Data("GetAddressInfo", new { userid = "101", id = "100" })[0]["isdefault"]);
    }

    /// <summary>
    /// Edit matches on userid and id together, so user 101's address 100 keeps its name.
    /// </summary>
    [Fact]
    public void AnotherUsersAddressIsNotReturnedOrChanged()
    {
        var userid = Api.NewUser();
        Assert.Empty(Api.Data("GetAddressInfo", new { userid, id = "100" }));
        Api.Call("AddressSet", Address(userid, "100", "改", "edit"));
        Assert.Equal("别人", (string)Api.Data("GetAddressInfo", new { userid = "101", id = "100" })[0]["name"]);
    }

    /// <summary>
    /// Two adds of product 1 sum to 5 through the upsert. Edit then sets the quantity outright, and
    /// delete empties the cart. The price comes from the joined product row.
    /// </summary>
    [Fact]
    public void ShoppingCartSetAndList()
    {
        var userid = Api.NewUser();
        Assert.Equal("0", (string)Api.Json("ShoppingCartSet", new { userid, productid = "1", num = "2", state = "1", option = "add" })["state"]);
        Api.Call("ShoppingCartSet", new { userid, productid = "1", num = "3", state = "1", option = "add" });
        var line = Assert.Single(Api.Data("ShoppingCartList", new { userid, pagecurr = "1" }));
        Assert.Equal(5, (int)line["num"]);
        Assert.Equal("红富士苹果", (string)line["name"]);
        Assert.Equal(6.25m, (decimal)line["price"]);
        Api.Call("ShoppingCartSet", new { userid, productid = "1", num = "1", state = "0", option = "edit" });
        line = Assert.Single(Api.Data("ShoppingCartList", new { userid, pagecurr = "1" }));
        Assert.Equal(1, (int)line["num"]);
        Assert.Equal("0", (string)line["state"]);
        Api.Call("ShoppingCartSet", new { userid, productid = "1", num = "", state = "", option = "delete" });
        Assert.Empty(Api.Data("ShoppingCartList", new { userid, pagecurr = "1" }));
    }

    /// <summary>
    /// orderentity and items are sent as JSON strings; pay_amount 12.50 equals two items at 6.25.
    /// </summary>
    static JsonNode AddOrder(string userid) => Api.Json("OrderInfoSet", new
    {
        userid,
        openid = "o-test",
        option = "add",
        orderentity = "{\"pay_amount\":\"12.50\",\"receiver_name\":\"张三\",\"receiver_mobile\":\"13800000000\",\"receiver_address\":\"上海\"}",
        items = "[{\"productid\":1,\"spuname\":\"红富士苹果\",\"spuquantity\":2,\"price\":6.25}]",
    });

    /// <summary>
    /// data is the new order id, data2 its order_sn, and data3 the JSON of the payment parameters.
    /// package starts with the prepay_id that the payment service builds from "wx" plus
    /// out_trade_no, so out_trade_no must be the order_sn. paySign is the upper-case hex MD5 of the
    /// other fields, sorted by ordinal key and joined as key=value with &amp;, followed by
    /// &amp;key= and the merchant key.
    /// </summary>
    [Fact]
    public void OrderInfoSetStoresTheOrderAndAnswersThePayment()
    {
        var userid = Api.NewUser();
        var answer = AddOrder(userid);
        Assert.Equal("0", (string)answer["state"]);
        var pay = JsonNode.Parse((string)answer["data3"]).AsObject();
        Assert.StartsWith("prepay_id=wx" + (string)answer["data2"], (string)pay["package"]);
        var text = string.Join("&", pay.Where(p => p.Key != "paySign").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text + "&key=YOUR_MCH_KEY"))), (string)pay["paySign"]);

        var orderid = answer["data"].ToString();
        // OrderInfoDetail returns the items as data and the main row as data2. The main row's name
        // is built as product name*quantity.
        var main = Assert.Single(Api.Json("OrderInfoDetail", new { userid, orderid })["data2"].AsArray());
        Assert.Equal(0, (int)main["status"]);
        Assert.Equal("红富士苹果*2", (string)main["name"]);
        Assert.Equal("张三", (string)main["receiver_name"]);
        Assert.Equal(6.25m, (decimal)Assert.Single(Api.Data("OrderInfoDetail", new { userid, orderid }))["price"]);

        // an item that cannot be stored (no spuname) leaves no order behind
        Api.Call("OrderInfoSet", new { userid, openid = "o-test", option = "add", orderentity = "{\"pay_amount\":\"1\"}",
            items = "[{\"productid\":1,\"spuname\":\"红富士苹果\",\"spuquantity\":1,\"price\":1},{\"productid\":2,\"spuquantity\":1,\"price\":0}]" });
        // Complete was never reached, so the order_main row inserted before the failing item was
        // rolled back as well.
        Assert.Single(Api.Data("OrderInfoList", new { userid, status = "", pagecurr = "1", key = "" }));
    }

    /// <summary>
    /// first holds the first order's id and second holds the second order's order_sn. After the
    /// second order is cancelled to status 4, it is listed first as the newest. Status "0" keeps
    /// only the first order, and key matches order_sn as a substring.
    /// </summary>
    [Fact]
    public void OrderInfoListFiltersNewestFirst()
    {
        var userid = Api.NewUser();
        var first = AddOrder(userid)["data"].ToString();
        var second = AddOrder(userid)["data2"].ToString();
        Api.Call("OrderStateSet", new { userid, option = "cancel", orderentity = "{\"order_sn\":\"" + second + "\",\"status\":4}" });
        var all = Api.Data("OrderInfoList", new { userid, status = "", pagecurr = "1", key = "" });
        Assert.Equal(second, (string)all[0]["order_sn"]);
        Assert.Equal(first, all[1]["id"].ToString());
        Assert.Equal(first, Assert.Single(Api.Data("OrderInfoList", new { userid, status = "0", pagecurr = "1", key = "" }))["id"].ToString());
        Assert.Equal(second, (string)Assert.Single(Api.Data("OrderInfoList", new { userid, status = "", pagecurr = "1", key = second }))["order_sn"]);
    }

    /// <summary>
    /// Cancelling another user's order_sn still answers state 0 but updates no row, so user 101's
    /// order keeps status 0. Asking for order 100's detail as the new user gives an empty main
    /// part.
    /// </summary>
    [Fact]
    public void OrderStateSetReachesOnlyTheUsersOwnOrder()
    {
        var userid = Api.NewUser();
        Assert.Equal("0", (string)Api.Json("OrderStateSet", new { userid, option = "cancel", orderentity = "{\"order_sn\":\"SN-OTHER\",\"status\":4}" })["state"]);
        Assert.Equal(0, (int)Api.Data("OrderInfoList", new { userid = "101", status = "", pagecurr = "1", key = "SN-OTHER" })[0]["status"]);
        Assert.Empty(Api.Data("OrderInfoList", new { userid, status = "", pagecurr = "1", key = "SN-OTHER" }));
        var detail = Api.Json("OrderInfoDetail", new { userid, orderid = "100" });
        Assert.Empty(detail["data2"].AsArray());
    }
}
