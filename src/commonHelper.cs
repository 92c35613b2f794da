/*
 * Static helpers shared by order processing: date ranges and dates pulled from memo text, small
 * string utilities, refund status mapping, and courier code normalization. Other helpers write to
 * CE_ErpTradeCell, S_BuChaJia and the log after shipping, and check orders before they go to the
 * design system. SQL is built with string.Format, and text values are passed through Q, which only
 * doubles single quotes. Shared state is limited to read-only lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using BizCom;
using SiteCore.taoObj;
using SQLData;

namespace SiteCore
{
    /// <summary>
    /// 订单业务公共方法
    /// </summary>
    public class commonHelper
    {
        /// <summary>
        /// Null becomes "" and "O'B" becomes "O''B"; the caller still adds the enclosing quotes.
        /// </summary>
        internal static string Q(string s)
        {
            return (s ?? "").Replace("'", "''");
        }

        #region 日期
        /// <summary>当月第一天</summary>
        public static DateTime FirstDayOfMonth(DateTime d)
        {
            return new DateTime(d.Year, d.Month, 1);
        }

        /// <summary>当月最后一天</summary>
        public static DateTime LastDayOfMonth(DateTime d)
        {
            // Adds one month to the first day, then steps back a day; February 2024 gives
            // 2024-02-29.
            return FirstDayOfMonth(d).AddMonths(1).AddDays(-1);
        }

        /// <summary>本周开始日期 (周一)</summary>
        public static DateTime GetDateTimeWeekFirstDayMon(DateTime d)
        {
            // DayOfWeek counts Sunday as 0, so (0+6)%7 = 6 moves a Sunday back six days to Monday,
            // and a Monday moves 0. The time part is dropped.
            return d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));
        }

        /// <summary>本周结束日期 (周日)</summary>
        public static DateTime GetDateTimeWeekLastDaySun(DateTime d)
        {
            // Monday plus six days, at midnight, so a same-day time on Sunday falls after it.
            return GetDateTimeWeekFirstDayMon(d).AddDays(6);
        }

        /// <summary>
        /// 从备注中取日期 (2023-05-12, 2023/5/12, 2023.5.12, 2023年5月12日, 20230512, 5月12日), 返回 yyyy-MM-dd, 没有则空串
        /// </summary>
        public static string getDateFromString(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Tries the separated forms first, then an 8-digit run with no digit on either side.
            Match m = Regex.Match(s, @"(20\d{2})\s*[-/.年]\s*(\d{1,2})\s*[-/.月]\s*(\d{1,2})");
            if (!m.Success) m = Regex.Match(s, @"(?<!\d)(20\d{2})(\d{2})(\d{2})(?!\d)");
            // Only the month-day form has no year group and takes the current year. A year-form
            // match with a bad month, such as "2023-13-01", returns "" without trying the other
            // patterns.
            int y = DateTime.Now.Year;
            if (m.Success) y = int.Parse(m.Groups[1].Value);
            else
            {
                m = Regex.Match(s, @"(?<!\d)(\d{1,2})月(\d{1,2})[日号]?");
                if (!m.Success) return "";
            }
            // The last two groups are always month and day, so the same line serves three-group
            // and two-group matches; "5月12日" gives month 5 and day 12.
            int n = m.Groups.Count;
            int month = int.Parse(m.Groups[n - 2].Value), day = int.Parse(m.Groups[n - 1].Value);
            // Impossible dates are rejected rather than thrown, so "20230230" gives "" because
            // February 2023 has 28 days.
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(y, month)) return "";
            return new DateTime(y, month, day).ToString("yyyy-MM-dd");
        }
        #endregion

        #region 字符串
        /// <summary>只保留汉字</summary>
        public static string KeepChinese(string s)
        {
            // Keeps only characters in U+4E00 to U+9FA5, so digits, letters and full-width
            // punctuation are removed.
            return Regex.Replace(s ?? "", @"[^\u4e00-\u9fa5]", "");
        }

        /// <summary>取 begin 与其后第一个 end 之间的内容, 没有则空串</summary>
        public static string MidStrEx(string source, string begin, string end)
        {
            if (string.IsNullOrEmpty(source)) return "";
            // Uses the first begin, then the first end after it; ("a[1]b[2]", "[", "]") gives "1".
            int i = source.IndexOf(begin);
            if (i < 0) return "";
            i += begin.Length;
            int j = source.IndexOf(end, i);
            return j < 0 ? "" : source.Substring(i, j - i);
        }

        /// <summary>取字符串中的第一个整数 (如 "500个" → 500), 没有则 0</summary>
        public static int getIntCountFromString(string s)
        {
            // Takes the first run of digits only, so "-5" gives 5; a run too large for int fails
            // TryParse and gives 0.
            Match m = Regex.Match(s ?? "", @"\d+");
            int n;
            return m.Success && int.TryParse(m.Value, out n) ? n : 0;
        }
        #endregion

        #region 退款
        /// <summary>
        /// 退款状态转订单退款标识 IsRefund: 0 无退款, 1 退款中, 2 已退款, 3 部分退款; 其它状态返回 def
        /// </summary>
        public static int getRefundTagByState(string status, int def)
        {
            // Both Taobao refund states and the short codes from the trade detail are accepted.
            // Null and unlisted states return def, so callers can keep a current value.
            switch (status)
            {
                case "WAIT_SELLER_AGREE":
                case "WAIT_BUYER_RETURN_GOODS":
                case "WAIT_SELLER_CONFIRM_GOODS":
                case "REFUNDING":
                    return 1;
                case "SUCCESS":
                case "REFUNDED":
                    return 2;
                case "PART_REFUNDED":
                    return 3;
                case "CLOSED":
                case "SELLER_REFUSE_BUYER":
                case "NO_REFUND":
                case "REJECT_REFUNDED":
                    return 0;
            }
            return def;
        }

        static readonly Dictionary<string, string> refundNames = new Dictionary<string, string> {
            { "WAIT_SELLER_AGREE", "买家已经申请退款，等待卖家同意" }, { "WAIT_BUYER_RETURN_GOODS", "卖家已经同意退款，等待买家退货" },
            { "WAIT_SELLER_CONFIRM_GOODS", "买家已经退货，等待卖家确认收货" }, { "SELLER_REFUSE_BUYER", "卖家拒绝退款" },
            { "CLOSED", "退款关闭" }, { "SUCCESS", "退款成功" }, { "REFUNDING", "退款中" }, { "REFUNDED", "已退款" },
            { "PART_REFUNDED", "部分退款" }, { "NO_REFUND", "无退款" }, { "REJECT_REFUNDED", "拒绝退款" } };

        /// <summary>退款状态的中文说明</summary>
        public static string getRefundStringByState(string status)
        {
            string name;
            // An unknown status is returned as it is, and null as "".
            return status != null && refundNames.TryGetValue(status, out name) ? name : (status ?? "");
        }

        /// <summary>更新交易下所有非售后订单的退款标识</summary>
        public static void UpdateRefundOrderState(string tid, int tag)
        {
            // Orders with isAfterSaleOrder=1 keep their own refund flag; every other order of the
            // trade gets the tag.
            DbHelper.DbConn.ExecuteNonQuery(string.Format("update CE_ErpTradeCell with(rowlock) set IsRefund={1} where tid='{0}' and isAfterSaleOrder=0;", Q(tid), tag));
        }
        #endregion

        #region 发货
        /// <summary>
        /// Searched in order, and the first name found wins; 极兔 and 百世 both map to HTKY.
        /// </summary>
        static readonly string[,] comNames = { { "圆通", "YTO" }, { "中通", "ZTO" }, { "申通", "STO" }, { "韵达", "YUNDA" }, { "顺丰", "SF" },
            { "京东", "JD" }, { "德邦", "DBKD" }, { "极兔", "HTKY" }, { "百世", "HTKY" }, { "邮政", "POSTB" }, { "EMS", "EMS" } };

        /// <summary>
        /// 本系统的物流公司编码 (LINK_YTO, SFFQ-LY, …) 或名称转淘宝发货用的物流公司编码
        /// </summary>
        public static string GetD3ComCode(string code, string name)
        {
            // For example, "LINK_YTO" gives "YTO". "SFFQ-LY" is cut at '-' to "SFFQ" and then
            // collapsed to "SF". "PDD_ZTO_1" gives "ZTO".
            string c = (code ?? "").Trim().ToUpper();
            foreach (string p in new[] { "LINK_", "PDD_", "JD_", "CN_" })
                if (c.StartsWith(p) && c.Length > p.Length) c = c.Substring(p.Length);
            int i = c.IndexOfAny(new[] { '-', '_' });
            if (i > 0) c = c.Substring(0, i);
            if (c.StartsWith("SF")) c = "SF";
            // A code that is not plain letters and digits, such as a Chinese name, falls through
            // to the name table, which checks name + code. If nothing matches, the normalized code
            // is returned, possibly "".
            if (c.Length > 0 && Regex.IsMatch(c, "^[A-Z0-9]+$")) return c;
            string s = (name ?? "") + (code ?? "");
            for (int k = 0; k < comNames.GetLength(0); k++)
                if (s.IndexOf(comNames[k, 0], StringComparison.OrdinalIgnoreCase) != -1) return comNames[k, 1];
            return c;
        }

        /// <summary>
        /// 订单发货后, 挂在该交易下的补差价单 (ptid 指向本交易, IsSample=2) 一并标记为已发货
        /// </summary>
        /// <param name="id">订单号 ctid 或交易号 tid</param>
        public static void UpdateRelationOrder(string id)
        {
            // The id is tried as a ctid first. If no such order exists it is taken as a tid, and
            // the related orders get an empty OutSid.
            CeErpTradeCell cell = CeErpTradeCell.GetByCtid(id);
            string tid = cell != null ? cell.tid : id;
            string outSid = cell != null ? cell.OutSid : "";
            // Only 补差价 orders still below Shipped are taken, so orders already shipped are not
            // updated or logged again.
            DataTable dt = DbHelper.DbConn.ExecuteDataset(string.Format("select ctid from CE_ErpTradeCell where ptid='{0}' and IsSample=2 and OrderState<{1}", Q(tid), (int)EnumOrderState.Shipped)).Tables[0];
            foreach (DataRow r in dt.Rows)
            {
                string ctid = r["ctid"].ToString();
                // Each related order gets the main order's OutSid, a delivery time, and a log line
                // naming the main order.
                DbHelper.DbConn.ExecuteNonQuery(string.Format("update CE_ErpTradeCell with(rowlock) set OrderState={1},OutSid='{2}',FinishDeliveryTime=getdate() where ctid='{0}'", Q(ctid), (int)EnumOrderState.Shipped, Q(outSid)));
                LogHelper.addLog(ctid, 0, "关联主单" + id + "已发货", (int)EnumOrderState.Shipped);
            }
        }

        /// <summary>
        /// 自己发货的交易反馈给补差价处理 (S_BuChaJia 队列, dotype=delivery, 带物流公司与单号)
        /// </summary>
        public static void insertToBuchaForDelivery(string tid, string posCode, string cpCode, string outSid)
        {
            // The tid is written to the ctid column, with the state set to Shipped.
            DbHelper.DbConn.ExecuteNonQuery(string.Format("insert into S_BuChaJia(ctid,orderState,dotype,posCode,cpCode,outSid,addtime) values('{0}',{1},'delivery','{2}','{3}','{4}',getdate());",
                Q(tid), (int)EnumOrderState.Shipped, Q(posCode), Q(cpCode), Q(outSid)));
        }

        /// <summary>
        /// 售后补发单发货后, 在原订单 (同交易下处于售后中的订单) 记录补发的物流
        /// </summary>
        public static void aftersaleSend(string ctid, string comName, string outSid)
        {
            CeErpTradeCell cell = CeErpTradeCell.GetByCtid(ctid);
            // Nothing happens unless the order is an after-sale order or its ctid begins with "S".
            if (cell == null || (cell.isAfterSaleOrder != 1 && !ctid.StartsWith("S"))) return;
            // Other non-after-sale orders of the same trade with AfterSaleState>0 get only a log
            // entry, stamped with the resend order's state; their own state is not changed.
            DataTable dt = DbHelper.DbConn.ExecuteDataset(string.Format("select ctid from CE_ErpTradeCell where tid='{0}' and ctid<>'{1}' and isAfterSaleOrder=0 and AfterSaleState>0", Q(cell.tid), Q(ctid))).Tables[0];
            foreach (DataRow r in dt.Rows)
                LogHelper.addLog(r["ctid"].ToString(), 0, "售后补发单" + ctid + "已发货-" + comName + "-" + outSid, cell.OrderState);
        }

        /// <summary>供应商名称, 没有则空串</summary>
        public static string getSupplierNameById(int supplierId)
        {
            // The int id is appended directly; no row gives "".
            DataTable dt = DbHelper.DbConn.ExecuteDataset("select ComName from CE_ErpSupplier where ID=" + supplierId).Tables[0];
            return dt.Rows.Count > 0 ? dt.Rows[0][0].ToString() : "";
        }
        #endregion

        #region 设计系统
        /// <summary>
        /// 订单能否指派到设计系统: 200 可以, -1 不可以 (msg 为原因)
        /// </summary>
        /// <param name="post">操作人岗位, SysAdmin/Summarize 不要求先选产品</param>
        public static designApiResponseVo checkOrderDesignInfo(CeErpTradeCell cell, string post)
        {
            // Checks run in this order and the first failure is returned. Orders at Placed or
            // later are rejected, and only the SysAdmin and Summarize posts skip the product
            // check.
            if (cell == null) return new designApiResponseVo(-1, "找不到订单记录");
            if (cell.IsRefund == 2) return new designApiResponseVo(-1, "订单已退款，不能指派到设计系统");
            if (cell.OrderState >= (int)EnumOrderState.Placed) return new designApiResponseVo(-1, "订单已下单，不能指派到设计系统");
            if (string.IsNullOrEmpty(cell.seller_memo)) return new designApiResponseVo(-1, "订单备注为空，不能指派到设计系统");
            if (CeErpTrade.Get(cell.tid) == null) return new designApiResponseVo(-1, "找不到原始订单记录");
            if (CeErpShop.Get(cell.ShopId) == null) return new designApiResponseVo(-1, "找不到订单店铺");
            if (post != "SysAdmin" && post != "Summarize" && cell.ProductId <= 0) return new designApiResponseVo(-1, "请先选择订单产品");
            return new designApiResponseVo(200, "成功");
        }

        /// <summary>
        /// 交易下的订单能否整体指派到设计系统: 交易存在且未关闭, 没有已退款的订单, 每单都填了手机号或微信号 (售后单 S_ 除外)
        /// </summary>
        public static designApiResponseVo checkOrderListDesignInfo(string tid)
        {
            CeErpTrade trade = CeErpTrade.Get(tid);
            if (trade == null) return new designApiResponseVo(-1, "找不到原始订单记录");
            // Accepts both the short closed codes and the Taobao closed status names.
            if (trade.status == "CLOSE" || trade.status == "CANCEL" || trade.status == "TRADE_CLOSED" || trade.status == "TRADE_CLOSED_BY_TAOBAO")
                return new designApiResponseVo(-1, "交易已关闭，不能指派到设计系统");
            DataTable dt = DbHelper.DbConn.ExecuteDataset(string.Format("select ctid,IsRefund from CE_ErpTradeCell where tid='{0}'", Q(tid))).Tables[0];
            foreach (DataRow r in dt.Rows)
            {
                string ctid = r["ctid"].ToString();
                // Any refunded order blocks the whole trade. An order whose ctid contains "S_"
                // anywhere skips the form-data check, and a trade with no orders passes.
                if (Convert.ToInt32(r["IsRefund"]) == 2) return new designApiResponseVo(-1, "订单" + ctid + "已退款，不能指派到设计系统");
                if (!ctid.Contains("S_") && CeErpOrderFormData.GetByTid(ctid) == null)
                    return new designApiResponseVo(-1, "请填写订单" + ctid + "的手机号或者微信号才可指派到设计系统");
            }
            return new designApiResponseVo(200, "成功");
        }
        #endregion
    }
}
