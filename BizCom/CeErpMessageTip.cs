/*
 * Maps per-user message reminders. Each row ties a message type and text to an order number and a
 * user id, and isVisit marks whether the user has seen it. No queries are defined on it.
 */
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 给用户的消息提醒 (表 CE_ErpMessageTip)
    /// </summary>
    [ActiveRecord("CE_ErpMessageTip")]
    public class CeErpMessageTip : ComBase<CeErpMessageTip>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        /// <summary>见 MessageState</summary>
        [Property("type")]
        public int type { get; set; }
        [Property("userId")]
        public int userId { get; set; }
        /// <summary>已看</summary>
        [Property("isVisit")]
        public bool isVisit { get; set; }
        [Property("content")]
        public string content { get; set; }
    }
}
