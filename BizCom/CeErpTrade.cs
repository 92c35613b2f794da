/*
 * Maps a Taobao trade row keyed by the trade tid itself, with quantity, amounts, timestamps, buyer
 * and receiver details, memos, flags and an order type. No methods are defined here, and the key
 * is never generated, so every new row needs its tid filled in first.
 */
using System;
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 淘宝交易 (表 CE_ErpTrade), 主键为淘宝 tid
    /// </summary>
    [ActiveRecord("CE_ErpTrade")]
    public class CeErpTrade : ComBase<CeErpTrade>
    {
        /// <summary>
        /// Assigned keys leave key generation to the caller, so tid must be set before Create or
        /// Save.
        /// </summary>
        [PrimaryKey(PrimaryKeyType.Assigned, "tid")]
        public string tid { get; set; }
        [Property("num")]
        public double num { get; set; }
        [Property("status")]
        public string status { get; set; }
        [Property("type")]
        public string type { get; set; }
        [Property("price")]
        public double price { get; set; }
        [Property("discount_fee")]
        public double discount_fee { get; set; }
        [Property("total_fee")]
        public double total_fee { get; set; }
        [Property("adjust_fee")]
        public double adjust_fee { get; set; }
        [Property("payment")]
        public double payment { get; set; }
        /// <summary>
        /// All time fields are nullable, so a missing time stays null in the column instead of
        /// becoming a default DateTime.
        /// </summary>
        [Property("created")]
        public DateTime? created { get; set; }
        [Property("pay_time")]
        public DateTime? pay_time { get; set; }
        [Property("modified")]
        public DateTime? modified { get; set; }
        [Property("end_time")]
        public DateTime? end_time { get; set; }
        [Property("consign_time")]
        public DateTime? consign_time { get; set; }
        [Property("delivery_time")]
        public DateTime? delivery_time { get; set; }
        [Property("create_time")]
        public DateTime? create_time { get; set; }
        /// <summary>
        /// buyer_nick, buyer_id and seller_nick use the same column names as the customer table,
        /// where a buyer is looked up per shop by these values.
        /// </summary>
        [Property("buyer_nick")]
        public string buyer_nick { get; set; }
        [Property("buyer_id")]
        public string buyer_id { get; set; }
        [Property("seller_nick")]
        public string seller_nick { get; set; }
        [Property("posCode")]
        public string posCode { get; set; }
        [Property("receiver_name")]
        public string receiver_name { get; set; }
        [Property("receiver_state")]
        public string receiver_state { get; set; }
        [Property("receiver_city")]
        public string receiver_city { get; set; }
        [Property("receiver_town")]
        public string receiver_town { get; set; }
        [Property("receiver_district")]
        public string receiver_district { get; set; }
        [Property("receiver_address")]
        public string receiver_address { get; set; }
        [Property("receiver_mobile")]
        public string receiver_mobile { get; set; }
        [Property("receiver_phone")]
        public string receiver_phone { get; set; }
        [Property("buyer_message")]
        public string buyer_message { get; set; }
        [Property("buyer_memo")]
        public string buyer_memo { get; set; }
        /// <summary>卖家备注; 新单也按长度比较, 故默认空串</summary>
        [Property("seller_memo")]
        public string seller_memo { get; set; } = "";
        [Property("seller_flag")]
        public int seller_flag { get; set; }
        [Property("IsNew")]
        public bool IsNew { get; set; }
        /// <summary>订单类型 (20: 补差价)</summary>
        [Property("orderType")]
        public int orderType { get; set; }
    }
}
