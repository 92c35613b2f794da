/*
 * Maps designer pay records tied to an order through tid; isDel flags a row as deleted.
 */
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 设计师工价记录 (表 CE_ErpDesignerBill)
    /// </summary>
    [ActiveRecord("CE_ErpDesignerBill")]
    public class CeErpDesignerBill : ComBase<CeErpDesignerBill>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        [Property("isDel")]
        public bool isDel { get; set; }
    }
}
