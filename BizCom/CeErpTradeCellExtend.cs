/*
 * Maps extra attributes of an order, keyed by its order number ctid in column ctid_. These cover
 * category levels, scene ids, craft, material, dimensions with their unit, counts, amounts, the
 * order's source and its type. Despite its name, getByTid is a lookup by that order number.
 * createInfo builds on it as an upsert that touches only orderFrom and orderType.
 */
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 订单扩展信息(商品类目、规格, 交给设计系统) (表 CE_ErpTradeCellExtend)
    /// </summary>
    [ActiveRecord("CE_ErpTradeCellExtend")]
    public class CeErpTradeCellExtend : ComBase<CeErpTradeCellExtend>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        /// <summary>订单号 ctid (列名 ctid_, 因 ctid 是 PostgreSQL 的系统列)</summary>
        [Property("ctid_")]
        public string ctid { get; set; }
        [Property("spu_id")]
        public string spu_id { get; set; }
        [Property("cate1")]
        public string cate1 { get; set; }
        [Property("cate1Id")]
        public string cate1Id { get; set; }
        [Property("cate2")]
        public string cate2 { get; set; }
        [Property("cate2Id")]
        public string cate2Id { get; set; }
        [Property("cate3Id")]
        public string cate3Id { get; set; }
        [Property("scene")]
        public string scene { get; set; }
        [Property("sceneId")]
        public string sceneId { get; set; }
        [Property("typeScene")]
        public string typeScene { get; set; }
        [Property("typeSceneId")]
        public string typeSceneId { get; set; }
        [Property("opScene")]
        public string opScene { get; set; }
        [Property("opSceneId")]
        public string opSceneId { get; set; }
        [Property("craft")]
        public string craft { get; set; }
        [Property("material")]
        public string material { get; set; }
        [Property("materialId")]
        public string materialId { get; set; }
        /// <summary>
        /// length, width and height are bare numbers, and sizeUnit holds their unit as text.
        /// </summary>
        [Property("length")]
        public double length { get; set; }
        [Property("width")]
        public double width { get; set; }
        [Property("height")]
        public double height { get; set; }
        [Property("sizeUnit")]
        public string sizeUnit { get; set; }
        [Property("recSize")]
        public string recSize { get; set; }
        [Property("numbers")]
        public int numbers { get; set; }
        [Property("numberType")]
        public string numberType { get; set; }
        [Property("quantity")]
        public int quantity { get; set; }
        [Property("numberUnit")]
        public string numberUnit { get; set; }
        [Property("offerAmount")]
        public double offerAmount { get; set; }
        [Property("discountAmount")]
        public double discountAmount { get; set; }
        [Property("differentAmount")]
        public double differentAmount { get; set; }
        [Property("differentSplitNo")]
        public string differentSplitNo { get; set; }
        /// <summary>来源, 见 originType</summary>
        [Property("orderFrom")]
        public int orderFrom { get; set; }
        /// <summary>订单类型, 见 orderType</summary>
        [Property("orderType")]
        public int orderType { get; set; }

        /// <summary>按子单号取, 无则 null</summary>
        public static CeErpTradeCellExtend getByTid(string ctid)
        {
            // This matches ctid, not the trade tid, so a trade number only finds a row when some
            // order's ctid equals it.
            return FindFirst(Restrictions.Eq("ctid", ctid));
        }

        /// <summary>建订单的扩展记录 (已有则改来源与类型)</summary>
        public static void createInfo(string ctid, int orderFrom, int orderType)
        {
            // A row that is found keeps its category, size and amount fields unchanged. A new row
            // starts with just ctid set and every other field at its default: null strings and
            // zero numbers.
            CeErpTradeCellExtend extend = getByTid(ctid) ?? new CeErpTradeCellExtend { ctid = ctid };
            extend.orderFrom = orderFrom;
            extend.orderType = orderType;
            // Save stores both the found row and the new one, so calling createInfo twice for one
            // ctid leaves a single row holding the last orderFrom and orderType, as long as no
            // duplicate rows already exist.
            extend.Save();
        }
    }
}
