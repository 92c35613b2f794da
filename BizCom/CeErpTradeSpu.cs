/*
 * Maps SPU records holding the SPU id, the trade it came from, a creation time, a sync flag and a
 * message text. It adds a lookup by SPU id.
 */
using System;
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 商品 SPU (同步到数据平台) (表 CE_ErpTradeSpu)
    /// </summary>
    [ActiveRecord("CE_ErpTradeSpu")]
    public class CeErpTradeSpu : ComBase<CeErpTradeSpu>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("spuId")]
        public string spuId { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        [Property("createTime")]
        public DateTime? createTime { get; set; }
        [Property("isSync")]
        public bool isSync { get; set; }
        [Property("message")]
        public string message { get; set; }

        /// <summary>按 SPU 号取, 无则 null</summary>
        public static CeErpTradeSpu GetBySpuId(string spuId)
        {
            // Only spuId is matched, so if the same SPU is stored for several trades, only the
            // first row FindFirst yields is returned.
            return FindFirst(Restrictions.Eq("spuId", spuId));
        }
    }
}
