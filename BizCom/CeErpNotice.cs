/*
 * Maps notices with title, type, body text, notice and creation times and sender id. Receiver
 * holds the recipients as a comma-separated id list, and ReceiverStr is a second text column
 * stored next to it.
 */
using System;
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 通知 (表 CE_ErpNotice)
    /// </summary>
    [ActiveRecord("CE_ErpNotice")]
    public class CeErpNotice : ComBase<CeErpNotice>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("Title")]
        public string Title { get; set; }
        [Property("NoticeType")]
        public string NoticeType { get; set; }
        [Property("Con")]
        public string Con { get; set; }
        [Property("NoticeTime")]
        public DateTime? NoticeTime { get; set; }
        [Property("CreatedTime")]
        public DateTime? CreatedTime { get; set; }
        /// <summary>接收人 id, 逗号分隔 (含 o 的为机构)</summary>
        [Property("Receiver")]
        public string Receiver { get; set; }
        /// <summary>
        /// ReceiverStr is a separate column, so nothing here keeps it in step with Receiver when
        /// either one changes.
        /// </summary>
        [Property("ReceiverStr")]
        public string ReceiverStr { get; set; }
        [Property("senderId")]
        public int senderId { get; set; }
    }
}
