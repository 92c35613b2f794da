/*
 * Maps refund records: refund id, trade tid and item oid, times, status texts, amounts held as
 * strings, reason and description, buyer and seller, and a part-refund flag. The describe property
 * has no mapping and only forwards to refundDesc, so a value set through either name lands in the
 * same column. GetByTid finds a refund for a trade, and GetByTidAndReId narrows the match to one
 * refund id.
 */
using System;
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 退款单 (表 CE_ErpTradeRefund)
    /// </summary>
    [ActiveRecord("CE_ErpTradeRefund")]
    public class CeErpTradeRefund : ComBase<CeErpTradeRefund>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("refund_id")]
        public string refund_id { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        [Property("oid")]
        public string oid { get; set; }
        [Property("created")]
        public DateTime? created { get; set; }
        [Property("modified")]
        public DateTime? modified { get; set; }
        [Property("status")]
        public string status { get; set; }
        [Property("order_status")]
        public string order_status { get; set; }
        [Property("good_status")]
        public string good_status { get; set; }
        /// <summary>
        /// payment, refund_fee and total_fee are stored as text, so they must be parsed before any
        /// sum or comparison.
        /// </summary>
        [Property("payment")]
        public string payment { get; set; }
        [Property("refund_fee")]
        public string refund_fee { get; set; }
        [Property("total_fee")]
        public string total_fee { get; set; }
        [Property("refund_phase")]
        public string refund_phase { get; set; }
        [Property("reason")]
        public string reason { get; set; }
        [Property("refundDesc")]
        public string refundDesc { get; set; }
        /// <summary>同 refundDesc (淘宝退款接口的 desc)</summary>
        public string describe { get { return refundDesc; } set { refundDesc = value; } }
        [Property("buyer_nick")]
        public string buyer_nick { get; set; }
        [Property("buyer_id")]
        public string buyer_id { get; set; }
        [Property("seller_nick")]
        public string seller_nick { get; set; }
        [Property("has_good_return")]
        public bool has_good_return { get; set; }
        [Property("RefundState")]
        public int RefundState { get; set; }
        /// <summary>1: 部分退款</summary>
        [Property("IsPartRefund")]
        public int IsPartRefund { get; set; }

        /// <summary>交易的退款单, 无则 null</summary>
        public static CeErpTradeRefund GetByTid(string tid)
        {
            // A trade with several refunds yields only one of them here. When the refund id is
            // known, GetByTidAndReId picks the exact one.
            return FindFirst(Restrictions.Eq("tid", tid));
        }

        /// <summary>交易的某张退款单, 无则 null</summary>
        public static CeErpTradeRefund GetByTidAndReId(string tid, string refundId)
        {
            return FindFirst(Restrictions.Eq("tid", tid), Restrictions.Eq("refund_id", refundId));
        }
    }
}
