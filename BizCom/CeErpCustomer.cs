/*
 * Maps one buyer row per shop, with totals and the last two purchases, and offers three lookups
 * and a delete by key. The lookups all pass equality restrictions to the inherited FindFirst. The
 * shop is matched through seller_nick, so one buyer can hold a row in each shop, and GetByNick
 * takes the first match across all of them.
 */
using System;
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 买家(老客户) (表 CE_ErpCustomer)
    /// </summary>
    [ActiveRecord("CE_ErpCustomer")]
    public class CeErpCustomer : ComBase<CeErpCustomer>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("buyer_nick")]
        public string buyer_nick { get; set; }
        [Property("buyer_id")]
        public string buyer_id { get; set; }
        [Property("seller_nick")]
        public string seller_nick { get; set; }
        [Property("address")]
        public string address { get; set; }
        [Property("phone")]
        public string phone { get; set; }
        [Property("lastbuy_time")]
        public DateTime? lastbuy_time { get; set; }
        [Property("lastbuy_time2")]
        public DateTime? lastbuy_time2 { get; set; }
        [Property("lastTid")]
        public string lastTid { get; set; }
        [Property("lastTid2")]
        public string lastTid2 { get; set; }
        [Property("buy_day")]
        public int buy_day { get; set; }
        [Property("buy_count")]
        public int buy_count { get; set; }
        [Property("total_fee")]
        public double total_fee { get; set; }
        [Property("product_count")]
        public int product_count { get; set; }
        [Property("isMore")]
        public int isMore { get; set; }

        /// <summary>按买家昵称取 (任一店铺), 无则 null</summary>
        public static CeErpCustomer GetByNick(string buyerNick)
        {
            // There is no shop restriction here, so when a buyer has rows in several shops, which
            // one comes back depends on FindFirst's ordering.
            return FindFirst(Restrictions.Eq("buyer_nick", buyerNick));
        }

        /// <summary>某店铺的买家, 无则 null</summary>
        public static CeErpCustomer GetByNickAndShop(string buyerNick, string shop)
        {
            return FindFirst(Restrictions.Eq("buyer_nick", buyerNick), Restrictions.Eq("seller_nick", shop));
        }

        /// <summary>按买家 id 取某店铺的买家, 无则 null</summary>
        public static CeErpCustomer GetByIdAndShop(string buyerId, string shop)
        {
            // A null or empty id returns null before any query runs, so rows whose buyer_id is
            // blank are never found by id.
            if (string.IsNullOrEmpty(buyerId)) return null;
            return FindFirst(Restrictions.Eq("buyer_id", buyerId), Restrictions.Eq("seller_nick", shop));
        }

        /// <summary>
        /// Deletes by primary key; an id with no row is ignored instead of raising an error.
        /// </summary>
        public static void Del(int id)
        {
            CeErpCustomer customer = Get(id);
            if (customer != null) customer.Delete();
        }
    }
}
