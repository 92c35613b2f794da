using System;
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 订单进度流水 (进销存等系统按状态取) (表 CE_ErpSukuraData)
    /// </summary>
    [ActiveRecord("CE_ErpSukuraData")]
    public class CeErpSukuraData : ComBase<CeErpSukuraData>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        /// <summary>订单号 ctid (列名 ctid_, 因 ctid 是 PostgreSQL 的系统列)</summary>
        [Property("ctid_")]
        public string ctid { get; set; }
        /// <summary>见 SukuraStatusEnum</summary>
        [Property("status")]
        public int status { get; set; }
        [Property("createTime")]
        public DateTime? createTime { get; set; }

        /// <summary>记下订单到了某个进度</summary>
        public static void createInfo(string ctid, int status)
        {
            new CeErpSukuraData { ctid = ctid, status = status, createTime = DateTime.Now }.Create();
        }
    }
}
