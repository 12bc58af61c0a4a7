/*
 * Serves the mini-program's data needs as one static class of MySQL queries run through DbHelper:
 * catalogue, help and ad lookups, user sign-in, addresses, cart, orders and coupons. The @pN
 * placeholders are filled from the trailing arguments in order, so an argument's position in the
 * call decides which placeholder it fills. Every paged list goes through Offset, which turns a
 * page string into a LIMIT offset of ten rows. Optional filters treat an empty string as "any".
 * Address, cart and order reads and updates match on userid as well as the row key. OrderInfoSet
 * is the only method that groups several writes in one transaction.
 */
using CFDBTool.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;

namespace CFBLL.Page
{
    /// <summary>
    /// 小程序接口的业务与数据访问; 列表每页 10 条, 页码从 1 开始
    /// </summary>
    public static class CommonApi
    {
        /// <summary>
        /// 优惠券已领取时 ActivitySet 的返回码
        /// </summary>
        public const int ActivityHeld = 1001;

        /// <summary>
        /// Turns a 1-based page string into the row offset for LIMIT offset, 10. Page "1" gives 0
        /// and page "3" gives 20. Convert.ToInt32 throws FormatException on text that is not a
        /// number.
        /// </summary>
        private static int Offset(string page)
        {
            return (Convert.ToInt32(page) - 1) * 10;
        }

        #region 商品
        public static DataTable GetProductTypeList()
        {
            return DbHelper.Query("SELECT * FROM product_type ORDER BY sort, id");
        }

        public static DataTable GetProductList(string key, string typecode, string propertycode, string isindex, string pageindex)
        {
            // Each optional filter is switched off by an empty string. The key is matched as a
            // substring, so an empty key matches every name. Example: key "绿茶" with page "2" skips
            // the first 10 matches in sort, id order.
            return DbHelper.Query("SELECT * FROM product WHERE name LIKE CONCAT('%', @p0, '%') AND (@p1 = '' OR typecode = @p1)"
                + " AND (@p2 = '' OR propertycode = @p2) AND (@p3 = '' OR isindex = @p3) ORDER BY sort, id LIMIT @p4, 10",
                key, typecode, propertycode, isindex, Offset(pageindex));
        }

        public static DataTable GetProductDetail(string key)
        {
            return DbHelper.Query("SELECT * FROM product WHERE id = @p0", key);
        }
        #endregion

        #region 帮助, 公共信息, 广告
        public static DataTable GetHelpList(string userid)
        {
            return DbHelper.Query("SELECT id, title FROM help ORDER BY sort, id");
        }

        public static DataTable GetHelpInfo(string userid, string id)
        {
            return DbHelper.Query("SELECT * FROM help WHERE id = @p0", id);
        }

        public static DataTable GetHelpInfoBaseTitle(string userid, string title)
        {
            return DbHelper.Query("SELECT * FROM help WHERE title = @p0", title);
        }

        public static DataTable PublicInfoDetail(string userid, string key)
        {
            return DbHelper.Query("SELECT * FROM public_info WHERE infokey = @p0", key);
        }

        public static DataTable GetAdImg(string type)
        {
            // Ads of one type in display order, with id breaking ties in sort.
            return DbHelper.Query("SELECT * FROM ad WHERE type = @p0 ORDER BY sort, id", type);
        }

        public static DataTable AdList(string userid)
        {
            return DbHelper.Query("SELECT * FROM ad ORDER BY sort, id");
        }
        #endregion

        #region 用户
        public static DataTable GetLogin(string loginkey)
        {
            return DbHelper.Query("SELECT * FROM user WHERE loginkey = @p0", loginkey);
        }

        /// <summary>
        /// 首次登录创建用户, 之后更新昵称和头像
        /// </summary>
        public static DataTable Login(string loginkey, string username, string head, string logintype)
        {
            // MySQL's ON DUPLICATE KEY UPDATE makes the first call insert the row. A later call
            // that clashes with an existing unique key, as a repeated loginkey does in the tests,
            // only refreshes username and head and leaves logintype and id as they were.
            DbHelper.Execute("INSERT INTO user (loginkey, username, head, logintype) VALUES (@p0, @p1, @p2, @p3)"
                + " ON DUPLICATE KEY UPDATE username = @p1, head = @p2", loginkey, username, head, logintype);
            // Reads the row back by loginkey, so the caller gets the stored id and columns whether
            // the row was inserted or updated.
            return GetLogin(loginkey);
        }

        public static int AgreeSet(string loginkey, string agree)
        {
            // Returns the number of affected rows; no user with this loginkey gives 0.
            return DbHelper.Execute("UPDATE user SET agree = @p1 WHERE loginkey = @p0", loginkey, agree);
        }
        #endregion

        #region 地址
        public static DataTable GetAddressList(string userid)
        {
            // isdefault DESC puts the default address first in the list.
            return DbHelper.Query("SELECT * FROM address WHERE userid = @p0 ORDER BY isdefault DESC, id", userid);
        }

        public static DataTable GetAddressInfo(string userid, string id)
        {
            return DbHelper.Query("SELECT * FROM address WHERE userid = @p0 AND id = @p1", userid, id);
        }

        /// <summary>
        /// option: add 新增, edit 修改, delete 删除; 返回改动的行数
        /// </summary>
        public static int AddressSet(string userid, string id, string name, string mobile, string provincename, string cityname,
            string districtname, string detailad, string remark, string option)
        {
            // An option other than the three known values writes nothing and falls through to
            // return 0.
            switch (option)
            {
                case "add":
                    // id is passed to hold the @p1 position, so the remaining values keep the same
                    // @p2 to @p8 positions as in the edit statement.
                    return DbHelper.Execute("INSERT INTO address (userid, name, mobile, provincename, cityname, districtname, detailad, remark)"
                        + " VALUES (@p0, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", userid, id, name, mobile, provincename, cityname, districtname, detailad, remark);
                case "edit":
                    // Matching on both userid and id means an id owned by another user changes no
                    // row, and the method returns 0.
                    return DbHelper.Execute("UPDATE address SET name = @p2, mobile = @p3, provincename = @p4, cityname = @p5, districtname = @p6,"
                        + " detailad = @p7, remark = @p8 WHERE userid = @p0 AND id = @p1", userid, id, name, mobile, provincename, cityname, districtname, detailad, remark);
                case "delete":
                    return DbHelper.Execute("DELETE FROM address WHERE userid = @p0 AND id = @p1", userid, id);
            }
            return 0;
        }

        public static int AddressDefaultSet(string userid, string id)
        {
            // (id = @p1) evaluates to 1 for the chosen row and to 0 for every other row of the
            // user. One statement therefore sets the new default and clears the old one. An id the
            // user does not own leaves all of that user's addresses at 0.
            return DbHelper.Execute("UPDATE address SET isdefault = (id = @p1) WHERE userid = @p0", userid, id);
        }
        #endregion

        #region 购物车
        /// <summary>
        /// option: add 加入 (已有则加数量), edit 改数量和选中状态, delete 删除
        /// </summary>
        public static int ShoppingCartSet(string userid, string productid, string num, string state, string option)
        {
            switch (option)
            {
                case "add":
                    // When the row clashes on a unique key, the quantity is added to the existing
                    // one: 2 then 3 gives 5. The state of an existing line is left unchanged.
                    return DbHelper.Execute("INSERT INTO shopping_cart (userid, productid, num, state) VALUES (@p0, @p1, @p2, @p3)"
                        + " ON DUPLICATE KEY UPDATE num = num + @p2", userid, productid, num, state);
                case "edit":
                    // Unlike add, edit writes num as an absolute value.
                    return DbHelper.Execute("UPDATE shopping_cart SET num = @p2, state = @p3 WHERE userid = @p0 AND productid = @p1", userid, productid, num, state);
                case "delete":
                    return DbHelper.Execute("DELETE FROM shopping_cart WHERE userid = @p0 AND productid = @p1", userid, productid);
            }
            return 0;
        }

        public static DataTable ShoppingCartList(string userid, string pagecurr)
        {
            // The inner join drops cart lines whose product row is missing. name, price and img
            // come from the product table, not the cart.
            return DbHelper.Query("SELECT c.*, p.name, p.price, p.img FROM shopping_cart c JOIN product p ON p.id = c.productid"
                + " WHERE c.userid = @p0 ORDER BY c.id LIMIT @p1, 10", userid, Offset(pagecurr));
        }
        #endregion

        #region 订单
        /// <summary>
        /// option add: 保存未付款 (status 0) 的订单和商品, 返回订单 id; 其他: 设置该用户此 order_sn 订单的状态, 返回改动的行数
        /// </summary>
        public static int OrderInfoSet(string userid, string option, OrderMain main, List<OrderItem> items)
        {
            // Any option other than "add" only updates status, found by userid and order_sn. items
            // is not read on this path.
            if (!"add".Equals(option))
            {
                return DbHelper.Execute("UPDATE order_main SET status = @p2 WHERE userid = @p0 AND order_sn = @p1", userid, main.order_sn, main.status);
            }
            // The main row and its items are inserted inside one TransactionScope, so they succeed
            // or fail together. If any insert throws, Complete is skipped, and disposing the scope
            // also rolls back the order_main row.
            using (TransactionScope scope = new TransactionScope())
            {
                // The INSERT and SELECT LAST_INSERT_ID() run as one batch, so Scalar returns the
                // new order's id, which then links each order_item row. status is always written
                // as 0, whatever main.status holds.
                int id = Convert.ToInt32(DbHelper.Scalar("INSERT INTO order_main (userid, order_sn, delivery_sn, name, pay_amount, status, receiver_name,"
                    + " receiver_mobile, receiver_address) VALUES (@p0, @p1, @p2, @p3, @p4, 0, @p5, @p6, @p7); SELECT LAST_INSERT_ID()",
                    userid, main.order_sn, main.delivery_sn, main.name, main.pay_amount, main.receiver_name, main.receiver_mobile, main.receiver_address));
                foreach (OrderItem item in items)
                {
                    DbHelper.Execute("INSERT INTO order_item (orderid, productid, spuname, spuquantity, price) VALUES (@p0, @p1, @p2, @p3, @p4)",
                        id, item.productid, item.spuname, item.spuquantity, item.price);
                }
                scope.Complete();
                return id;
            }
        }

        public static DataTable OrderInfoList(string userid, string status, string pagecurr, string key)
        {
            // status '' keeps every status. key is matched as a substring of order_sn or name, so
            // an empty key keeps every order. Orders are sorted newest first by id.
            return DbHelper.Query("SELECT * FROM order_main WHERE userid = @p0 AND (@p1 = '' OR status = @p1)"
                + " AND (order_sn LIKE CONCAT('%', @p3, '%') OR name LIKE CONCAT('%', @p3, '%')) ORDER BY id DESC LIMIT @p2, 10",
                userid, status, Offset(pagecurr), key);
        }

        public static DataTable OrderInfoDetail(string userid, string orderid)
        {
            // Joining to order_main and filtering on m.userid returns no items when the order
            // belongs to another user.
            return DbHelper.Query("SELECT i.* FROM order_item i JOIN order_main m ON m.id = i.orderid WHERE m.userid = @p0 AND m.id = @p1 ORDER BY i.id", userid, orderid);
        }

        public static DataTable OrderInfoMain(string userid, string orderid)
        {
            return DbHelper.Query("SELECT * FROM order_main WHERE userid = @p0 AND id = @p1", userid, orderid);
        }
        #endregion

        #region 优惠券
        public static DataTable GetYouhuiquanList(string userid, string pageindex)
        {
            // Lists only coupons whose begintime to endtime window contains the database's current
            // time.
            return DbHelper.Query("SELECT * FROM youhuiquan WHERE NOW() BETWEEN begintime AND endtime ORDER BY id");
        }

        public static DataTable GetYouhuiquanListMy(string userid, string usedflag, string index)
        {
            // Lists the user's coupons that have the given usedflag, each joined to its coupon
            // details, ten per page.
            return DbHelper.Query("SELECT y.*, u.usedflag FROM user_youhuiquan u JOIN youhuiquan y ON y.id = u.youhuiquanid"
                + " WHERE u.userid = @p0 AND u.usedflag = @p1 ORDER BY u.id LIMIT @p2, 10", userid, usedflag, Offset(index));
        }

        /// <summary>
        /// 用户还没有的新人优惠券
        /// </summary>
        public static DataTable GetYouhuiquanNewer(string userid, string type)
        {
            // NOT EXISTS drops any new-user coupon this user already holds, however it was
            // obtained.
            return DbHelper.Query("SELECT * FROM youhuiquan y WHERE isnewer = 1 AND NOW() BETWEEN begintime AND endtime"
                + " AND NOT EXISTS (SELECT 1 FROM user_youhuiquan u WHERE u.userid = @p0 AND u.youhuiquanid = y.id) ORDER BY id", userid);
        }

        /// <summary>
        /// 领取活动的优惠券: 返回 0; 已领取过则不再发放, 返回 ActivityHeld
        /// </summary>
        public static int ActivitySet(string userid, string activityid)
        {
            // Counts the user's coupons that come from this activity; any count above zero means
            // the activity has already been claimed.
            object held = DbHelper.Scalar("SELECT COUNT(*) FROM user_youhuiquan u JOIN youhuiquan y ON y.id = u.youhuiquanid"
                + " WHERE u.userid = @p0 AND y.activityid = @p1", userid, activityid);
            if (Convert.ToInt32(held) > 0)
            {
                return ActivityHeld;
            }
            // INSERT ... SELECT gives the user one row for each coupon tied to the activity. An
            // activity with no coupons inserts nothing and still returns 0.
            DbHelper.Execute("INSERT INTO user_youhuiquan (userid, youhuiquanid) SELECT @p0, id FROM youhuiquan WHERE activityid = @p1", userid, activityid);
            return 0;
        }
        #endregion
    }
}
