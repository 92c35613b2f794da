/*
 * Shape of a TMC order message, built on TradeContent<TLine>, which holds the order fields shared
 * with the order-detail reply and takes its line type as a parameter. Content closes it over
 * LinesItem, and Api_trade_fullinfo_get_response_Obj derives from both again, so a field added to
 * TradeContent or LinesItem appears in both shapes at once.
 */
using System.Collections.Generic;

namespace SiteCore.taoObj
{
    /// <summary>
    /// TMC 订单消息(S_TaoBaoTmc2.message)
    /// </summary>
    public class Api_tmc_trade_info_Obj
    {
        public Content content { get; set; }

        public class Content : TradeContent<LinesItem>
        {
        }

        public class LinesItem
        {
            public string refOlId { get; set; }
            public string refSkuId { get; set; }
            public string refSpuId { get; set; }
            public string refundStatus { get; set; }
            public string title { get; set; }
            public string standards { get; set; }
            public string picUrl { get; set; }
            public string price { get; set; }
            public string totalFee { get; set; }
            /// <summary>
            /// num is the line's only numeric field; price and totalFee stay text.
            /// </summary>
            public int num { get; set; }
        }
    }

    /// <summary>
    /// 订单内容: TMC 消息与订单详情接口共用的字段
    /// </summary>
    public class TradeContent<TLine>
    {
        public string refOid { get; set; }
        public string refType { get; set; }
        public string status { get; set; }
        public string posCode { get; set; }
        /// <summary>
        /// flag is the only integer among the order fields; amounts and times are kept as the text
        /// received.
        /// </summary>
        public int flag { get; set; }
        public string totalPrice { get; set; }
        public string discountFee { get; set; }
        public string totalFee { get; set; }
        public string payment { get; set; }
        public string orderTime { get; set; }
        public string payTime { get; set; }
        public string modifyTime { get; set; }
        public string finishTime { get; set; }
        public string shippingTime { get; set; }
        public string openSellerNick { get; set; }
        public string openBuyerNick { get; set; }
        public string openBuyerId { get; set; }
        public string receiverState { get; set; }
        public string receiverCity { get; set; }
        public string receiverTown { get; set; }
        public string receiverDistrict { get; set; }
        public string buyerMemo { get; set; }
        public string sellerMemo { get; set; }
        /// <summary>
        /// lines is null, not empty, when the message carries no lines.
        /// </summary>
        public List<TLine> lines { get; set; }
    }
}
