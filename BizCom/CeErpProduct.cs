/*
 * Maps product rows with a uuid, a product type and a material text. No queries of its own are
 * defined.
 */
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 产品 (表 CE_ErpProduct)
    /// </summary>
    [ActiveRecord("CE_ErpProduct")]
    public class CeErpProduct : ComBase<CeErpProduct>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("uuid")]
        public string uuid { get; set; }
        [Property("ptype")]
        public string ptype { get; set; }
        [Property("PMaterial")]
        public string PMaterial { get; set; }
    }
}
