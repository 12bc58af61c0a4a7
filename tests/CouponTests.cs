/*
 * Checks the coupon endpoints against the coupons that are currently valid. Tests that claim
 * coupons start from a fresh user, so claims made elsewhere don't affect their counts.
 */
namespace Tests;

/// <summary>Coupons: the offer, the user's own, new-user coupons and claiming them.</summary>
public class CouponTests
{
    /// <summary>
    /// Page two answers data as an empty string rather than an array, so it is read with Api.Json
    /// instead of Api.Data.
    /// </summary>
    [Fact]
    public void GetYouhuiquanListOffersCurrentCouponsOnPageOne()
    {
        Assert.Equal(["满100减10", "新人5元"], Api.Data("GetYouhuiquanList", new { userid = "", pageindex = "1" }).Select(c => (string)c["name"]));
        Assert.Equal("", (string)Api.Json("GetYouhuiquanList", new { userid = "", pageindex = "2" })["data"]);
    }

    /// <summary>
    /// The second claim of the same activity returns ActivityHeld (1001) and adds nothing, leaving
    /// exactly one unused coupon.
    /// </summary>
    [Fact]
    public void YouhuiquanGetGivesOneCopy()
    {
        var userid = Api.NewUser();
        Assert.Equal("{\"state\":\"0\"}", Api.Call("YouhuiquanGet", new { userid, activityid = "act1" }));
        Assert.Equal("{\"state\":\"1001\"}", Api.Call("YouhuiquanGet", new { userid, activityid = "act1" }));
        Assert.Equal("满100减10", (string)Assert.Single(Api.Data("GetYouhuiquanListMy", new { userid, usedflag = "0", index = "1" }))["name"]);
        Assert.Empty(Api.Data("GetYouhuiquanListMy", new { userid, usedflag = "1", index = "1" }));
    }

    /// <summary>
    /// Once the user claims the activity that carries the new-user coupon, NOT EXISTS drops that
    /// coupon from the list.
    /// </summary>
    [Fact]
    public void GetYouhuiquanNewerLeavesClaimedCoupons()
    {
        var userid = Api.NewUser();
        Assert.Equal("新人5元", (string)Assert.Single(Api.Data("GetYouhuiquanNewer", new { type = "", userid }))["name"]);
        Api.Call("YouhuiquanGet", new { userid, activityid = "newer" });
        Assert.Empty(Api.Data("GetYouhuiquanNewer", new { type = "", userid }));
    }
}
