/*
 * Maps the form content a customer filled in for an order, stored as one text column against the
 * order number in tid together with a user id, and adds a lookup by that number.
 */
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 订单的表单资料(客户填写), tid 存订单号 ctid (表 CE_ErpOrderFormData)
    /// </summary>
    [ActiveRecord("CE_ErpOrderFormData")]
    public class CeErpOrderFormData : ComBase<CeErpOrderFormData>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        [Property("content")]
        public string content { get; set; }
        [Property("userId")]
        public int userId { get; set; }

        /// <summary>订单的表单资料, 无则 null</summary>
        public static CeErpOrderFormData GetByTid(string ctid)
        {
            // If an order has several form rows, only the first one FindFirst yields comes back.
            return FindFirst(Restrictions.Eq("tid", ctid));
        }
    }
}
