/*
 * Maps the receivers of a notice, one row per user, linked to the notice by nid and carrying a
 * read flag and read time. DelByNid clears all receivers of one notice.
 */
using System;
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 通知的接收人 (表 CE_ErpNoticeCell)
    /// </summary>
    [ActiveRecord("CE_ErpNoticeCell")]
    public class CeErpNoticeCell : ComBase<CeErpNoticeCell>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("nid")]
        public int nid { get; set; }
        [Property("uid")]
        public int uid { get; set; }
        [Property("IsRead")]
        public int IsRead { get; set; }
        [Property("ReadTime")]
        public DateTime? ReadTime { get; set; }

        /// <summary>删掉通知的全部接收人</summary>
        public static void DelByNid(int nid)
        {
            // One raw SQL statement removes every matching row without loading entities. Because
            // nid is an int, the concatenated text is always a plain number.
            ExecuteNonQuery("delete from CE_ErpNoticeCell where nid=" + nid);
        }
    }
}
