/*
 * Shape of a TMC refund message: content carries the order id, statuses, times, fees and buyer
 * text, and lines lists each line's refund status. Every scalar is a string, times and fees
 * included, so nothing here parses them, and lines stays null when the message has none.
 */
using System.Collections.Generic;

namespace SiteCore.taoObj
{
    /// <summary>
    /// TMC 退款消息
    /// </summary>
    public class Api_tmc_refund_info_Obj
    {
        public Content content { get; set; }

        public class Content
        {
            public string refOid { get; set; }
            public string refAid { get; set; }
            public string status { get; set; }
            public string orderStatus { get; set; }
            public string createTime { get; set; }
            public string updateTime { get; set; }
            public string refundFee { get; set; }
            public string totalFee { get; set; }
            public string openBuyerNick { get; set; }
            public string reason { get; set; }
            public string desc { get; set; }
            public List<Lines> lines { get; set; }
        }

        public class Lines
        {
            public string refOlId { get; set; }
            public string refundStatus { get; set; }
        }
    }
}
