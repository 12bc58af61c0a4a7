/*
 * Two plain data shapes for an order: OrderMain holds its order and delivery numbers, name, paid
 * amount, status and receiver details, and OrderItem holds one product line with its id, name,
 * quantity and unit price.
 */
namespace CFBLL.Page
{
    /// <summary>
    /// 订单主信息 (小程序以 JSON 提交)
    /// </summary>
    public class OrderMain
    {
        public string order_sn { get; set; }
        public string delivery_sn { get; set; }
        public string name { get; set; }
        public decimal pay_amount { get; set; }
        /// <summary>
        /// status is a bare int, and no meaning for its values is defined here.
        /// </summary>
        public int status { get; set; }
        public string receiver_name { get; set; }
        public string receiver_mobile { get; set; }
        public string receiver_address { get; set; }
    }

    /// <summary>
    /// 订单商品
    /// </summary>
    public class OrderItem
    {
        public int productid { get; set; }
        public string spuname { get; set; }
        public int spuquantity { get; set; }
        public decimal price { get; set; }
    }
}
