/*
 * Serves a shop client over an ASMX web service: product and type lists, product detail, coupons,
 * help pages, addresses, the cart, orders, login, adverts, avatar upload, courier tracking, and
 * WeChat login session and phone-number decryption. Apart from HelloWorld, each web method first
 * compares checkey with the day-dependent value from CheckKey and writes {"state":"1002"} on a
 * mismatch. Otherwise it calls CommonApi and writes JsonHelper's serialization of a ResultInfo
 * carrying "0" and the data straight to the HTTP response, because the methods return void. Most
 * methods also send the 1002 body when the call throws. Shared state is limited to configuration
 * values and CacheManager, which holds courier tracking replies and, keyed by openid, the session
 * keys GetCode stores for GetMobile, so GetCode must run before GetMobile for the same openid.
 * OrderInfoSet also creates the order number when none is given and asks WechatPay for payment
 * data.
 */
using CFBLL.Page;
using CFDBTool.Common;
using CFTool;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;

namespace cmall_api
{
    /// <summary>
    /// OpenAPIV1 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class OpenAPIV1 : System.Web.Services.WebService
    {

        [WebMethod]
        public string HelloWorld()
        {
            return "Hello World";
        }

        #region 全局信息部分
        /// <summary>
        /// 获取类型信息
        /// </summary>
        [WebMethod]
        public void GetProductTypeList(string checkey)
        {
            // This is the pattern most methods below repeat. A wrong checkey gets the 1002 body;
            // otherwise CommonApi's table is wrapped in a ResultInfo with state "0", and any
            // exception becomes the same 1002 body, so the reply does not tell a rejected key from
            // a failed query.
            StringBuilder builder = new StringBuilder();
            // CheckKey is evaluated per request against a key derived from today's month and day,
            // so a checkey built on an earlier day is refused.
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // The columns returned are decided by CommonApi.GetProductTypeList; this
                    // method passes the table through unchanged.
                    DataTable Info = CommonApi.GetProductTypeList();

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }

        /// <summary>
        /// 获取商品列表信息
        /// </summary>
        [WebMethod]
        public void GetProductList(string key, string typecode, string propertycode, string isindex, string pageindex, string checkey)
        {
            // Same key check and error body as GetProductTypeList.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // All five filters are forwarded as raw strings; filtering and paging happen
                    // in CommonApi.GetProductList, and nothing is parsed or validated here.
                    DataTable Info = CommonApi.GetProductList(key, typecode, propertycode, isindex, pageindex);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        #endregion

        #region 商品部分
        /// <summary>
        /// 获取商品详情信息
        /// </summary>
        [WebMethod]
        public void GetProductDetail(string key, string checkey)
        {
            // The requested key is logged before the key check, so rejected calls are recorded
            // too.
            Logging.WriteLog(string.Format("GetProductDetail-{0}", key));
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // The product is looked up by key, and the whole detail table is returned as
                    // one ResultInfo.
                    DataTable Info = CommonApi.GetProductDetail(key);
                    
                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }

        #endregion

        #region 优惠券部分
        /// <summary>
        /// 获取优惠券列表
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="pageindex"></param>
        /// <param name="checkey"></param>
        [WebMethod]
        public void GetYouhuiquanList(string userid, string pageindex, string checkey)
        {
            // Coupon listing is paged by the pageindex string compared as text, not as a number.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Only page "1" reaches the database. Any other pageindex, including null,
                    // "01" or "2", gets state "0" with an empty string instead of a table.
                    if ("1".Equals(pageindex))
                    {
                        DataTable Info = CommonApi.GetYouhuiquanList(userid, pageindex);

                        ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                        HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                    }
                    else
                    {
                        
                        // The data here is a string, not a DataTable, so a client reading later
                        // pages must accept both shapes under the same state "0".
                        ResultInfo<string, string> ri = new ResultInfo<string, string>("0", "");
                        HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                    }
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取我的优惠券
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="usedflag"></param>
        /// <param name="index"></param>
        /// <param name="checkey"></param>
        [WebMethod]
        public void GetYouhuiquanListMy(string userid, string usedflag,string index, string checkey)
        {
            // The three arguments are logged before the key check, so rejected requests are
            // recorded as well.
            Logging.WriteLog(string.Format("OrderInfoSet-{0}-{1}-{2}", userid, usedflag, index));
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // usedflag and index stay strings; their meaning is settled by
                    // CommonApi.GetYouhuiquanListMy.
                    DataTable Info = CommonApi.GetYouhuiquanListMy(userid, usedflag, index);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取新人优惠券
        /// </summary>
        /// <param name="type"></param>
        /// <param name="userid"></param>
        /// <param name="checkey"></param>
        [WebMethod]
        public void GetYouhuiquanNewer(string type,string userid, string checkey)
        {
            // Returns the new-user coupons for a user with the usual key check and 1002 fallback.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // The lookup is made through CommonApi.GetYouhuiquanNewer keyed on userid.
                    DataTable Info = CommonApi.GetYouhuiquanNewer(userid,"");

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取帮助列表
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="checkey"></param>
        [WebMethod]
        public void GetHelpList(string userid, string checkey)
        {
            // Same key check and error body as the other list methods.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Help entries are fetched for userid, and the table is wrapped unchanged.
                    DataTable Info = CommonApi.GetHelpList(userid);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取帮助信息
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="id"></param>
        /// <param name="checkey"></param>
        [WebMethod]
        public void GetHelpInfo(string userid, string id, string checkey)
        {
            // Same key check and error body as GetHelpList.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // One help entry is selected by userid and id; an unmatched id still answers
                    // state "0" with whatever table CommonApi returns.
                    DataTable Info = CommonApi.GetHelpInfo(userid,id);                    
                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }

        /// <summary>
        /// 根据编码获取帮助信息
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="code"></param>
        /// <param name="checkey"></param>
        [WebMethod]
        public void GetHelpInfoBaseCode(string userid, string code, string checkey)
        {
            // Returns a help page chosen by a short public code instead of by id.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                // The code is translated into the stored help title, because the lookup below
                // works by title.
                String title = "";
                // The literal comes first, so a null code compares false instead of throwing.
                // "userservice" selects the user service agreement title and "privatepolice" the
                // privacy policy title; any other code leaves title empty and still runs the
                // query.
                if ("userservice".Equals(code))
                {
                    title = "用户服务协议";
                }
                else if("privatepolice".Equals(code))
                {
                    title = "隐私政策";
                }
                try
                {
                    // Matching is on the title text, so the reply depends on help entries whose
                    // titles equal these literals exactly.
                    DataTable Info = CommonApi.GetHelpInfoBaseTitle(userid, title);
                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        #endregion

        #region 物流
        /// <summary>
        /// The courier account identifier is read from AppSettings once, when the type is
        /// initialized. It is used both as the request's customer field and at the end of the
        /// signature input.
        /// </summary>
        private static string express_customer = ConfigurationManager.AppSettings["express_customer"];
        /// <summary>
        /// The signing key for tracking queries is read once with the field above; it goes into the
        /// MD5 input but is not sent as its own field.
        /// </summary>
        private static string express_key = ConfigurationManager.AppSettings["express_key"];
        /// <summary>
        /// 获取物流信息
        /// </summary>
        [WebMethod]
        public void GetExpressInfo(string ordersn, string express, string expressnum, string userid, string checkey)
        {
            // Unlike most methods, the whole body, key check included, sits inside the try. Any
            // exception ends in an empty body, not the 1002 reply.
            try
            {
                StringBuilder builder = new StringBuilder();
                if (!CheckKey(checkey))
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
                else
                {
                    // Both the courier code and the tracking number are required. Missing either
                    // gives an empty body, with no query and no caching.
                    if (string.IsNullOrEmpty(express) || string.IsNullOrEmpty(expressnum))
                    {
                        HttpContext.Current.Response.Write("");
                        return;
                    }
                    String express_info = "";
                    // The cache key is the pagekey setting, then "express", the courier code and
                    // the number. For example, pagekey "p_", courier "sf" and number "123" give
                    // "p_expresssf123".
                    String key = "express" + express + expressnum;
                    String key_page = ConfigurationManager.AppSettings["pagekey"];
                    // A missing entry and a null value both become an empty string, which sends
                    // the request to the tracking query below.
                    String info = CacheManager.Get((key_page + key))?.ToString() ?? "";
                    if (string.IsNullOrEmpty(info))
                    {
                        // The query parameter object holds the courier code and tracking number.
                        // Its string form is part of the signature, so it must be complete before
                        // the sign is computed.
                        CFTool.Request.QueryTrackParam param = new CFTool.Request.QueryTrackParam
                        {
                            com = express,
                            num = expressnum,
                        };
                        // The sign is SignUtils.GetMD5 over the param's string form, then
                        // express_key, then express_customer, concatenated in that order. Any
                        // other order or content gives a different sign.
                        express_info = ToolCommon.kuaidi100_query(new CFTool.Request.QueryTrackReq
                        {
                            customer = express_customer,
                            sign = CFTool.Request.SignUtils.GetMD5(param.ToString() + express_key + express_customer),
                            param = param,
                        });
                        // The reply is stored exactly as returned, with a lifetime argument of
                        // 7200. Repeat lookups of the same parcel then read the cache instead of
                        // querying again until the entry expires.
                        CacheManager.Insert((key_page + key), express_info, 7200);
                    }
                    else
                    {
                        // A cache hit reuses the stored text unchanged, so cached and fresh
                        // replies look identical to the client.
                        express_info = info;
                    }
                    // The full tracking text is logged whether it came from the cache or from the
                    // query.
                    CFTool.Logging.WriteLog(express_info);
                    // The tracking text is written as received, not wrapped in ResultInfo, so this
                    // endpoint's reply shape differs from most others.
                    HttpContext.Current.Response.Write(express_info);
                }
            }
            catch (Exception e1)
            {
                CFTool.Logging.WriteLog(e1.Message);
                // This failure path logs only the exception message and answers with an empty
                // body.
                HttpContext.Current.Response.Write("");
            }
        }
        #endregion

        #region 地址部分
        /// <summary>
        /// 获取地址列表
        /// </summary>
        [WebMethod]
        public void GetAddressList(string userid, string checkey)
        {
            // Same key check and error body as the other list methods.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Lists every address CommonApi.GetAddressList holds for userid.
                    DataTable Info = CommonApi.GetAddressList(userid);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取地址基本信息
        /// </summary>
        [WebMethod]
        public void GetAddressInfo(string userid,string id, string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // One address is looked up by both userid and id, and the table is returned
                    // unchanged.
                    DataTable Info = CommonApi.GetAddressInfo(userid,id);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 添加地址信息
        /// </summary>
        [WebMethod]
        public void AddressSet(string userid, string id,string name, string mobile, string provincename, string cityname,
            String districtname, string detailad, string option, string checkey)
        {
            // Every address field is logged before the key check, so rejected attempts are
            // recorded too.
            Logging.WriteLog(string.Format("AddressSet-{0}-{1}-{2}-{3}-{4}-{5}-{6}-{7}-{8}", userid, id, name, mobile, provincename, cityname,
            districtname, detailad, option));
            
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // option is forwarded so that CommonApi.AddressSet chooses the operation. The
                    // reply is state "0" whenever that call returns without throwing.
                    int result = CommonApi.AddressSet(userid,id, name, mobile, provincename, cityname,
            districtname, detailad, "", option);
                    ResultInfo<string> ri = new ResultInfo<string>("0");
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 设置默认地址
        /// </summary>
        [WebMethod]
        public void AddressDefaultSet(string userid, string id, string checkey)
        {
            // Same key check and error body as the other address methods.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Marks address id as the user's default in CommonApi; success is signalled
                    // only by the absence of an exception.
                    int result = CommonApi.AddressDefaultSet(userid, id);
                    ResultInfo<string> ri = new ResultInfo<string>("0");
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        #endregion

        #region 购物车部分
        /// <summary>
        /// 添加购物车流信息
        /// </summary>
        [WebMethod]
        public void ShoppingCartSet(string userid, string productid, string num, string state, string option, string checkey)
        {
            // The cart change is logged before the key check.
            Logging.WriteLog(string.Format("ShoppingCartSet-{0}-{1}-{2}-{3}-{4}", userid, productid, num, state,option));
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // num and state stay strings; option tells CommonApi.ShoppingCartSet which
                    // change to apply, and no parsing happens here.
                    int result = CommonApi.ShoppingCartSet(userid, productid, num, state, option);
                    ResultInfo<string> ri = new ResultInfo<string>("0");
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取购物车流信息
        /// </summary>
        [WebMethod]
        public void ShoppingCartList(string userid,string pagecurr,string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // pagecurr selects the page of cart rows; paging is done by
                    // CommonApi.ShoppingCartList.
                    DataTable Info = CommonApi.ShoppingCartList(userid,pagecurr);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        #endregion

        #region 订单部分
        /// <summary>
        /// 添加订单流信息
        /// </summary>
        [WebMethod]
        public void OrderInfoSet(string userid,string openid, string option, string orderentity, string items, string checkey)
        {
            // The key is checked first. Only after it passes are the request fields logged, the
            // order entity and items deserialized, the order saved and payment data requested.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                Logging.WriteLog(string.Format("OrderInfoSet-{0}-{1}-{2}-{3}-{4}", userid, openid, option, orderentity, items));
                // Deserialization runs before the try below, so malformed orderentity or items
                // JSON raises an exception that this method does not turn into a reply.
                CFBLL.Page.OrderMain tempmain = JsonConvert.DeserializeObject<CFBLL.Page.OrderMain>(orderentity);
                // An order without order_sn gets one made from userid and the current UTC file
                // time. For example, userid "42" at file time 133500000000000000 gives
                // "42133500000000000000", and the same value is used as delivery_sn.
                if (string.IsNullOrEmpty(tempmain.order_sn))
                {
                    String order_sn_temp = userid + DateTime.Now.ToFileTimeUtc().ToString();
                    tempmain.delivery_sn = order_sn_temp;
                    tempmain.order_sn = order_sn_temp;
                }
                
                // The order number is logged after generation, so new and existing orders both
                // appear under their final number.
                Logging.WriteLog(string.Format("OrderInfoSet-{0}", tempmain.order_sn));


                List<OrderItem> temps = JsonConvert.DeserializeObject <List<OrderItem> >(items);
                // When the client sends no name, it becomes the first item's spuname, "*" and
                // spuquantity; for example, "Tea" with quantity 2 gives "Tea*2". With no items the
                // name stays empty.
                if (string.IsNullOrEmpty(tempmain.name))
                {
                    if(temps.Count > 0)
                    {
                        tempmain.name =  temps[0].spuname + "*" + temps[0].spuquantity;
                    }
                }
                

                try
                {
                    // The order is saved before payment data is requested, so if saving throws no
                    // payment request is made.
                    int result = CommonApi.OrderInfoSet(userid, option, tempmain, temps);
                    String input = "";
                    
                    if ("add".Equals(option))
                    {
                        // The amount is pay_amount times 100 passed through Convert.ToInt32, which
                        // rounds instead of truncating, so 12.34 gives 1234. The order name is
                        // passed for both text arguments.
                        input = WechatPay.getdata(openid, tempmain.name, tempmain.name, tempmain.order_sn,Convert.ToInt32(tempmain.pay_amount * 100));
                    }
                    else
                    {
                        input = WechatPay.getdata(openid, tempmain.name, tempmain.name, tempmain.order_sn, Convert.ToInt32(tempmain.pay_amount * 100));
                    }                    
                    // The reply carries "0", CommonApi's result, delivery_sn (equal to the
                    // generated number on new orders) and the payment data from WechatPay.
                    ResultInfo<string, int, string, string> ri = new ResultInfo<string, int, string, string>("0", result , tempmain.delivery_sn, input);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    // On failure the raw exception message is written as the whole body, not the
                    // 1002 JSON used elsewhere.
                    HttpContext.Current.Response.Write(ex.Message);
                }
            }

        }
        /// <summary>
        /// 获取订单流信息
        /// </summary>
        [WebMethod]
        public void OrderInfoList(string userid, string status, string pagecurr,string key, string checkey)
        {
            // Order list queries are logged before the key check.
            Logging.WriteLog(string.Format("OrderInfoList-{0}-{1}-{2}-{3}", userid, status, pagecurr, key));
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // status, pagecurr and key pass through to CommonApi.OrderInfoList as strings.
                    DataTable Info = CommonApi.OrderInfoList(userid,status, pagecurr,key);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 设置订单状态
        /// </summary>
        [WebMethod]
        public void OrderStateSet(string userid, string option, string orderentity, string checkey)
        {
            // The raw order entity JSON is logged before the key check.
            Logging.WriteLog(string.Format("OrderStateSet-{0}-{1}-{2}", userid, option, orderentity));
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    
                    // Here deserialization is inside the try, so bad JSON yields the 1002 body.
                    // The same CommonApi.OrderInfoSet used for creation is called with null items,
                    // and option selects the change.
                    OrderMain tempmain = JsonConvert.DeserializeObject<OrderMain>(orderentity);
                    int result = CommonApi.OrderInfoSet(userid, option, tempmain, null);
                    ResultInfo<string> ri = new ResultInfo<string>("0");
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取订单详情信息
        /// </summary>
        [WebMethod]
        public void OrderInfoDetail(string userid, string orderid, string checkey)
        {
            Logging.WriteLog(string.Format("OrderInfoList-{0}-{1}", userid, orderid));
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Two separate queries run, items first and then the order header. Both tables
                    // go into one ResultInfo in that order, and a failure in either gives the 1002
                    // body.
                    DataTable Info_items = CommonApi.OrderInfoDetail(userid, orderid);
                    DataTable Info_main = CommonApi.OrderInfoMain(userid, orderid);

                    ResultInfo<string, DataTable, DataTable> ri = new ResultInfo<string, DataTable, DataTable>("0", Info_items, Info_main);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }

        /// <summary>
        /// 获取公共信息
        /// </summary>
        [WebMethod]
        public void PublicInfoDetail(string userid, string key, string checkey)
        {
            // The lookup is logged before the key check.
            Logging.WriteLog(string.Format("PublicInfoDetail-{0}-{1}", userid, key));
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Public information is fetched by key for userid, and the table is passed
                    // through unchanged.
                    DataTable Info = CommonApi.PublicInfoDetail(userid, key);
                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        #endregion

        #region 用户账户部分
        /// <summary>
        /// 获取用户登录信息
        /// </summary>
        [WebMethod]
        public void LoginWechatGet(String loginkey, string checkey)
        {
            // The login key is logged before the key check.
            Logging.WriteLog("LoginWechatGet-loginkey:" +loginkey);
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Reads the stored login record for loginkey; an unknown key still answers
                    // state "0" with whatever table CommonApi returns.
                    DataTable Info = CommonApi.GetLogin(loginkey);
                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 用户登录
        /// </summary>
        [WebMethod]
        public void LoginWechat(String loginkey,String username,String head, string checkey)
        {
            Logging.WriteLog("LoginWechat-loginkey:" + loginkey + "-username:" + username + "-head:" + head);            
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Login is called with the fixed source "wechat" along with the key, name and
                    // head image. What it creates or updates is decided by CommonApi.Login, and
                    // its table is returned.
                    DataTable Info = CommonApi.Login(loginkey,username,head, "wechat");
                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }

        /// <summary>
        /// Stores the agree value for loginkey and answers state "0" when CommonApi.AgreeSet does
        /// not throw.
        /// </summary>
        [WebMethod]
        public void AgreeSet(String loginkey, String agree,string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    CommonApi.AgreeSet(loginkey, agree);
                    ResultInfo<string> ri = new ResultInfo<string>("0");
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }

        /// <summary>
        /// 获取广告图片
        /// </summary>
        [WebMethod]
        public void GetAdImg(string userid, string type,string checkey)
        {
            // Same key check and error body as the other methods.
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // The advert is chosen by type, and only the first row's img column is used.
                    // Every "../.." is removed and the site base address is prepended, so
                    // "../../upload/a.jpg" contributes "/upload/a.jpg".
                    DataTable Info = CommonApi.GetAdImg(type);
                    String url = "";
                    // A null or empty table leaves url empty, still under state "0".
                    if(Info != null &&Info.Rows.Count > 0)
                    {
                        url = "https://www.mallsite.example/" + (Info.Rows[0]["img"]?.ToString() ?? "").Replace("../..", "");
                    }                    
                    // ImageResultInfo is used instead of ResultInfo, so this reply's JSON layout
                    // is whatever that type defines.
                    ImageResultInfo<string, string> ri = new ImageResultInfo<string, string>("0", url);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }

        /// <summary>
        /// 上传头像图片
        /// </summary>
        [WebMethod]
        public void GetHeadImg(string loginkey,string head, string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {                    
                    // base64ToImg is given the base64 image and loginkey and returns the URL that
                    // is sent back.
                    string resulturl = ToolCommon.base64ToImg(head, loginkey);
                    // The current time is appended as ?v=HHmmss; for example, 14:05:09 gives
                    // "?v=140509". A repeat upload to the same path therefore yields a different
                    // address string.
                    ResultInfo<string, string> ri = new ResultInfo<string, string>("0", (resulturl+"?v="+System.DateTime.Now.ToString("HHmmss")));
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        #endregion

        #region 活动部分
        /// <summary>
        /// 获取广告图片列表
        /// </summary>
        [WebMethod]
        public void AdList(string userid, string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Lists the advert entries CommonApi.AdList returns for userid.
                    DataTable Info = CommonApi.AdList(userid);

                    ResultInfo<string, DataTable> ri = new ResultInfo<string, DataTable>("0", Info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        /// <summary>
        /// 获取优惠券
        /// </summary>
        [WebMethod]
        public void YouhuiquanGet(string userid,string activityid, string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // ActivitySet's result, converted to a string, becomes the state field itself,
                    // so the client reads the outcome of claiming the coupon from state instead of
                    // a fixed "0".
                    String info = CommonApi.ActivitySet(userid, activityid).ToString() ?? "";
                    ResultInfo<string> ri = new ResultInfo<string>(info);
                    HttpContext.Current.Response.Write(JsonHelper.ToJson(ri));
                }
                catch (Exception ex)
                {
                    builder = new StringBuilder();
                    builder.Append("{\"state\":\"1002\"}");
                    HttpContext.Current.Response.Write(builder.ToString());
                }
            }

        }
        #endregion

        #region 外部接口

        /// <summary>
        /// Exchanges a client login code for the session JSON, caches its session_key for
        /// GetMobile, and returns the JSON to the client without that key.
        /// </summary>
        [WebMethod(Description = "获取OPENID")]
        public void GetCode(string json_code,string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                // The code is logged only after the key check passes.
                Logging.WriteLog(string.Format("GetCode-{0}", json_code));
                try
                {
                    // The jscode2session request is built on the wechat_api setting, with
                    // json_code appended as the js_code parameter.
                    string url = ConfigurationManager.AppSettings["wechat_api"] + "/sns/jscode2session?appid=YOUR_APP_ID&secret=YOUR_APP_SECRET&js_code=" + json_code + "&grant_type=authorization_code";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

                    req.Method = "GET";
                    req.ContentType = "text/html;charset=utf-8";
                    // GetResponse throws on connection failures and on HTTP error statuses, so
                    // both land in the catch below.
                    HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                    Stream stream = response.GetResponseStream();
                    StreamReader readStream = new StreamReader(stream, Encoding.UTF8);
                    string str = readStream.ReadToEnd();
                    readStream.Close();
                    stream.Close();

                    // The body is parsed only to read openid and session_key. A reply without
                    // session_key caches nothing but is still written back after the regex step.
                    JToken session = JToken.Parse(str);
                    if (session["session_key"] != null)
                    {
                        // The session_key is stored under the openid with a lifetime argument of
                        // 7200. GetMobile looks it up by that openid, so its call must follow this
                        // one within that lifetime.
                        CacheManager.Insert(session["openid"].ToString(), session["session_key"].ToString(), 7200);
                    }
                    // The "session_key":"…", pair is removed from the raw text before logging and
                    // replying. The pattern needs the trailing comma, so it matches only when
                    // another field follows the key.
                    string session_key_pattern = "\"session_key\":\"[^\"]*\",";
                    string resultstr = Regex.Replace(str, session_key_pattern, "");
                    Logging.WriteLog(string.Format("GetCode-{0}", resultstr));
                    HttpContext.Current.Response.Write(resultstr);
                }
                catch (Exception ex)
                {
                    // Failures are only logged; nothing is written to the response here.
                    Logging.WriteLog(string.Format("GetCode-{0}", ex.Message));
                }
                
            }
        }

        [WebMethod(Description = "电话号码解密")]
        public void GetMobile(string encryptedData,string iv,string openid,string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
            }
            else
            {
                try
                {
                    // Reads the session_key that GetCode cached for this openid; a null cache
                    // entry becomes an empty string.
                    string session_key = CacheManager.Get(openid)?.ToString() ?? "";
                    Logging.WriteLog("encryptedData-" + encryptedData);
                    Logging.WriteLog("iv-" + iv);
                    Logging.WriteLog("openid-" + openid);

                    // encryptedData, iv and the session key all arrive base64-encoded; an invalid
                    // string makes FromBase64String throw into the catch.
                    byte[] encryptedBytes = Convert.FromBase64String(encryptedData);
                    // RijndaelManaged with its default 128-bit block size is AES. It is set to CBC
                    // mode with PKCS7 padding, using the decoded session key and iv.
                    var aesDecryptoService = new RijndaelManaged();
                    aesDecryptoService.Key = Convert.FromBase64String(session_key);
                    aesDecryptoService.IV = Convert.FromBase64String(iv);
                    aesDecryptoService.Mode = CipherMode.CBC;
                    aesDecryptoService.Padding = PaddingMode.PKCS7;
                    var transform = aesDecryptoService.CreateDecryptor();
                    // TransformFinalBlock decrypts the whole buffer at once and strips the
                    // padding. A wrong key or IV usually shows up as a padding exception thrown
                    // here.
                    byte[] decipherByte = transform.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

                    // The bytes are decoded with Encoding.Default, the process's default code
                    // page, and then parsed as JSON. phoneNumber is read dynamically, so a missing
                    // field gives null rather than an exception.
                    string s = Encoding.Default.GetString(decipherByte);
                    dynamic result = JToken.Parse(s);
                    string phoneNumber = result.phoneNumber;
                    // Only the bare phone number text is written, with no JSON wrapper or state
                    // field.
                    HttpContext.Current.Response.Write(phoneNumber);
                }
                catch (Exception ex)
                {
                    Logging.WriteLog("mobile-" + ex.Message);
                    HttpContext.Current.Response.Write("");
                }

            }
        }
        /// <summary>
        /// Public but not marked [WebMethod], so it can be called from code but is not a service
        /// operation. After the key check it sends a GET to url and returns the body read as UTF-8.
        /// </summary>
        public String GetInfo(String url, string checkey)
        {
            StringBuilder builder = new StringBuilder();
            if (!CheckKey(checkey))
            {
                builder = new StringBuilder();
                builder.Append("{\"state\":\"1002\"}");
                HttpContext.Current.Response.Write(builder.ToString());
                // A bad key both writes the 1002 body to the current response and returns an empty
                // string to the caller.
                return "";
            }
            else
            {
                String returninfo = "";

                // new Uri throws on a relative or malformed url, and GetResponse throws on HTTP
                // errors. Neither is caught here, so both reach the caller.
                System.Uri Url = new System.Uri(url);


                System.Net.WebRequest WebReq = System.Net.WebRequest.Create(Url);

                System.Net.WebResponse Resp = WebReq.GetResponse();

                System.IO.Stream Stream = Resp.GetResponseStream();

                System.IO.StreamReader sr = new System.IO.StreamReader(Stream, Encoding.UTF8);

                returninfo = sr.ReadToEnd();

                return returninfo;
            }
        }
        #endregion

        /// <summary>
        /// The expected key is the checkkey setting followed by the server's local month and day
        /// without zero padding: month 7, day 3 gives suffix "73", and month 12, day 25 gives
        /// "1225". The comparison is exact and case-sensitive, a null value never matches, and the
        /// key changes at local midnight.
        /// </summary>
        private bool CheckKey(String value)
        {
            String checkkey = ConfigurationManager.AppSettings["checkkey"] + System.DateTime.Now.Month.ToString() + System.DateTime.Now.Day.ToString();
            if (checkkey.Equals(value))
            {
                return true;
            }
            return false;
        }
    }
}
