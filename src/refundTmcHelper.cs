/*
 * Processes refund push messages. Api_TmcRefundMsg deserializes the JSON payload and looks up the
 * stored trade by refOid. When the trade exists, it either creates a CeErpTradeRefund record and
 * sends message tips to the assigned users, or updates an existing record whose status changed.
 * Both paths rewrite IsRefund on the trade's CE_ErpTradeCell rows and flag CE_ErpDesignerBill rows
 * as deleted. It then copies the refund status of each line to CeErpTradeOrder and notifies the
 * design system according to the refund status. A payload with no matching trade is stored as a
 * CeErpSpecialRefund row. The static helpers above it decode text, turn null into empty strings,
 * parse timestamps and escape quotes for the SQL the method builds.
 */
using System;
using System.Data;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using BizCom;
using Castle.ActiveRecord;
using Newtonsoft.Json;
using SiteCore.taoObj;

namespace SiteCore
{
    public class refundTmcHelper
    {
        public static int RemoveEmptyEntries { get; private set; }
        /// <summary>
        /// Returns null for a null buffer. Otherwise it decodes as UTF-8 and drops a leading
        /// three-byte sequence equal to bomBuffer.
        /// </summary>
        public static string GetUTF8String(byte[] buffer)
        {
            if (buffer == null) return null;
            // Buffers of three bytes or fewer are decoded as they are, so a buffer made only of
            // the bomBuffer bytes is not stripped.
            if (buffer.Length <= 3)
            {
                return Encoding.UTF8.GetString(buffer);
            }
            byte[] bomBuffer = new byte[]
                {
                    0xef, 0xbb, 0xbf
                };
            if (buffer[0] == bomBuffer[0]
                && buffer[1] == bomBuffer[1]
                && buffer[2] == bomBuffer[2])
            {
                // Decoding starts at offset 3 and covers Length - 3 bytes, so the three prefix
                // bytes never reach the string.
                return new UTF8Encoding(false).GetString(buffer, 3, buffer.Length - 3);
            }
            return Encoding.UTF8.GetString(buffer);
        }
        /// <summary>
        /// Null becomes "". Each \n and \r becomes one space, so "a\r\nb" turns into "a  b" with
        /// two spaces.
        /// </summary>
        public static string GetNoNullValue_string(string value)
        {
            if (value == null)
            {
                return "";
            }
            value = value.Replace("\n", " ");
            value = value.Replace("\r", " ");
            return value;
        }
        /// <summary>
        /// Null becomes "" and anything else becomes its ToString(). This keeps fields such as
        /// buyer_nick from being null when the payload omits them.
        /// </summary>
        public static string GetNull_tostring(object value)
        {
            if (value == null)
            {
                return "";
            }
            return value.ToString();
        }
        /// <summary>
        /// Appending "0000" multiplies the value by 10,000 and turns a millisecond count into
        /// ticks. For example, "1500" becomes 15000000 ticks, which is 1.5 seconds after the start
        /// point. A non-numeric string makes long.Parse throw FormatException.
        /// </summary>
        public static DateTime StampToDateTime(string timeStamp)
        {
            // The start point is converted to local time, so the result is a local time rather
            // than UTC.
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            long start = long.Parse(timeStamp + "0000");
            TimeSpan toNow = new TimeSpan(start);
            return dateTimeStart.Add(toNow);
        }
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted T-SQL literal, for
        /// example O'Neil becomes O''Neil. Null is passed through as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            if (value == null) return null;
            return value.Replace("'", "''");
        }
        /// <summary>
        /// 退款更新接口接收
        /// </summary>
        /// <param name="res"></param>
        public static void Api_TmcRefundMsg(string res)
        {
            Api_tmc_refund_info_Obj obj = null;
            // Only an exact empty string returns here. A null res reaches Encoding.UTF8.GetBytes,
            // which throws ArgumentNullException, and the outer catch logs it.
            if (res == "") return;
            try
            {
                // The string is encoded and decoded again through GetUTF8String, so a leading
                // bomBuffer sequence is removed before Json.NET parses the text.
                res = GetUTF8String(Encoding.UTF8.GetBytes(res));
                obj = JsonConvert.DeserializeObject<Api_tmc_refund_info_Obj>(res);
                // A JSON null literal deserializes to null. That case is written to the console
                // and XLog, and the message is dropped.
                if (obj == null)
                {
                    Console.WriteLine("Api_tmc_refund_info_Obj isNull");
                    XLog.SaveLog(0, "Api_tmc_refund_info_Obj isNull");
                    return;
                }
                // If the payload has no content object, the next use of content throws and the
                // outer catch logs it.
                Api_tmc_refund_info_Obj.Content content = obj.content;

                //这里执行原来逻辑
                CeErpTrade erptrade = CeErpTrade.Get(content.refOid);
                // With a matching trade the full refund flow runs. Without one, the else branch
                // stores the raw payload.
                if (erptrade != null)
                {
                    try
                    {
                        // This call has its own try block, so a failure in the design-system sync
                        // is only logged and refund processing continues.
                        SiteCore.Handler.designHelper.API_GetPrintData_Refund(CeErpTradeCell.GetByTid(content.refOid));
                    }
                    catch (Exception yyy)
                    {
                        XLog.SaveLog(0, res + "|refund|1|" + yyy.Message + "退款同步设计师系统失败");

                    }
                    // The lookup uses both the trade id and the refund id. A null result means
                    // this is the first message for that refund.
                    CeErpTradeRefund refundOrder = CeErpTradeRefund.GetByTidAndReId(content.refOid, content.refAid);
                    // This log entry is written for every message that reaches this point, whether
                    // the refund is new or repeated.
                    LogHelper.addLog(content.refOid, 0, "客户退款", 0, 0);
                    if (refundOrder == null)
                    {
                        refundOrder = new CeErpTradeRefund();
                        refundOrder.refund_id = content.refAid;
                        refundOrder.tid = content.refOid;
                        // Timestamps are parsed only when present. An empty createTime or
                        // updateTime leaves the field at its default value.
                        if (content.createTime != null && content.createTime.Length > 0)
                        {
                            refundOrder.created = StampToDateTime(content.createTime);
                        }
                        if (content.updateTime != null && content.updateTime.Length > 0)
                        {
                            refundOrder.modified = StampToDateTime(content.updateTime);
                        }
                        refundOrder.status = content.status;
                        refundOrder.order_status = content.orderStatus;
                        refundOrder.payment = erptrade.payment.ToString();
                        refundOrder.refund_fee =content.refundFee;
                        refundOrder.buyer_nick = GetNull_tostring(content.openBuyerNick);
                        refundOrder.seller_nick = erptrade.seller_nick;
                        refundOrder.total_fee = content.totalFee;
                        refundOrder.RefundState = 1;
                        refundOrder.reason = content.reason;
                        refundOrder.refundDesc = content.desc;

                        //部分退款标记
                        if (Convert.ToDouble(refundOrder.payment) - Convert.ToDouble(refundOrder.refund_fee) > 0.01)
                        {
                        }
                        // The record is saved before the notification block, so it persists even
                        // when creating tips fails.
                        refundOrder.Create();
                        //2019-07-06添加退款提醒
                        try
                        {
                            StringBuilder sbsql=new StringBuilder();
                            // Each CE_ErpTradeCell row of the trade can produce its own tips.
                            sbsql.AppendFormat("select * from CE_ErpTradeCell where tid='{0}';",EscapeSql(erptrade.tid));
                            DataSet dss = SQLData.DbHelper.DbConn.ExecuteDataset(sbsql.ToString());
                            DataTable dtt = dss.Tables[0];
                            if (dtt.Rows.Count > 0)
                            {
                                foreach (DataRow dr in dtt.Rows)
                                {
                                    // A DBNull in any of these columns makes Convert.ToInt32
                                    // throw. The catch below then ends the loop, and the remaining
                                    // rows get no tips.
                                    int designUserID = Convert.ToInt32(dr["DesignUserId"]);
                                    int OrderState = Convert.ToInt32(dr["OrderState"]);
                                    int CustomerUserId = Convert.ToInt32(dr["CustomerUserId"]);
                                    //2021-09-08特殊处理设计师提示退款
                                    if (designUserID > 0 && OrderState == 4)
                                    {
                                        // This branch needs an assigned designer and OrderState 4.
                                        // Any other row with a CustomerUserId takes the else-if
                                        // branch, and a row with neither gets no tip.
                                        CeErpMessageTip cxx = new CeErpMessageTip();
                                        cxx.tid = dr["ctid"].ToString();
                                        cxx.type = Convert.ToInt32(MessageState.退款中);
                                        cxx.userId = designUserID;
                                        cxx.isVisit = false;
                                        cxx.content = "订单"+dr["ctid"]+"申请了退款！";
                                        cxx.Create();
                                        sbsql=new StringBuilder();
                                        // The self-join on OrgID picks at most one user whose
                                        // PostName starts with the prefix. The designer can match
                                        // themselves if their own PostName starts with it.
                                        sbsql.AppendFormat(" select top 1 B.id from view_ErpUser A JOIN view_ErpUser b ON a.OrgID = B.OrgID and b.PostName Like '设计主管%' WHERE A.ID = '{0}';",designUserID);
                                        DataTable dts = SQLData.DbHelper.DbConn.ExecuteDataset(sbsql.ToString()).Tables[0];
                                        if (dts.Rows.Count > 0)
                                        {
                                            foreach(DataRow drs in dts.Rows)
                                            {
                                                int userId = Convert.ToInt32(drs["id"]);
                                                // Ids of zero or less are skipped, so no tip is
                                                // created for them.
                                                if (userId > 0)
                                                {
                                                    CeErpMessageTip cx1 = new CeErpMessageTip();
                                                    cx1.tid = dr["ctid"].ToString();
                                                    cx1.type = Convert.ToInt32(MessageState.退款中);
                                                    cx1.userId = userId;
                                                    cx1.isVisit = false;
                                                    cx1.content = "订单" + dr["ctid"] + "申请了退款！";
                                                    cx1.Create();
                                                }
                                            }
                                        }
                                    }
                                    //2021-09-08特殊处理客服退款通知
                                    else if (CustomerUserId > 0)
                                    {
                                        // This mirrors the designer branch: one tip for the
                                        // customer user and one for at most one same-OrgID user
                                        // found by the query below.
                                        CeErpMessageTip cx = new CeErpMessageTip();
                                        cx.tid = dr["ctid"].ToString();
                                        cx.type = Convert.ToInt32(MessageState.退款中);
                                        cx.userId = CustomerUserId;
                                        cx.isVisit = false;
                                        cx.content = "订单" + dr["ctid"] + "申请了退款！";
                                        cx.Create();
                                        sbsql = new StringBuilder();
                                        // Same self-join as the designer branch, but it matches a
                                        // different PostName prefix and starts from
                                        // CustomerUserId.
                                        sbsql.AppendFormat(" select top 1 B.id from view_ErpUser A JOIN view_ErpUser b ON a.OrgID = B.OrgID and b.PostName Like '店长%' WHERE A.ID = '{0}';", CustomerUserId);
                                        DataTable dts = SQLData.DbHelper.DbConn.ExecuteDataset(sbsql.ToString()).Tables[0];
                                        if (dts.Rows.Count > 0)
                                        {
                                            foreach (DataRow drs in dts.Rows)
                                            {
                                                int userId = Convert.ToInt32(drs["id"]);
                                                if (userId > 0)
                                                {
                                                    CeErpMessageTip cx1 = new CeErpMessageTip();
                                                    cx1.tid = dr["ctid"].ToString();
                                                    cx1.type = Convert.ToInt32(MessageState.退款中);
                                                    cx1.userId = userId;
                                                    cx1.isVisit = false;
                                                    cx1.content = "订单" + dr["ctid"] + "申请了退款！";
                                                    cx1.Create();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Notification failures are only logged, so the IsRefund update and
                            // the bill voiding below still run.
                            XLog.SaveLog(0, "退款推送通知创建失败！！"+ex);
                        }
                        // tagState is the IsRefund value derived from the incoming refund status.
                        int tagState = commonHelper.getRefundTagByState(content.status, 0);
                        StringBuilder refundUpdateBuilder = new StringBuilder();
                        //判断是否为部分退款，如果为部分退款，则退款标识改为3,并更新实付金额，如果不是接口传入值 2021-07-16
                        if (refundOrder.IsPartRefund == 1)
                        {
                            // When IsPartRefund is 1, IsRefund becomes 3 and the cell payment is
                            // reduced. For example, a trade payment of 100 with refund_fee "30"
                            // stores payment=70. Argument {0} is the tid, {1} is 3 and {2} is the
                            // new payment.
                            double orderPayment = erptrade.payment - Convert.ToDouble(refundOrder.refund_fee);
                            refundUpdateBuilder.AppendFormat("update CE_ErpTradeCell with(rowlock) set IsRefund={1},payment={2} where tid='{0}' and isAfterSaleOrder=0;", EscapeSql(content.refOid), 3,orderPayment);
                        }
                        else
                        { 
                            // Otherwise IsRefund takes tagState. The isAfterSaleOrder=0 filter
                            // keeps after-sale rows out of this update.
                            refundUpdateBuilder.AppendFormat("update CE_ErpTradeCell with(rowlock) set IsRefund={1} where tid='{0}' and isAfterSaleOrder=0;", EscapeSql(content.refOid), tagState);
                        }
                        ComBase<CeErpTradeRefund>.ExecuteNonQuery(refundUpdateBuilder.ToString());

                        #region 作废相关工价的记录
                        string refundState = commonHelper.getRefundStringByState(content.status);
                        StringBuilder refundLogBuilder = new StringBuilder();
                        // Every designer bill row for the trade is flagged isDel=1, whatever the
                        // refund amount.
                        refundLogBuilder.AppendFormat("update CE_ErpDesignerBill set isDel = 1 where tid = '{0}'", EscapeSql(content.refOid));
                        ComBase<CeErpDesignerBill>.ExecuteNonQuery(refundLogBuilder.ToString());
                        LogHelper.addDesignerBillLog(content.refOid, 0, "客户退款", "系统自动",0);
                        #endregion
                    }
                    else
                    {
                        // An existing refund is rewritten only when its status differs. Repeated
                        // pushes with the same status skip the IsRefund and bill updates but still
                        // run the line and status steps below.
                        if (refundOrder.status != content.status)
                        {
                            // modified falls back to the current time when updateTime is empty.
                            refundOrder.modified = DateTime.Now;
                            if (content.updateTime != null && content.updateTime.Length > 0)
                            {
                                refundOrder.modified = StampToDateTime(content.updateTime);
                            }
                            refundOrder.status = content.status;
                            refundOrder.order_status = content.orderStatus;
                            refundOrder.Update();
                            //更改订单的退款标识 2018-08-21
                            #region 更改订单的退款标识 2018-08-21
                            int tagState = commonHelper.getRefundTagByState(content.status, 0);
                            string refundState = commonHelper.getRefundStringByState(content.status);
                            StringBuilder refundUpdateBuilder = new StringBuilder();
                            // In this format string {0} is the tag and {1} is the tid, the reverse
                            // of the new-refund update.
                            refundUpdateBuilder.AppendFormat("update CE_ErpTradeCell with(rowlock) set IsRefund={0} where tid='{1}' and isAfterSaleOrder=0;", tagState, EscapeSql(content.refOid));
                            ComBase<CeErpTradeRefund>.ExecuteNonQuery(refundUpdateBuilder.ToString());
                            LogHelper.addLog(content.refOid, 0, "更新退款状态:"+refundState, 9, 0);
                            #region 作废相关工价的记录
                            StringBuilder refundLogBuilder = new StringBuilder();
                            refundLogBuilder.AppendFormat("update CE_ErpDesignerBill set isDel = 1 where tid = '{0}'", EscapeSql(content.refOid));
                            ComBase<CeErpDesignerBill>.ExecuteNonQuery(refundLogBuilder.ToString());
                            LogHelper.addDesignerBillLog(content.refOid, 0, "客户退款", "系统自动",0);
                            #endregion
                            #endregion
                        }
                    }
                    #region 更新disStep状态
                    List<SiteCore.taoObj.Api_tmc_refund_info_Obj.Lines> lines= content.lines;
                    // A null lines list makes foreach throw. The outer catch logs it, and the
                    // status notifications below are skipped after the earlier writes are already
                    // done.
                    foreach (SiteCore.taoObj.Api_tmc_refund_info_Obj.Lines l in lines)
                    {
                        // Lines whose refOlId matches no CeErpTradeOrder are skipped.
                        CeErpTradeOrder ce = CeErpTradeOrder.GetByOid(l.refOlId);
                        if (ce != null)
                        {
                            ce.refund_status = l.refundStatus;
                            ce.Update();
                        }
                    }
                    #endregion
                    #region 如果退款状态为申请退款中的，发送通知到桌面软件同步进度
                    // This runs after the IsRefund writes above, so for this status isrefund ends
                    // as 1 whatever tagState was. CLOSED likewise ends as 0.
                    if (content.status == "WAIT_SELLER_AGREE")
                    {
                        //更新退款进度
                        StringBuilder sb1 = new StringBuilder();
                        sb1.AppendFormat("update ce_erptradecell with(rowlock) set isrefund={1} where tid='{0}' and isAfterSaleOrder=0;", EscapeSql(content.refOid),1);
                        SQLData.DbHelper.DbConn.ExecuteNonQuery(sb1.ToString());
                        SiteCore.Handler.designHelper.API_refundOrder(content.refOid, "refundIng",content.reason);
                        LogHelper.addLog(content.refOid, 0, "申请退款中", 0, 0);
                    }
                    else if (content.status == "CLOSED")
                    {
                        //更新退款进度
                        StringBuilder sb1 = new StringBuilder();
                        sb1.AppendFormat("update ce_erptradecell with(rowlock) set isrefund={1} where tid='{0}' and isAfterSaleOrder=0;", EscapeSql(content.refOid), 0);
                        SQLData.DbHelper.DbConn.ExecuteNonQuery(sb1.ToString());
                        SiteCore.Handler.designHelper.API_refundOrder(content.refOid, "refundCancel",content.reason);
                        LogHelper.addLog(content.refOid, 0, "关闭申请退款中", 0, 0);
                    }
                    else if (content.status == "REFUNDED" || content.status == "SUCCESS")
                    {
                        // Completed refunds only notify the design system here. IsRefund keeps the
                        // value written earlier.
                        SiteCore.Handler.designHelper.API_refundOrder(content.refOid, "refundEd",content.reason);
                    }
                    #endregion
                }
                else
                {
                    // A push with no matching trade is kept as raw JSON with whethernotify 0, so
                    // no refund data is lost.
                    CeErpSpecialRefund cesr = new CeErpSpecialRefund();
                    cesr.refoid = content.refOid;
                    cesr.refxml = res;
                    cesr.whethernotify = 0;
                    cesr.Create();
                    XLog.SaveLog(0, content.refOid + "退款推送没有找到对应的订单！！");
                }
            }
            catch (Exception ex)
            {
                // The whole payload is logged together with the error. Writes made before the
                // failure remain, because no transaction wraps them.
                XLog.SaveLog(0, res + "|refund|1|" + ex.Message);
            }
        }
    }
}
