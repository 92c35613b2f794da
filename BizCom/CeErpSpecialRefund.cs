/*
 * Maps stored refund messages: the order number in refoid, the raw message in refxml and a replay
 * flag. The lookup returns only rows whose flag is still 0.
 */
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 先于交易到达的退款消息, 交易建好后重放 (表 CE_ErpSpecialRefund)
    /// </summary>
    [ActiveRecord("CE_ErpSpecialRefund")]
    public class CeErpSpecialRefund : ComBase<CeErpSpecialRefund>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("refoid")]
        public string refoid { get; set; }
        [Property("refxml")]
        public string refxml { get; set; }
        /// <summary>1: 已重放</summary>
        [Property("whethernotify")]
        public int whethernotify { get; set; }

        /// <summary>交易还未重放的退款消息, 无则 null</summary>
        public static CeErpSpecialRefund GetByTid(string tid)
        {
            // Once a row's whethernotify is set to 1 it no longer matches, so the next pending row
            // for the same tid, if any, is returned instead.
            return FindFirst(Restrictions.Eq("refoid", tid), Restrictions.Eq("whethernotify", 0));
        }
    }
}
