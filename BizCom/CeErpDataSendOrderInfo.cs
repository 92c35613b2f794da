/*
 * Keeps a status row per order number for the latest push of that order's JSON to the data
 * platform. updateAsync and updateError both go through Record, which reuses the first row found
 * for the ctid or starts a new one. Record then overwrites the flag, error text, payload and
 * timestamp and saves, so repeated pushes update one row instead of adding history.
 */
using System;
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 派单推送到数据平台的记录 (表 CE_ErpDataSendOrderInfo)
    /// </summary>
    [ActiveRecord("CE_ErpDataSendOrderInfo")]
    public class CeErpDataSendOrderInfo : ComBase<CeErpDataSendOrderInfo>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        /// <summary>订单号 ctid (列名 ctid_, 因 ctid 是 PostgreSQL 的系统列)</summary>
        [Property("ctid_")]
        public string ctid { get; set; }
        /// <summary>1: 已同步</summary>
        [Property("isAsync")]
        public int isAsync { get; set; }
        /// <summary>推送的 JSON</summary>
        [Property("content")]
        public string content { get; set; }
        [Property("errMsg")]
        public string errMsg { get; set; }
        [Property("updateTime")]
        public DateTime? updateTime { get; set; }

        /// <summary>推送成功: 记下内容, 清错误</summary>
        public static void updateAsync(string ctid, string json)
        {
            Record(ctid, 1, "", json);
        }

        /// <summary>推送失败: 记下错误与内容</summary>
        public static void updateError(string ctid, string errmsg, string json)
        {
            Record(ctid, 0, errmsg, json);
        }

        static void Record(string ctid, int isAsync, string errMsg, string json)
        {
            // The criterion names the ctid property, which maps to column ctid_. When no row
            // exists, a fresh instance with only ctid set is created, and the Save below stores it
            // as a new row.
            CeErpDataSendOrderInfo info = FindFirst(Restrictions.Eq("ctid", ctid)) ?? new CeErpDataSendOrderInfo { ctid = ctid };
            info.isAsync = isAsync;
            info.errMsg = errMsg;
            info.content = json;
            info.updateTime = DateTime.Now;
            info.Save();
        }
    }
}
