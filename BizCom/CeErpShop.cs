/*
 * Maps shops with name, short name, app secret, owning user id and a flag for whether new orders
 * need audit. It adds lookups by name and by ID.
 */
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 店铺 (表 CE_ErpShop)
    /// </summary>
    [ActiveRecord("CE_ErpShop")]
    public class CeErpShop : ComBase<CeErpShop>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("ShopName")]
        public string ShopName { get; set; }
        [Property("SName")]
        public string SName { get; set; }
        [Property("AppSecret")]
        public string AppSecret { get; set; }
        [Property("UserID")]
        public int UserID { get; set; }
        /// <summary>新单需审核</summary>
        [Property("orderAudit")]
        public bool orderAudit { get; set; }

        /// <summary>按店铺名取, 无则 null</summary>
        public static CeErpShop GetShopIdByName(string shopName)
        {
            // Despite its name, this returns the whole shop row, not an id, and the name is
            // matched by equality.
            return FindFirst(Restrictions.Eq("ShopName", shopName));
        }

        /// <summary>按 ID 取, 无则 null</summary>
        public static CeErpShop GetShopById(int id)
        {
            // A thin wrapper over the inherited Get.
            return Get(id);
        }
    }
}
