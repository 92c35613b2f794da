/*
 * Maps production orders split out of a trade. Each row has its own order number ctid, stored in
 * column ctid_, and points back to its trade through tid. It also carries memos, product spec,
 * assignees, money, state flags and stage timestamps. Three lookups build on each other. GetByCtid
 * matches the order number. GetByTid first tries the order whose ctid equals the given value and
 * otherwise falls back to any order of that trade. GetByCtid_M just forwards to GetByTid.
 */
using System;
using Castle.ActiveRecord;
using NHibernate.Criterion;

namespace BizCom
{
    /// <summary>
    /// 订单(交易拆出的生产单) (表 CE_ErpTradeCell)
    /// </summary>
    [ActiveRecord("CE_ErpTradeCell")]
    public class CeErpTradeCell : ComBase<CeErpTradeCell>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        /// <summary>订单号 ctid (列名 ctid_, 因 ctid 是 PostgreSQL 的系统列)</summary>
        [Property("ctid_")]
        public string ctid { get; set; }
        [Property("tid")]
        public string tid { get; set; }
        [Property("ptid")]
        public string ptid { get; set; }
        [Property("OrderSn")]
        public string OrderSn { get; set; }
        [Property("SplitTag")]
        public string SplitTag { get; set; }
        [Property("ParentSplitNo")]
        public string ParentSplitNo { get; set; }
        /// <summary>
        /// seller_memo, MakeSupplier and AfterSaleMethod start as empty strings, so a new row is
        /// written with '' in those columns rather than null.
        /// </summary>
        [Property("seller_memo")]
        public string seller_memo { get; set; } = "";
        [Property("OtherMemo")]
        public string OtherMemo { get; set; }
        [Property("CustomerMemo")]
        public string CustomerMemo { get; set; }
        [Property("CheckMemo")]
        public string CheckMemo { get; set; }
        [Property("Material")]
        public string Material { get; set; }
        [Property("ProductSize")]
        public string ProductSize { get; set; }
        /// <summary>
        /// ProductCount is stored as text, so any arithmetic on it must parse it first.
        /// </summary>
        [Property("ProductCount")]
        public string ProductCount { get; set; }
        [Property("Craft")]
        public string Craft { get; set; }
        [Property("MakeSupplier")]
        public string MakeSupplier { get; set; } = "";
        [Property("ShopId")]
        public int ShopId { get; set; }
        [Property("ProductId")]
        public int ProductId { get; set; }
        [Property("SupplierId")]
        public int SupplierId { get; set; }
        [Property("CustomerUserId")]
        public int CustomerUserId { get; set; }
        [Property("DesignUserId")]
        public int DesignUserId { get; set; }
        [Property("payment")]
        public double payment { get; set; }
        [Property("AfterSalePayment")]
        public double AfterSalePayment { get; set; }
        /// <summary>订单状态, 见 OrderState</summary>
        [Property("OrderState")]
        public int OrderState { get; set; }
        /// <summary>0 正常 1 样品 2 补差价 3 寄样</summary>
        [Property("IsSample")]
        public int IsSample { get; set; }
        [Property("isDianziOrder")]
        public int isDianziOrder { get; set; }
        [Property("IsXianHuo")]
        public int IsXianHuo { get; set; }
        [Property("IsGift")]
        public int IsGift { get; set; }
        [Property("IsSF")]
        public int IsSF { get; set; }
        [Property("IsUrgency")]
        public bool IsUrgency { get; set; }
        [Property("IsOldCustomer")]
        public int IsOldCustomer { get; set; }
        [Property("IsOldCustomerMore")]
        public int IsOldCustomerMore { get; set; }
        [Property("OldCustomerTime")]
        public DateTime? OldCustomerTime { get; set; }
        [Property("IsRefund")]
        public int IsRefund { get; set; }
        [Property("isAfterSaleOrder")]
        public int isAfterSaleOrder { get; set; }
        [Property("MemoOpt")]
        public int MemoOpt { get; set; }
        [Property("DispatchSort")]
        public int DispatchSort { get; set; }
        [Property("IsReadTag")]
        public int IsReadTag { get; set; }
        [Property("IsVerifyToSupplier")]
        public bool IsVerifyToSupplier { get; set; }
        [Property("IsReturn")]
        public int IsReturn { get; set; }
        [Property("ReturnUserType")]
        public int ReturnUserType { get; set; }
        [Property("ReturnTime")]
        public DateTime? ReturnTime { get; set; }
        [Property("ReturnReason")]
        public string ReturnReason { get; set; }
        [Property("UnusualTag")]
        public int UnusualTag { get; set; }
        [Property("UnusualCon")]
        public string UnusualCon { get; set; }
        [Property("UnusualTime")]
        public DateTime? UnusualTime { get; set; }
        [Property("OutSid")]
        public string OutSid { get; set; }
        [Property("LastBillWaybillCode")]
        public string LastBillWaybillCode { get; set; }
        [Property("LastBillCpCode")]
        public string LastBillCpCode { get; set; }
        [Property("AfterSaleUserId")]
        public int AfterSaleUserId { get; set; }
        [Property("AfterSaleMethod")]
        public string AfterSaleMethod { get; set; } = "";
        [Property("AfterSaleState")]
        public int AfterSaleState { get; set; }
        [Property("HandleTime")]
        public DateTime? HandleTime { get; set; }
        [Property("pay_time")]
        public DateTime? pay_time { get; set; }
        [Property("WaitDesignTime")]
        public DateTime? WaitDesignTime { get; set; }
        [Property("StartDesignTime")]
        public DateTime? StartDesignTime { get; set; }
        [Property("FinishDesignTime")]
        public DateTime? FinishDesignTime { get; set; }
        [Property("FinishPlaceTime")]
        public DateTime? FinishPlaceTime { get; set; }
        [Property("FinishDeliveryTime")]
        public DateTime? FinishDeliveryTime { get; set; }

        /// <summary>按子单号取, 无则 null</summary>
        public static CeErpTradeCell GetByCtid(string ctid)
        {
            // The criterion uses the property name ctid, which the mapping turns into column
            // ctid_.
            return FindFirst(Restrictions.Eq("ctid", ctid));
        }

        /// <summary>交易的主单: ctid 等于 tid 的订单, 已拆分 (主单已删) 时取其拆分单; 无则 null</summary>
        public static CeErpTradeCell GetByCtid_M(string ctid)
        {
            // Delegates to GetByTid, so the argument is first tried as an order number and then as
            // a trade number. Given any existing ctid, it returns that exact order.
            return GetByTid(ctid);
        }

        /// <summary>交易的订单 (ctid 等于 tid 的主单优先), 无则 null</summary>
        public static CeErpTradeCell GetByTid(string tid)
        {
            // At most two queries run. For a trade T with orders T-1 and T-2 but none whose ctid
            // is T, the first query finds nothing and the second returns whichever of T-1 or T-2
            // FindFirst yields first.
            return GetByCtid(tid) ?? FindFirst(Restrictions.Eq("tid", tid));
        }
    }
}
