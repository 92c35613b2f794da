/*
 * Maps shipment records, each linked to an order through tid holding the order's ctid, and adds a
 * lookup of an order's newest shipment. An order can have several rows, and the newest is taken to
 * be the one with the highest identity ID.
 */
using System;
using System.Linq;
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 发货(快递)记录, tid 存订单号 ctid (表 CE_ErpExpressInfo)
    /// </summary>
    [ActiveRecord("CE_ErpExpressInfo")]
    public class CeErpExpressInfo : ComBase<CeErpExpressInfo>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        [Property("out_sid")]
        public string out_sid { get; set; }
        [Property("company_code")]
        public string company_code { get; set; }
        [Property("company_name")]
        public string company_name { get; set; }
        [Property("deliveryType")]
        public string deliveryType { get; set; }
        [Property("delivery_memo")]
        public string delivery_memo { get; set; }
        [Property("supplierUserName")]
        public string supplierUserName { get; set; }
        [Property("state")]
        public string state { get; set; }
        /// <summary>批量发货已处理, 见 EnumCeIsApply</summary>
        [Property("isMultiDelivery")]
        public int isMultiDelivery { get; set; }
        [Property("print_time")]
        public DateTime? print_time { get; set; }
        [Property("printUser")]
        public string printUser { get; set; }

        /// <summary>订单最近的一条发货记录, 无则 null</summary>
        public static CeErpExpressInfo GetByCtid(string ctid)
        {
            // FindAll loads every matching row into memory, and the sorting is done in LINQ, not
            // SQL. With an identity key, a higher ID means a later insert. An empty result makes
            // FirstOrDefault return null.
            return FindAll(Restrictions.Eq("tid", ctid)).OrderByDescending(e => e.ID).FirstOrDefault();
        }
    }
}
