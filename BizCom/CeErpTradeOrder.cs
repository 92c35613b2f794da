/*
 * Maps the item lines of a trade, each tied to its trade through tid and identified by oid. A line
 * carries title, picture, price, quantity, amounts, SKU and SPU ids, status and refund status, and
 * a set of bag fields. GetByOid fetches a line by oid.
 */
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 交易的子订单(商品行) (表 CE_ErpTradeOrder)
    /// </summary>
    [ActiveRecord("CE_ErpTradeOrder")]
    public class CeErpTradeOrder : ComBase<CeErpTradeOrder>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        [Property("oid")]
        public string oid { get; set; }
        [Property("buyer_nick")]
        public string buyer_nick { get; set; }
        [Property("status")]
        public string status { get; set; }
        [Property("refund_status")]
        public string refund_status { get; set; }
        [Property("title")]
        public string title { get; set; }
        [Property("pic_path")]
        public string pic_path { get; set; }
        [Property("price")]
        public double price { get; set; }
        [Property("num")]
        public double num { get; set; }
        [Property("payment")]
        public double payment { get; set; }
        [Property("adjust_fee")]
        public double adjust_fee { get; set; }
        [Property("total_fee")]
        public double total_fee { get; set; }
        [Property("sku_id")]
        public string sku_id { get; set; }
        [Property("sku_properties_name")]
        public string sku_properties_name { get; set; }
        [Property("spu_id")]
        public string spu_id { get; set; }
        /// <summary>
        /// isBagOrder is an int flag kept beside the bag name, size and counts. bagCount is text
        /// while bagRealCount is an int, so the two counts are stored in different forms.
        /// </summary>
        [Property("isBagOrder")]
        public int isBagOrder { get; set; }
        [Property("bagName")]
        public string bagName { get; set; }
        [Property("bagSize")]
        public string bagSize { get; set; }
        [Property("bagCount")]
        public string bagCount { get; set; }
        [Property("bagRealCount")]
        public int bagRealCount { get; set; }

        /// <summary>按子订单号取, 无则 null</summary>
        public static CeErpTradeOrder GetByOid(string oid)
        {
            // oid is matched on its own, without tid, so if an oid appeared under more than one
            // trade, only the first row FindFirst yields would come back.
            return FindFirst(Restrictions.Eq("oid", oid));
        }
    }
}
