/*
 * Reply of taobao.trade.fullinfo.get, read as trade_fullinfo_get_response.trade: one trade with
 * its amounts, times, parties, receiver address and memos, and its order lines under orders.order.
 * The property names repeat the reply's snake_case keys, so renaming one stops it matching its
 * key.
 */
using System;
using System.Collections.Generic;

namespace SiteCore.taoObj
{
    /// <summary>
    /// taobao.trade.fullinfo.get 返回
    /// </summary>
    public class Trade_fullinfo_get_response_Obj
    {
        public Response trade_fullinfo_get_response { get; set; }

        public class Response
        {
            public Trade trade { get; set; }
        }

        public class Trade
        {
            public string tid { get; set; }
            /// <summary>
            /// num is a long here and on Order, while money fields such as price and payment stay
            /// text.
            /// </summary>
            public long num { get; set; }
            public string status { get; set; }
            public string type { get; set; }
            public string price { get; set; }
            public string discount_fee { get; set; }
            public string total_fee { get; set; }
            public string adjust_fee { get; set; }
            public string payment { get; set; }
            /// <summary>
            /// The six times are non-nullable DateTime; one that the reply leaves out stays
            /// DateTime.MinValue, so check for that before comparing or printing.
            /// </summary>
            public DateTime created { get; set; }
            public DateTime pay_time { get; set; }
            public DateTime modified { get; set; }
            public DateTime end_time { get; set; }
            public DateTime consign_time { get; set; }
            public DateTime delivery_time { get; set; }
            public string buyer_nick { get; set; }
            public string seller_nick { get; set; }
            public string receiver_name { get; set; }
            public string receiver_state { get; set; }
            public string receiver_city { get; set; }
            public string receiver_town { get; set; }
            public string receiver_district { get; set; }
            public string receiver_address { get; set; }
            public string receiver_mobile { get; set; }
            public string receiver_phone { get; set; }
            public string buyer_message { get; set; }
            public string buyer_memo { get; set; }
            public string seller_memo { get; set; }
            /// <summary>
            /// orders wraps the list in one more object to match the reply's nesting, and either
            /// level stays null when absent.
            /// </summary>
            public Orders orders { get; set; }
        }

        public class Orders
        {
            public List<Order> order { get; set; }
        }

        public class Order
        {
            public string oid { get; set; }
            public long num { get; set; }
            public string price { get; set; }
            public string payment { get; set; }
            public string adjust_fee { get; set; }
            /// <summary>
            /// Each line keeps its own status and refund_status, separate from the trade's status.
            /// </summary>
            public string refund_status { get; set; }
            public string status { get; set; }
            public string title { get; set; }
            public string pic_path { get; set; }
            public string sku_id { get; set; }
            public string sku_properties_name { get; set; }
        }
    }
}
