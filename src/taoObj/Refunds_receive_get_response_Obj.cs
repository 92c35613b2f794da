/*
 * Reply of taobao.refunds.receive.get, read as refunds_receive_get_response.refunds.refund: a list
 * of refunds with ids, statuses, amounts and names as text, two times and a goods-return flag.
 */
using System;
using System.Collections.Generic;

namespace SiteCore.taoObj
{
    /// <summary>
    /// taobao.refunds.receive.get 返回
    /// </summary>
    public class Refunds_receive_get_response_Obj
    {
        public Response refunds_receive_get_response { get; set; }

        public class Response
        {
            public Refunds refunds { get; set; }
        }

        public class Refunds
        {
            public List<Refund> refund { get; set; }
        }

        public class Refund
        {
            public string refund_id { get; set; }
            public string tid { get; set; }
            public string oid { get; set; }
            /// <summary>
            /// created and modified are non-nullable DateTime, so one that the reply omits stays
            /// DateTime.MinValue rather than null.
            /// </summary>
            public DateTime created { get; set; }
            public DateTime modified { get; set; }
            public string status { get; set; }
            public string order_status { get; set; }
            public string good_status { get; set; }
            public string payment { get; set; }
            public string refund_fee { get; set; }
            public string total_fee { get; set; }
            public string refund_phase { get; set; }
            public string reason { get; set; }
            public string desc { get; set; }
            public string buyer_nick { get; set; }
            public string seller_nick { get; set; }
            /// <summary>
            /// has_good_return stays false when absent, which reads the same as an explicit false.
            /// </summary>
            public bool has_good_return { get; set; }
        }
    }
}
