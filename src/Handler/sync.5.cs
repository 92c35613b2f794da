/*
 * Serves grid lists of order lines from view_erptradecell and handles shipping and marker-flag
 * actions on those lines. Each list method reads posted filters and doubles their single quotes.
 * It adds one SQL fragment per non-empty filter, joins them with " and ", sets a sort order, and
 * passes the posted paging struct to WebCache.GetData. It then writes ds.TotalCount and the rows
 * as grid JSON. The shipping methods check the line's OrderState, call
 * apiHelper.API_LogisticsOnlineSend only for certain ctids, and on success update the line or its
 * express record, write logs and call the relation and follow-up helpers. Several lists limit
 * users with the "Supplier" post code to their own supplier ids.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Castle.ActiveRecord;
using NHibernate.Criterion;
using System.Text;
using Newtonsoft.Json;
using System.Data;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using BizCom;

namespace SiteCore.Handler
{
    public partial class sync : BaseHandler
    {

        /// <summary>
        /// 获取原始订单列表
        /// </summary>
        public void get_erp_allreturnlist()
        {

            // ds carries the posted paging settings into WebCache.GetData, and its TotalCount is
            // read after that call, so the same instance must be used for the query and for the
            // JSON output.
            DataStruct ds = GetPostStruct();
            // Each non-empty filter adds one fragment, and the fragments are joined with " and ",
            // so a row must meet every filter given. A blank field adds nothing.
            List<string> whereStr = new List<string>();

            // Doubling single quotes keeps the value inside its quoted SQL literal, so O'Neil
            // becomes O''Neil. The same escaping is applied to each text filter below, but not to
            // the date fields, which go to GetDateMinuteWhere instead.
            string ctid = GetPostString("ctid").Replace("'", "''");

            // The {0} placeholder appears twice, so one posted value is matched as a substring of
            // either ctid or orderSn.
            if (ctid.Length > 0)
                whereStr.Add(string.Format("(ctid like '%{0}%' or orderSn like '%{0}%')", ctid));

            string shopname = GetPostString("shopname").Replace("'", "''");
            // Shop is an exact match, while the other text filters here use LIKE with wildcards on
            // both sides.
            if (shopname.Length > 0)
                whereStr.Add(string.Format("seller_nick = '{0}'", shopname)); //店铺

            string buyer_nick = GetPostString("buyer_nick").Replace("'", "''");
            if (buyer_nick.Length > 0)
                whereStr.Add(string.Format("buyer_nick like '%{0}%'", buyer_nick));

            string customer = GetPostString("customer").Replace("'", "''");
            if (customer.Length > 0) //客服
                whereStr.Add(string.Format("CustomerTb like '%{0}%'", customer));

            string design = GetPostString("design").Replace("'", "''");
            if (design.Length > 0) //设计师
                whereStr.Add(string.Format("DesignUserName like '%{0}%'", design));

            string orderState = GetPostString("orderState").Replace("'", "''"); //订单状态
            if (orderState.Length > 0)
                whereStr.Add(string.Format("OrderState like '%{0}%'", orderState));

            string address = GetPostString("address").Replace("'", "''"); //地区
            if (address.Length > 0)
                whereStr.Add(string.Format("address like '%{0}%'", address));

            string seller_memo = GetPostString("seller_memo").Replace("'", "''");
            if (seller_memo.Length > 0)
                whereStr.Add(string.Format("seller_memo like '%{0}%'", seller_memo));

            string supplier = GetPostString("supplier").Replace("'", "''"); //供应商
            if (supplier.Length > 0)
                whereStr.Add(string.Format("SupplierName like '%{0}%'", supplier));

            // The date pair is handed to GetDateMinuteWhere with the column name, and only a
            // non-empty result is added, so an empty pair adds no condition.
            string date1 = GetPostString("date1"); //原始单付款时间
            string date2 = GetPostString("date2");
            string datewhere = GetDateMinuteWhere("pay_time", date1, date2);
            if (datewhere.Length > 0)
                whereStr.Add(datewhere);

            string backdate1 = GetPostString("backdate1"); //退货申请时间
            string backdate2 = GetPostString("backdate2");
            string backdatewhere = GetDateMinuteWhere("ReturnTime", backdate1, backdate2);
            if (backdatewhere.Length > 0)
                whereStr.Add(backdatewhere);

            // Each price bound is compared as a quoted literal and is independent of the other, so
            // price1=100 alone gives only payment >= '100'.
            string price1 = GetPostString("price1").Replace("'", "''"); //订单金额
            if (price1.Length > 0)
                whereStr.Add(string.Format("payment >= '{0}'", price1));

            string price2 = GetPostString("price2").Replace("'", "''");
            if (price2.Length > 0)
                whereStr.Add(string.Format("payment <= '{0}'", price2));

            string backreason = GetPostString("backreason").Replace("'", "''"); //退货原因
            if (backreason.Length > 0)
                whereStr.Add(string.Format("ReturnReason like '%{0}%'", backreason));

            // These two fixed conditions keep only lines with IsXianHuo=0 and a non-empty
            // ReturnTime, so lines with no return time never appear in this list.
            whereStr.Add(string.Format("IsXianHuo=0"));
            whereStr.Add(string.Format("ReturnTime != ''"));

            // backtype is not quote-escaped but passed through Convert.ToInt32, so a non-numeric
            // value throws FormatException before any query runs.
            string backtype = GetPostString("backtype"); //退货类型
            if (backtype.Length > 0)
                whereStr.Add(string.Format("IsReturn={0}", Convert.ToInt32(backtype)));

            // The sort order is newest FinishDesignTime first, even though the filters above are
            // about return and pay times.
            ds.Order = "FinishDesignTime desc";
            // The two fixed conditions mean MainWhere is never empty in this method, even when no
            // filter is posted.
            ds.MainWhere = string.Join(" and ", whereStr.ToArray());

            System.Data.DataTable dt = WebCache.GetData("view_erptradecell", ds);

            writeGridDataTableJson(ds.TotalCount, dt);

        }

        /// <summary>
        /// 获取售后单退货列表
        /// </summary>
        public void get_erp_aftersalereturnlist()
        {

            // Same filter handling as get_erp_allreturnlist. This list differs by forcing
            // IsReturn=3 and sorting by ReturnTime.
            DataStruct ds = GetPostStruct();
            List<string> whereStr = new List<string>();

            string ctid = GetPostString("ctid").Replace("'", "''");

            if (ctid.Length > 0)
                whereStr.Add(string.Format("(ctid like '%{0}%' or orderSn like '%{0}%')", ctid));

            string shopname = GetPostString("shopname").Replace("'", "''");
            if (shopname.Length > 0)
                whereStr.Add(string.Format("seller_nick = '{0}'", shopname)); //店铺

            string buyer_nick = GetPostString("buyer_nick").Replace("'", "''");
            if (buyer_nick.Length > 0)
                whereStr.Add(string.Format("buyer_nick like '%{0}%'", buyer_nick));

            string customer = GetPostString("customer").Replace("'", "''");
            if (customer.Length > 0) //客服
                whereStr.Add(string.Format("CustomerTb like '%{0}%'", customer));

            string design = GetPostString("design").Replace("'", "''");
            if (design.Length > 0) //设计师
                whereStr.Add(string.Format("DesignUserName like '%{0}%'", design));

            string orderState = GetPostString("orderState").Replace("'", "''"); //订单状态
            if (orderState.Length > 0)
                whereStr.Add(string.Format("OrderState like '%{0}%'", orderState));

            string address = GetPostString("address").Replace("'", "''"); //地区
            if (address.Length > 0)
                whereStr.Add(string.Format("address like '%{0}%'", address));

            string seller_memo = GetPostString("seller_memo").Replace("'", "''");
            if (seller_memo.Length > 0)
                whereStr.Add(string.Format("seller_memo like '%{0}%'", seller_memo));

            string supplier = GetPostString("supplier").Replace("'", "''"); //供应商
            if (supplier.Length > 0)
                whereStr.Add(string.Format("SupplierName like '%{0}%'", supplier));

            string date1 = GetPostString("date1"); //原始单付款时间
            string date2 = GetPostString("date2");
            string datewhere = GetDateMinuteWhere("pay_time", date1, date2);
            if (datewhere.Length > 0)
                whereStr.Add(datewhere);

            string backdate1 = GetPostString("backdate1"); //退货申请时间
            string backdate2 = GetPostString("backdate2");
            string backdatewhere = GetDateMinuteWhere("ReturnTime", backdate1, backdate2);
            if (backdatewhere.Length > 0)
                whereStr.Add(backdatewhere);

            string price1 = GetPostString("price1").Replace("'", "''"); //订单金额
            if (price1.Length > 0)
                whereStr.Add(string.Format("payment >= '{0}'", price1));

            string price2 = GetPostString("price2").Replace("'", "''");
            if (price2.Length > 0)
                whereStr.Add(string.Format("payment <= '{0}'", price2));

            // IsReturn=3 is always added. A posted backtype adds a second IsReturn condition
            // joined with and, so backtype=1 produces "IsReturn=3 and IsReturn=1" and returns no
            // rows, while backtype=3 changes nothing.
            whereStr.Add(string.Format("IsReturn=3")); //售后 退款/退货

            string backtype = GetPostString("backtype"); //退货类型
            if (backtype.Length > 0)
                whereStr.Add(string.Format("IsReturn={0}", Convert.ToInt32(backtype)));

            string backreason = GetPostString("backreason").Replace("'", "''"); //退货原因
            if (backreason.Length > 0)
                whereStr.Add(string.Format("ReturnReason like '%{0}%'", backreason));

            // Newest return application first.
            ds.Order = "ReturnTime desc";
            ds.MainWhere = string.Join(" and ", whereStr.ToArray());

            System.Data.DataTable dt = WebCache.GetData("view_erptradecell", ds);

            writeGridDataTableJson(ds.TotalCount, dt);

        }

        /// <summary>
        /// 获取服务完成单退款列表
        /// </summary>
        public void get_erp_xianhuoreturnlist()
        {

            // Lists lines with OrderState 6 and IsXianHuo=1 that have a return flag other than 3
            // and an IsRefund value of at most 1. Supplier-post users see only their own
            // suppliers.
            DataStruct ds = GetPostStruct();
            List<string> whereStr = new List<string>();

            string ctid = GetPostString("ctid").Replace("'", "''");

            if (ctid.Length > 0)
                whereStr.Add(string.Format("(ctid like '%{0}%' or orderSn like '%{0}%')", ctid));

            string shopname = GetPostString("shopname").Replace("'", "''");
            if (shopname.Length > 0)
                whereStr.Add(string.Format("seller_nick = '{0}'", shopname)); //店铺

            string buyer_nick = GetPostString("buyer_nick").Replace("'", "''");
            if (buyer_nick.Length > 0)
                whereStr.Add(string.Format("buyer_nick like '%{0}%'", buyer_nick));

            string customer = GetPostString("customer").Replace("'", "''");
            if (customer.Length > 0) //客服
                whereStr.Add(string.Format("CustomerTb like '%{0}%'", customer));

            string design = GetPostString("design").Replace("'", "''");
            if (design.Length > 0) //设计师
                whereStr.Add(string.Format("DesignUserName like '%{0}%'", design));

            string orderState = GetPostString("orderState").Replace("'", "''"); //订单状态
            if (orderState.Length > 0)
                whereStr.Add(string.Format("OrderState like '%{0}%'", orderState));

            string address = GetPostString("address").Replace("'", "''"); //地区
            if (address.Length > 0)
                whereStr.Add(string.Format("address like '%{0}%'", address));

            string seller_memo = GetPostString("seller_memo").Replace("'", "''");
            if (seller_memo.Length > 0)
                whereStr.Add(string.Format("seller_memo like '%{0}%'", seller_memo));

            string supplier = GetPostString("supplier").Replace("'", "''"); //供应商
            if (supplier.Length > 0)
                whereStr.Add(string.Format("SupplierName like '%{0}%'", supplier));

            // order_area is compared for exact equality with the IsSample column.
            string order_area = GetPostString("order_area").Replace("'", "''");
            if (order_area.Length > 0)
                whereStr.Add(string.Format("IsSample = '{0}'", order_area));

            string date1 = GetPostString("date1"); //原始单付款时间
            string date2 = GetPostString("date2");
            string datewhere = GetDateMinuteWhere("pay_time", date1, date2);
            if (datewhere.Length > 0)
                whereStr.Add(datewhere);

            string price1 = GetPostString("price1").Replace("'", "''"); //订单金额
            if (price1.Length > 0)
                whereStr.Add(string.Format("payment >= '{0}'", price1));

            string price2 = GetPostString("price2").Replace("'", "''");
            if (price2.Length > 0)
                whereStr.Add(string.Format("payment <= '{0}'", price2));

            // Users whose post code is "Supplier" only see rows whose SupplierId is in their
            // pemVend value. That value is placed as-is inside IN (...), so it has to be a
            // comma-separated id list in SQL form. Other posts get no supplier restriction here.
            string post_code = CurrentUser.UserPost.Post.Code;
            if (post_code == "Supplier")
            {
                whereStr.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }

            // Fixed conditions: OrderState 6, IsXianHuo 1, IsReturn above 0 but not 3, and
            // IsRefund at most 1. The IsReturn=3 rows shown by get_erp_aftersalereturnlist are
            // therefore excluded here.
            whereStr.Add(string.Format("OrderState=6 "));
            whereStr.Add(string.Format("IsXianHuo=1 "));
            whereStr.Add(string.Format("IsReturn>0 "));
            whereStr.Add(string.Format("IsReturn!=3"));
            whereStr.Add(string.Format("IsRefund<={0}", 1));

            // Rows with a higher MemoOpt come first, then IsSF, then the latest FinishPlaceTime.
            // reset_erp_memoopt clears MemoOpt to 0, which moves a row down this ordering.
            ds.Order = "MemoOpt desc,IsSF desc, FinishPlaceTime desc";
            ds.MainWhere = string.Join(" and ", whereStr.ToArray());

            System.Data.DataTable dt = WebCache.GetData("view_erptradecell", ds);

            writeGridDataTableJson(ds.TotalCount, dt);

        }

        /// <summary>
        /// 发货 orderState = 6 才可发货
        /// </summary>
        public void set_erp_orderdelivery()
        {
            // Everything below runs only when UrlPostParmsCheck accepts ctid.
            if (UrlPostParmsCheck("ctid"))
            {
                string ctid = GetPostString("ctid");

                CeErpTradeCell obj = null;
                // An empty ctid leaves obj null, which ends in the not-found error at the bottom.
                if (ctid != "")
                {
                    obj = CeErpTradeCell.GetByCtid(ctid);
                }

                if (obj != null)
                {
                    // The order of checks matters. Any state at or past Shipped is reported as a
                    // duplicate shipment, any other state that is not Placed is rejected, and only
                    // Placed goes on to ship.
                    if (obj.OrderState >= (int)EnumOrderState.Shipped)
                    {
                        returnErrorMsg("此单已发货，无需重复发货");
                    }
                    else if (obj.OrderState != (int)EnumOrderState.Placed)
                    {
                        returnErrorMsg("此单状态为非【下单完成】，无法发货");
                    }
                    else
                    {
                        string seller_nick = GetPostString("seller_nick"); //店铺
                        string comName = GetPostString("comName"); //物流公司名称
                        string comCode = GetPostString("comCode"); //物流公司编码
                        string outSid = GetPostString("outSid"); //物流编号
                        string deliveryType = GetPostString("deliveryType");
                        string delivery_memo = GetPostString("deliveryMemo"); //发货备注

                        // Only the tracking number is trimmed. It is the value sent to the API,
                        // stored on the line and the express record, and written to the log.
                        outSid = outSid.Trim();

                        // The line's tid points to the parent CeErpTrade. Its status and posCode
                        // are used below.
                        CeErpTrade tradeobj = CeErpTrade.Get(obj.tid);
                        if (tradeobj == null)
                        {
                            returnErrorMsg("找不到原始订单记录");
                        }
                        else
                        {
                            //原始单已发货
                            bool hasShip = false;
                            // If the parent trade already reports SHIPPED or COMPLETE, hasShip
                            // lets the local update go ahead even when the API message does not
                            // signal success.
                            if (tradeobj.status == "SHIPPED" || tradeobj.status == "COMPLETE")
                            {
                                hasShip = true;
                            }

                            string d3ComCode = "";
                            string msg = "";

                            //取得 物流配置 文件内的订单号，转换规则	
                            d3ComCode = commonHelper.GetD3ComCode(comCode, comCode);

                            // The API is called only when the ctid contains none of the letters N,
                            // P, A, X or S. For example, ctid "123456" calls the API, while
                            // "N123456" or "123S" skips it and uses the fixed message below.
                            if (obj.ctid.IndexOf("N") == -1 && obj.ctid.IndexOf("P") == -1 && obj.ctid.IndexOf("A") == -1 && obj.ctid.IndexOf("X") == -1 && obj.ctid.IndexOf("S") == -1)
                            {
                                msg = apiHelper.API_LogisticsOnlineSend(tradeobj.tid, tradeobj.posCode, d3ComCode, outSid);
                            }
                            else
                            {
                                // This fixed message contains both 发货成功 and true, so it always
                                // passes the success test that follows.
                                msg = "发货成功true";
                            }


                            // Success needs the message to contain both 发货成功 and true, or needs
                            // hasShip. A message with only 发货成功 and no true counts as a failure
                            // unless the trade was already shipped.
                            if ((msg.IndexOf("发货成功") != -1 && msg.IndexOf("true") != -1) || hasShip)
                            {
                                // The line becomes Shipped, gets the trimmed tracking number and
                                // has MemoOpt cleared in one Update. After this, a repeat call
                                // hits the duplicate-shipment branch.
                                obj.OrderState = (int)EnumOrderState.Shipped; //发货成功
                                obj.OutSid = outSid;
                                obj.MemoOpt = 0;
                                obj.Update();
                                commonHelper.aftersaleSend(obj.ctid, comName, outSid);
                                commonHelper.UpdateRelationOrder(obj.ctid);
                                // The express record is keyed by the posted ctid.
                                // set_erp_multidelivery looks records up by ctid through
                                // CeErpExpressInfo.GetByCtid.
                                CeErpExpressInfo logObj = new CeErpExpressInfo();
                                logObj.tid = ctid;
                                logObj.out_sid = outSid;
                                logObj.company_code = comCode;
                                logObj.company_name = comName;
                                logObj.delivery_memo = delivery_memo;
                                logObj.supplierUserName = commonHelper.getSupplierNameById(obj.SupplierId);
                                logObj.deliveryType = deliveryType;
                                logObj.Create();
                                // The success message is issued before the second
                                // UpdateRelationOrder call, the insertToBuchaForDelivery call, the
                                // Deliver status record and the log entry. All of these come after
                                // it in this method.
                                returnSuccessMsg("发货操作成功！");
                                commonHelper.UpdateRelationOrder(obj.ctid);
                                commonHelper.insertToBuchaForDelivery(tradeobj.tid, tradeobj.posCode, d3ComCode, outSid);
                                CeErpSukuraData.createInfo(obj.ctid, (int)SukuraStatusEnum.Deliver);
                                //记录日志
                                LogHelper.addLog(obj.ctid, CurrentUser.UserID, "发货-" + comName + "-" + outSid, obj.OrderState, 0);
                            }
                            else
                            {
                                // Only the Chinese characters of the API message go into the
                                // user-facing error, while XLog keeps the raw message with the
                                // trade tid and the converted company code.
                                string faildMsg = commonHelper.KeepChinese(msg);
                                returnErrorMsg("淘宝发货失败!" + faildMsg + "----物流编码：" + d3ComCode);
                                XLog.SaveLog(0, "发货接口失败，" + obj.tid + msg + "----物流编码：" + d3ComCode);
                            }
                        }
                    }
                }
                else
                    returnErrorMsg("找不到订单记录");
            }
        }
        /// <summary>
        /// Batch-ships the comma-separated ctids posted as tids, using express records already
        /// stored for each ctid. Each line's outcome is written to its express record's state and
        /// delivery_memo, not to the response. Once at least one id is given, the response is
        /// always "操作完成".
        /// </summary>
        public void set_erp_multidelivery()
        {
            string ctids = GetPostString("tids");

            // RemoveEmptyEntries drops empty pieces, so "a,,b" yields two ids, while "" or ","
            // yields none and returns the error.
            string[] arrayct = ctids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (arrayct.Length == 0)
            {
                returnErrorMsg("发货不能为空");
                return;
            }

            for (int i = 0; i < arrayct.Length; i++)
            {
                string ctid = arrayct[i];
                if (ctid.Length <= 0)
                {
                    continue;
                }
                // A ctid without an express record is skipped with nothing recorded. The record
                // provides the company code, company name and tracking number used below.
                CeErpExpressInfo logObj = CeErpExpressInfo.GetByCtid(ctid); //关联订单号存储
                if (logObj != null)
                {
                    StringBuilder sql = new StringBuilder();
                    // The view row is read by direct SQL, with the ctid's quotes doubled. Row 0
                    // supplies OrderState, status, tid and posCode. If no row is found, the
                    // express record is left unchanged.
                    sql.AppendFormat("select * from view_ErpTradeCell where ctid='{0}';", @ctid.Replace("'", "''"));
                    DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql.ToString()).Tables[0];
                    if (dt.Rows.Count > 0)
                    {
                        // An already shipped line is marked 异常 with isMultiDelivery set to Apply.
                        // A non-Placed line, below, is marked 异常 without changing isMultiDelivery.
                        if (Convert.ToInt32(dt.Rows[0]["OrderState"]) >= (int)EnumOrderState.Shipped)
                        {
                            logObj.delivery_memo = "此单状态为【已发货】,无需重复发货";
                            logObj.state = "异常";
                            logObj.isMultiDelivery = (int)EnumCeIsApply.Apply;
                            logObj.Update();
                            continue;
                        }
                        if (Convert.ToInt32(dt.Rows[0]["OrderState"]) != (int)EnumOrderState.Placed)
                        {
                            logObj.delivery_memo = "此单状态为非【下单完成】，无法发货";
                            logObj.state = "异常";
                            logObj.Update();
                            continue;
                        }
                        bool hasShip = false;
                        // An already shipped parent trade sets isMultiDelivery here. The value is
                        // saved only by one of the later Update calls on logObj.
                        if (dt.Rows[0]["status"].ToString() == "SHIPPED" || dt.Rows[0]["status"].ToString() == "COMPLETE")
                        {
                            hasShip = true;
                            logObj.isMultiDelivery = (int)EnumCeIsApply.Apply;
                        }
                        // A ctid containing N skips the API. Instead, a row is inserted into
                        // S_BuChaJia with the Shipped state value and the trade tid, and then the
                        // line is logged, the relation update runs and the record is marked 发货成功.
                        if (ctid.IndexOf("N") != -1)
                        {
                            StringBuilder sqlStr = new StringBuilder();
                            // The placeholder order is swapped: {1} takes the trade tid as ctid,
                            // and {0} takes the numeric Shipped state.
                            sqlStr.AppendFormat("insert into S_BuChaJia(ctid,orderState,dotype,addtime) values('{1}',{0},'updatestate_shipped',getdate());", (int)BizCom.EnumOrderState.Shipped, dt.Rows[0]["tid"].ToString());
                            ComBase<CeErpTradeCell>.ExecuteNonQuery(sqlStr.ToString());
                            LogHelper.addLog(ctid, CurrentUser.UserID, "批量发货-" + logObj.company_code + "-" + logObj.out_sid, 0, 0);
                            commonHelper.UpdateRelationOrder(ctid);
                            logObj.delivery_memo = "发货成功";
                            logObj.state = "发货成功";
                            logObj.isMultiDelivery = (int)EnumCeIsApply.Apply;
                            logObj.Update();
                            continue;
                        }
                        // Every ctid without N reaches the API in this method, using the company
                        // code and name stored on the express record.
                        string d3ComCode = commonHelper.GetD3ComCode(logObj.company_code, logObj.company_name);
                        string msg = apiHelper.API_LogisticsOnlineSend(dt.Rows[0]["tid"].ToString(), dt.Rows[0]["posCode"].ToString(), d3ComCode, logObj.out_sid);
                        // This uses the same success rule as set_erp_orderdelivery: both 发货成功 and
                        // true in the message, or a parent trade already SHIPPED or COMPLETE.
                        if ((msg.IndexOf("发货成功") != -1 && msg.IndexOf("true") != -1) || hasShip)
                        {
                            // On success, the express record is marked, and the relation update,
                            // the Deliver status record, the insertToBuchaForDelivery call and the
                            // log run, all keyed by this ctid.
                            logObj.delivery_memo = "发货成功";
                            logObj.state = "发货成功";
                            logObj.isMultiDelivery = (int)EnumCeIsApply.Apply;
                            logObj.Update();
                            commonHelper.UpdateRelationOrder(ctid);
                            CeErpSukuraData.createInfo(ctid, (int)SukuraStatusEnum.Deliver);
                            commonHelper.insertToBuchaForDelivery(dt.Rows[0]["tid"].ToString(), dt.Rows[0]["posCode"].ToString(), d3ComCode, logObj.out_sid);
                            LogHelper.addLog(ctid, CurrentUser.UserID, "批量发货-" + logObj.company_code + "-" + logObj.out_sid, 0, 0);
                        }
                        else
                        {
                            // On failure, the raw API message and the converted company code are
                            // kept in delivery_memo, so the reason can be seen later on the
                            // express record.
                            logObj.delivery_memo = msg + "---物流编码:" + d3ComCode;
                            logObj.state = "异常";
                            logObj.Update();
                        }
                    }
                }
            }
            // This runs once after the loop, whatever the per-line outcomes were.
            returnSuccessMsg("操作完成");
        }
        /// <summary>
        /// 做标识
        /// </summary>
        public void reset_erp_memoopt()
        {
            // Acknowledges the marker on one line. The current MemoOpt value is logged as a label,
            // and then MemoOpt is reset to 0.
            if (UrlPostParmsCheck("ctid"))
            {
                string ctid = GetPostString("ctid");

                CeErpTradeCell obj = null;
                if (ctid != "")
                {
                    obj = CeErpTradeCell.GetByCtid(ctid);
                }

                if (obj != null)
                {
                    string memo = "";
                    // MemoOpt values 1, 2 and 3 map to label text. Any other value logs "已确认："
                    // with an empty label, and MemoOpt is still reset.
                    if (obj.MemoOpt == 1)
                    {
                        memo = "“改稿”";
                    }
                    else if (obj.MemoOpt == 2)
                    {
                        memo = "“定稿”";
                    }
                    else if (obj.MemoOpt == 3)
                    {
                        // Only value 3 also creates a FinishCheckGoods status record for the line.
                        memo = "“完成查货”";
                        CeErpSukuraData.createInfo(obj.ctid, (int)SukuraStatusEnum.FinishCheckGoods);
                    }

                    // The log is written with the current OrderState before MemoOpt is cleared, so
                    // it records the state at the time of acknowledgement.
                    LogHelper.addLog(obj.ctid, CurrentUser.UserID, "已确认：" + memo, obj.OrderState, 1);
                    obj.MemoOpt = 0;
                    obj.Update();
                    returnSuccessMsg("操作成功！");
                }
                else
                    returnErrorMsg("找不到记录");
            }
        }

        #region 查询接口/发货类
        /// <summary>
        /// 获取发货异常订单列表
        /// </summary>
        public void get_erp_deliveryunusual()
        {

            // Lists lines with OrderState 6 and UnusualTag 5, with the same text, date and price
            // filters as the other lists plus a FinishPlaceTime range and an UnusualCon search.
            DataStruct ds = GetPostStruct();
            List<string> whereStr = new List<string>();

            string ctid = GetPostString("ctid").Replace("'", "''");

            if (ctid.Length > 0)
                whereStr.Add(string.Format("(ctid like '%{0}%' or orderSn like '%{0}%')", ctid));

            string shopname = GetPostString("shopname").Replace("'", "''");
            if (shopname.Length > 0)
                whereStr.Add(string.Format("seller_nick = '{0}'", shopname)); //店铺

            string buyer_nick = GetPostString("buyer_nick").Replace("'", "''");
            if (buyer_nick.Length > 0)
                whereStr.Add(string.Format("buyer_nick like '%{0}%'", buyer_nick));

            string customer = GetPostString("customer").Replace("'", "''");
            if (customer.Length > 0) //客服
                whereStr.Add(string.Format("CustomerTb like '%{0}%'", customer));

            string design = GetPostString("design").Replace("'", "''");
            if (design.Length > 0) //设计师
                whereStr.Add(string.Format("DesignUserName like '%{0}%'", design));

            string seller_memo = GetPostString("seller_memo").Replace("'", "''");
            if (seller_memo.Length > 0)
                whereStr.Add(string.Format("seller_memo like '%{0}%'", seller_memo));

            string supplier = GetPostString("supplier").Replace("'", "''"); //供应商
            if (supplier.Length > 0)
                whereStr.Add(string.Format("SupplierName like '%{0}%'", supplier));

            string date1 = GetPostString("date1"); //原始单付款时间
            string date2 = GetPostString("date2");
            string datewhere = GetDateMinuteWhere("pay_time", date1, date2);
            if (datewhere.Length > 0)
                whereStr.Add(datewhere);

            // The second date pair filters on FinishPlaceTime, independently of the pay_time pair.
            string placedate1 = GetPostString("placedate1"); //打印时间
            string placedate2 = GetPostString("placedate2");
            string datewhere1 = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (datewhere1.Length > 0)
                whereStr.Add(datewhere1);

            string price1 = GetPostString("price1").Replace("'", "''"); //订单金额
            if (price1.Length > 0)
                whereStr.Add(string.Format("payment >= '{0}'", price1));

            string price2 = GetPostString("price2").Replace("'", "''");
            if (price2.Length > 0)
                whereStr.Add(string.Format("payment <= '{0}'", price2));

            // The reason text is matched as a substring of UnusualCon.
            string unusualcon = GetPostString("unusualcon").Replace("'", "''"); //异常原因
            if (unusualcon.Length > 0)
                whereStr.Add(string.Format("UnusualCon like '%{0}%'", unusualcon));

            // The same supplier restriction as in get_erp_xianhuoreturnlist, but here it is
            // applied in addition to any posted supplier name filter.
            string post_code = CurrentUser.UserPost.Post.Code;
            if (post_code == "Supplier")
            {
                whereStr.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }

            // Fixed conditions: OrderState 6, UnusualTag 5, and IsRefund at most 1.
            whereStr.Add(string.Format("OrderState = 6"));
            whereStr.Add(string.Format("UnusualTag = 5"));
            whereStr.Add(string.Format("IsRefund<={0}", 1));

            ds.Order = "FinishPlaceTime desc";
            ds.MainWhere = string.Join(" and ", whereStr.ToArray());

            System.Data.DataTable dt = WebCache.GetData("view_erptradecell", ds);

            writeGridDataTableJson(ds.TotalCount, dt);

        }

        /// <summary>
        /// 获取已发货订单列表
        /// 范围为时间范围在3个月内且未申请售前退款退货
        /// </summary>
        public void get_erp_deliveryedlist()
        {
            // Lists lines with OrderState 7 or 8 whose IsRefund is not 2. Without a ctid, a buyer
            // nick or a start pay date, results are limited to pay_time within the last 92 days.
            // Receiver fields are combined into one display string.
            DataStruct ds = GetPostStruct();
            List<string> whereStr = new List<string>();

            // ctid and buyer_nick are read here but applied only inside the branch further down,
            // because together with date1 they decide whether the 92-day window is used.
            string ctid = GetPostString("ctid").Replace("'", "''");

            string shopname = GetPostString("shopname").Replace("'", "''"); //店铺
            if (shopname.Length > 0)
                whereStr.Add(string.Format("seller_nick='{0}'", shopname));

            string buyer_nick = GetPostString("buyer_nick").Replace("'", "''");

            string customer = GetPostString("customer").Replace("'", "''"); //客服
            if (customer.Length > 0)
                whereStr.Add(string.Format("CustomerTb like '%{0}%'", customer));

            string design = GetPostString("design").Replace("'", "''"); //设计师
            if (design.Length > 0)
                whereStr.Add(string.Format("DesignUserName like '%{0}%'", design));

            string seller_memo = GetPostString("seller_memo").Replace("'", "''");
            if (seller_memo.Length > 0)
                whereStr.Add(string.Format("seller_memo like '%{0}%'", seller_memo));

            // The tracking number uses a prefix match, with no leading wildcard, so "SF12" matches
            // "SF1234" but not "XSF12".
            string logistics = GetPostString("logistics").Replace("'", "''"); //物流单号
            if (logistics.Length > 0)
                whereStr.Add(string.Format("(OutSid like '{0}%')", logistics));

            string date1 = GetPostString("date1");        //原始单付款时间
            string date2 = GetPostString("date2");
            string placedate1 = GetPostString("placedate1");      //打印时间
            string placedate2 = GetPostString("placedate2");
            string deliverydate1 = GetPostString("deliverydate1"); //发货时间
            string deliverydate2 = GetPostString("deliverydate2");

            string datewhere1 = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (datewhere1.Length > 0)
                whereStr.Add(datewhere1);

            string datewhere2 = GetDateMinuteWhere("delivery_time", deliverydate1, deliverydate2);
            if (datewhere2.Length > 0)
                whereStr.Add(datewhere2);

            string price1 = GetPostString("price1").Replace("'", "''");
            if (price1.Length > 0)
                whereStr.Add(string.Format("payment >= '{0}'", price1));

            string price2 = GetPostString("price2").Replace("'", "''");
            if (price2.Length > 0)
                whereStr.Add(string.Format("payment <= '{0}'", price2));

            // Any of ctid, date1 or buyer_nick turns off the 92-day window. Only shopname gives
            // the window, and date1 gives the posted pay range instead. Only date2 still gives the
            // window, and date2 is then unused.
            if (ctid.Length > 0 || date1.Length > 0 || buyer_nick.Length > 0)
            {
                if (ctid.Length > 0)
                    whereStr.Add(string.Format("(ctid like '%{0}%' or OrderSn like '%{0}%')", ctid));

                // In this list the buyer nick must match exactly, unlike the LIKE match in the
                // return lists.
                if (buyer_nick.Length > 0) //旺旺
                    whereStr.Add(string.Format("buyer_nick='{0}'", buyer_nick));

                string datewhere = GetDateMinuteWhere("pay_time", date1, date2);
                if (datewhere.Length > 0)
                    whereStr.Add(datewhere);
            }
            else
            {
                //时间区间 搜索范围
                whereStr.Add(string.Format("datediff(d,pay_time,getdate())<=92 "));
            }


            // Supplier-post users are limited to their pemVend ids, and any posted supplier name
            // is ignored. Other users can filter by supplier name instead.
            string post_code = CurrentUser.UserPost.Post.Code;
            if (post_code == "Supplier")
            {
                whereStr.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }
            else
            {
                string supplier = GetPostString("supplier").Replace("'", "''"); //供应商
                if (supplier.Length > 0)
                    whereStr.Add(string.Format("SupplierName like '%{0}%'", supplier));
            }

            // Fixed conditions: OrderState 7 or 8, and IsRefund not equal to 2.
            whereStr.Add(string.Format("(OrderState = 7 or OrderState=8)"));
            whereStr.Add(string.Format("IsRefund!={0}", 2));

            ds.Order = "MemoOpt desc, FinishPlaceTime desc";
            ds.MainWhere = string.Join(" and ", whereStr.ToArray());

            System.Data.DataTable dt = WebCache.GetData("view_erptradecell", ds);

            // Each row's receiver_address is rebuilt before the JSON is written. With name X,
            // mobile 100, province A, city B, district C and address D, it becomes "X   100
            // ABCD", with three spaces after name and mobile and none between the address parts.
            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    row["receiver_address"] = row["receiver_name"].ToString() + "   " + row["receiver_mobile"].ToString() + "   " + row["receiver_state"].ToString() + row["receiver_city"].ToString() + row["receiver_district"].ToString() + row["receiver_address"].ToString();
                }
            }
            writeGridDataTableJson(ds.TotalCount, dt);
        }

        /// <summary>
        /// Same filters and output as get_erp_deliveryedlist, with the extra fixed condition type =
        /// 'PDD'.
        /// </summary>
        public void get_erp_pdddeliveryed()
        {

            DataStruct ds = GetPostStruct();
            List<string> whereStr = new List<string>();

            string ctid = GetPostString("ctid").Replace("'", "''");

            string shopname = GetPostString("shopname").Replace("'", "''"); //店铺
            if (shopname.Length > 0)
                whereStr.Add(string.Format("seller_nick='{0}'", shopname));

            string buyer_nick = GetPostString("buyer_nick").Replace("'", "''");

            string customer = GetPostString("customer").Replace("'", "''"); //客服
            if (customer.Length > 0)
                whereStr.Add(string.Format("CustomerTb like '%{0}%'", customer));

            string design = GetPostString("design").Replace("'", "''"); //设计师
            if (design.Length > 0)
                whereStr.Add(string.Format("DesignUserName like '%{0}%'", design));

            string seller_memo = GetPostString("seller_memo").Replace("'", "''");
            if (seller_memo.Length > 0)
                whereStr.Add(string.Format("seller_memo like '%{0}%'", seller_memo));


            string logistics = GetPostString("logistics").Replace("'", "''"); //物流单号
            if (logistics.Length > 0)
                whereStr.Add(string.Format("(OutSid like '{0}%')", logistics));

            //原始单付款时间
            string date1 = GetPostString("date1");
            string date2 = GetPostString("date2");
            //打印时间
            string placedate1 = GetPostString("placedate1");
            string placedate2 = GetPostString("placedate2");
            //发货时间
            string deliverydate1 = GetPostString("deliverydate1");
            string deliverydate2 = GetPostString("deliverydate2");

            string datewhere1 = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (datewhere1.Length > 0)
                whereStr.Add(datewhere1);

            string datewhere2 = GetDateMinuteWhere("delivery_time", deliverydate1, deliverydate2);
            if (datewhere2.Length > 0)
                whereStr.Add(datewhere2);

            string price1 = GetPostString("price1").Replace("'", "''"); //订单金额
            if (price1.Length > 0)
                whereStr.Add(string.Format("payment >= '{0}'", price1));

            string price2 = GetPostString("price2").Replace("'", "''");
            if (price2.Length > 0)
                whereStr.Add(string.Format("payment <= '{0}'", price2));

            if (ctid.Length > 0 || date1.Length > 0 || buyer_nick.Length > 0)
            {
                if (ctid.Length > 0)
                    whereStr.Add(string.Format("(ctid like '%{0}%' or OrderSn like '%{0}%')", ctid));

                if (buyer_nick.Length > 0) //旺旺
                    whereStr.Add(string.Format("buyer_nick='{0}'", buyer_nick));

                string datewhere = GetDateMinuteWhere("pay_time", date1, date2);
                if (datewhere.Length > 0)
                    whereStr.Add(datewhere);
            }
            else
            {
                //时间区间 搜索范围
                whereStr.Add(string.Format("datediff(d,pay_time,getdate())<=92 "));
            }


            string post_code = CurrentUser.UserPost.Post.Code;
            if (post_code == "Supplier")
            {
                whereStr.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }
            else
            {
                string supplier = GetPostString("supplier").Replace("'", "''"); //供应商
                if (supplier.Length > 0)
                    whereStr.Add(string.Format("SupplierName like '%{0}%'", supplier));
            }

            whereStr.Add(string.Format("(OrderState = 7 or OrderState=8)"));
            // Only rows whose type column equals 'PDD' are returned.
            whereStr.Add(string.Format("type = 'PDD' "));
            whereStr.Add(string.Format("IsRefund!={0}", 2));

            ds.Order = "MemoOpt desc, FinishPlaceTime desc";
            ds.MainWhere = string.Join(" and ", whereStr.ToArray());

            System.Data.DataTable dt = WebCache.GetData("view_erptradecell", ds);
            // The receiver_address column is rebuilt the same way as in get_erp_deliveryedlist.
            foreach (DataRow row in dt.Rows)
            {
                row["receiver_address"] = row["receiver_name"].ToString() + "   " + row["receiver_mobile"].ToString() + "   " + row["receiver_state"].ToString() + row["receiver_city"].ToString() + row["receiver_district"].ToString() + row["receiver_address"].ToString();
            }
            writeGridDataTableJson(ds.TotalCount, dt);
        }

        /// <summary>
        /// Same as get_erp_pdddeliveryed, but for type = 'JD', and the ctid filter searches only
        /// the ctid column.
        /// </summary>
        public void get_erp_jddeliveryed()
        {

            DataStruct ds = GetPostStruct();
            List<string> whereStr = new List<string>();

            string ctid = GetPostString("ctid").Replace("'", "''");

            string shopname = GetPostString("shopname").Replace("'", "''"); //店铺
            if (shopname.Length > 0)
                whereStr.Add(string.Format("seller_nick='{0}'", shopname));

            string buyer_nick = GetPostString("buyer_nick").Replace("'", "''");

            string customer = GetPostString("customer").Replace("'", "''"); //客服
            if (customer.Length > 0)
                whereStr.Add(string.Format("CustomerTb like '%{0}%'", customer));

            string design = GetPostString("design").Replace("'", "''"); //设计师
            if (design.Length > 0)
                whereStr.Add(string.Format("DesignUserName like '%{0}%'", design));

            string seller_memo = GetPostString("seller_memo").Replace("'", "''");
            if (seller_memo.Length > 0)
                whereStr.Add(string.Format("seller_memo like '%{0}%'", seller_memo));

            //原始单付款时间
            string date1 = GetPostString("date1");
            string date2 = GetPostString("date2");
            //打印时间
            string placedate1 = GetPostString("placedate1");
            string placedate2 = GetPostString("placedate2");
            //发货时间
            string deliverydate1 = GetPostString("deliverydate1");
            string deliverydate2 = GetPostString("deliverydate2");

            string datewhere1 = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (datewhere1.Length > 0)
                whereStr.Add(datewhere1);

            string datewhere2 = GetDateMinuteWhere("delivery_time", deliverydate1, deliverydate2);
            if (datewhere2.Length > 0)
                whereStr.Add(datewhere2);

            string price1 = GetPostString("price1").Replace("'", "''"); //订单金额
            if (price1.Length > 0)
                whereStr.Add(string.Format("payment >= '{0}'", price1));

            string price2 = GetPostString("price2").Replace("'", "''");
            if (price2.Length > 0)
                whereStr.Add(string.Format("payment <= '{0}'", price2));

            if (ctid.Length > 0 || date1.Length > 0 || buyer_nick.Length > 0)
            {
                // Unlike the other two shipped lists, this ctid filter does not also search
                // OrderSn, so an OrderSn value finds nothing here.
                if (ctid.Length > 0)
                    whereStr.Add(string.Format("ctid like '%{0}%'", ctid));

                if (buyer_nick.Length > 0) //旺旺
                    whereStr.Add(string.Format("buyer_nick='{0}'", buyer_nick));

                string datewhere = GetDateMinuteWhere("pay_time", date1, date2);
                if (datewhere.Length > 0)
                    whereStr.Add(datewhere);
            }
            else
            {
                //时间区间 搜索范围
                whereStr.Add(string.Format("datediff(d,pay_time,getdate())<=92 "));
            }


            string post_code = CurrentUser.UserPost.Post.Code;
            if (post_code == "Supplier")
            {
                whereStr.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }
            else
            {
                string supplier = GetPostString("supplier").Replace("'", "''"); //供应商
                if (supplier.Length > 0)
                    whereStr.Add(string.Format("SupplierName like '%{0}%'", supplier));
            }

            whereStr.Add(string.Format("(OrderState = 7 or OrderState=8)"));
            // Only rows whose type column equals 'JD' are returned.
            whereStr.Add(string.Format("type = 'JD' "));
            whereStr.Add(string.Format("IsRefund!={0}", 2));

            ds.Order = "MemoOpt desc, FinishPlaceTime desc";
            ds.MainWhere = string.Join(" and ", whereStr.ToArray());

            System.Data.DataTable dt = WebCache.GetData("view_erptradecell", ds);
            foreach (DataRow row in dt.Rows)
            {
                // The same combined receiver string as in the other shipped lists.
                row["receiver_address"] = row["receiver_name"].ToString() + "   " + row["receiver_mobile"].ToString() + "   " + row["receiver_state"].ToString() + row["receiver_city"].ToString() + row["receiver_district"].ToString() + row["receiver_address"].ToString();
            }
            writeGridDataTableJson(ds.TotalCount, dt);
        }
        #endregion
    }

}
