/*
 * Receives HTTP callbacks and form posts and runs the public parameterless method whose name is
 * given in the t parameter, using reflection and the shared context held in con. Three delivery
 * push actions follow one flow: confirm shipment through apiHelper unless the id contains N or S,
 * store a CeErpExpressInfo row, log it, and queue an S_BuChaJia row with state 7. Other actions
 * mark returned or halted cells, ship top-up orders found through view_erptradecell, and read or
 * save per-order form data, which can move sibling cells into design.
 */
using System;
using System.Text;
using System.Web;
using Utils;
using SQLData;
using System.Data;
using BizCom;
using System.Collections.Generic;
using SiteCore.taoObj;
using System.Reflection;
using System.Net.Http;
using SiteCore.TimerHandler;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Castle.ActiveRecord;

namespace SiteCore.Handler
{
    /// <summary>
    /// noti 的摘要说明
    /// </summary>
    public class noti : BaseHandler,IHttpHandler
    {
        /// <summary>
        /// GetMethod(t) matches only a public method with exactly that name and casing. For
        /// example, t=sendNotify reaches sendNotify, while an unknown or differently cased name
        /// yields null and an error reply. A request without t writes nothing.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            if (BaseHandler.UrlParmsCheck("t"))
            {
                string t = GetString("t");
                MethodInfo method;
                Type thisType = this.GetType();
                method = thisType.GetMethod(t);
                // con is set before the null check and before Invoke because the action methods
                // write their replies through con.Response.
                con = context;
                if (method == null)
                {
                    conError("服务器返回错误");
                    return;
                }
                this.successFlag = false;
                // These headers are set before the action runs, so every reply, success or error,
                // is marked as JSON and allowed from any origin.
                context.Response.ContentType = "application/json";
                context.Response.Headers.Set("Access-Control-Allow-Origin", "*");
                try
                {
                    // Invoke passes no arguments, so every dispatch target must take no parameters
                    // and read its input from the posted form itself.
                    method.Invoke(this, null);
                }
                catch (Exception ex)
                {
                    // Exceptions raised inside the invoked method arrive wrapped in a
                    // TargetInvocationException, so the inner exception's message is logged when
                    // there is one, prefixed with the method name.
                    XLog.SaveLog(0, t + ":" + (ex.InnerException ?? ex).Message);
                    conError("服务器返回错误");
                }
                finally
                {

                }
            }
        }

        //微信推送提醒公用接口
        public void sendNotify()
        {
            // Both title and oid must be posted. The notification goes to WxPush.sendMonitorMsg,
            // and success is reported once that call returns.
            if (BaseHandler.UrlPostParmsCheck("title,oid"))
            {
                String msg_title = BaseHandler.GetPostString("title");
                String oid = BaseHandler.GetPostString("oid");
                WxPush.sendMonitorMsg(msg_title, oid);
                conSuccess("已发送");
            }
            else
            {
                conError("没有发送成功！");
            }
        }


        //领淘发货推送
        public void  LT_ERP_delivery_push()  {
            // Only tbtid is required; outsid and cpcode are read as posted.
            if (BaseHandler.UrlPostParmsCheck("tbtid")){
                String tbTid = BaseHandler.GetPostString("tbtid");
                String outSid = BaseHandler.GetPostString("outsid");
                String cpCode = BaseHandler.GetPostString("cpcode");
                tbTid = tbTid.Trim();
                // The trimmed id is looked up as a CeErpTrade. A null result is still accepted
                // below when the id contains an uppercase N or S.
                CeErpTrade erpTrade = CeErpTrade.Get(tbTid);
                
                // Example: tbtid "N1001" with no CeErpTrade passes this check and skips the API
                // call. "1001" with no CeErpTrade gets the not-found error instead.
                if (erpTrade!=null || tbTid.IndexOf("N")!=-1 || tbTid.IndexOf("S") != -1)
                {
                    String res = "";
                    if (tbTid.IndexOf("N") != -1 || tbTid.IndexOf("S") != -1)
                    {
                        res = "发货成功";
                    }
                    else
                    {
                        // The carrier code is mapped through GetD3ComCode, and the online shipping
                        // API is then called with the stored trade's tid and posCode.
                        String d3ComCode = commonHelper.GetD3ComCode(cpCode, cpCode);
                        res = apiHelper.API_LogisticsOnlineSend(erpTrade.tid, erpTrade.posCode, d3ComCode, outSid);
                    }
                    // Success is judged by whether the returned text contains 发货成功 (shipped
                    // successfully).
                    if (res.IndexOf("发货成功") != -1)
                    {
                        try
                        {
                            // The express record keeps the id as posted and uses cpcode for both
                            // the company code and the company name.
                            CeErpExpressInfo expire = new CeErpExpressInfo();
                            expire.tid = tbTid;
                            expire.out_sid = outSid;
                            expire.company_code = cpCode;
                            expire.company_name = cpCode;
                            expire.deliveryType = "发货成功";
                            expire.print_time = new DateTime?(DateTime.Now);
                            expire.printUser = "裕恒";

                            expire.Create();

                            // Updating related orders and inserting the top-up delivery both need
                            // the trade's tid and posCode, so they run only when a CeErpTrade was
                            // found, never for N or S ids.
                            if (erpTrade != null) { 
                                commonHelper.UpdateRelationOrder(erpTrade.tid);
                                commonHelper.insertToBuchaForDelivery(erpTrade.tid, erpTrade.posCode, cpCode, outSid);
                            }
                            LogHelper.addLog(tbTid, 0, "裕恒接口-发货成功-" + cpCode + "-" + outSid, 0);
                            StringBuilder strsql = new StringBuilder();
                            // Placeholder {1} receives the id with single quotes doubled for the
                            // SQL literal, and {0} receives the order state 7, so the values land
                            // in ctid and orderState respectively.
                            strsql.AppendFormat("insert into S_BuChaJia(ctid,orderState,dotype,addtime) values('{1}',{0},'updatestate_shipped',getdate());", 7, tbTid.Replace("'", "''"));
                            ComBase<CeErpTradeCell>.ExecuteNonQuery(strsql.ToString());

                            returnSuccessMsg("记录及同步成功");
                        }
                        catch (Exception ex)
                        {
                            XLog.SaveLog(0, "裕恒接口发货成功后更新数据失败，" + ex.Message);
                            returnErrorMsg("发货成功后更新数据失败");
                        }
                        return;
                    }
                    else
                    {
                        string msg = commonHelper.KeepChinese(res);
                        // When the API does not report success, its raw response is logged with
                        // the id and tracking number.
                        XLog.SaveLog(0, "裕恒接口-打单后发货失败，" + tbTid + "," + outSid + "," + res);
                        try
                        {
                            // The tracking number is still saved as an express row in this branch,
                            // and the caller gets a success reply if that insert works.
                            CeErpExpressInfo expire = new CeErpExpressInfo();
                            expire.tid = tbTid;
                            expire.out_sid = outSid;
                            expire.company_code = cpCode;
                            expire.company_name = cpCode;
                            expire.deliveryType = "发货成功";
                            expire.print_time = new DateTime?(DateTime.Now);
                            expire.printUser = "裕恒";

                            expire.Create();
                            returnSuccessMsg("记录成功！");

                        }
                        catch (Exception ex)
                        {
                            XLog.SaveLog(0, "裕恒接口记录快递号，失败，" + ex.Message);
                            returnErrorMsg("记录快递号失败");
                        }
                    }

                }
                else
                {
                    returnErrorMsg("找不到对应订单记录，核对淘宝订单号");
                }
            }
            else {
                returnErrorMsg("缺少必要的参数");
            }
        }

        //领淘退单推送
        public void LT_ERP_order_err_report() { 
            // Handles a return from the supplier side; the id is first tried as a cell's own ctid.
            if (BaseHandler.UrlPostParmsCheck("tbtid")) {
                String tbTid = BaseHandler.GetPostString("tbtid");
                String reason = BaseHandler.GetPostString("errdis");
                tbTid = tbTid.Trim();
                CeErpTradeCell erpTrade=null;
                // An empty id skips the ctid lookup and falls through to the tid query below.
                if (tbTid != "")
                {
                    erpTrade = CeErpTradeCell.GetByCtid(tbTid);
                }
                if (erpTrade != null)
                {
                    // A matched cell is flagged as returned, with the posted errdis text as
                    // reason, and is no longer verified to the supplier. State 6 is moved back to
                    // 5; any other state is kept.
                    erpTrade.IsVerifyToSupplier = false;
                    erpTrade.IsReturn = 1;
                    erpTrade.ReturnTime = DateTime.Now;
                    erpTrade.ReturnReason = reason;
                    if (erpTrade.OrderState == 6){ 
                        erpTrade.OrderState = 5;
                    }
                    erpTrade.Update();

                  

                    // The log records the cell's state after the change.
                    LogHelper.addLog(erpTrade.ctid, 0, "裕恒接口-供应商退回下单", erpTrade.OrderState);
                    returnSuccessMsg("操作成功！");

                }
                else {

                    StringBuilder sbCommon = new StringBuilder();
                    // When the id is not a ctid, it is matched as a parent tid among cells in
                    // state 6 with SupplierId 8.
                    sbCommon.AppendFormat("select * from CE_ErpTradeCell where tid='{0}' and orderstate=6 and SupplierId=8",
                        tbTid.Replace("'", "''"));
                    DataTable dtCommon = DbHelper.DbConn.ExecuteDataset(sbCommon.ToString()).Tables[0];
                    // Exactly one matching row is required. Zero matches, or several (for example
                    // a tid with two cells both in state 6), give the error reply rather than
                    // picking one cell.
                    if (dtCommon.Rows.Count != 1) {
                        returnErrorMsg("匹配不到对应的淘宝单号，请直接发给领淘");
                    }else { 
                        //修改
                        StringBuilder sbCommon1 = new StringBuilder();
                        // The update repeats the state 6 and SupplierId 8 conditions, so a row
                        // that changed after the select is left alone. A null reason is stored as
                        // empty text.
                        sbCommon1.AppendFormat("update CE_ErpTradeCell with(rowlock) set IsVerifyToSupplier=0,IsReturn=1,ReturnTime=getdate(),ReturnReason='{1}',OrderState=5  where ctid='{0}' and orderstate=6 and SupplierId=8;",
                        dtCommon.Rows[0]["ctid"].ToString().Replace("'", "''"), reason == null ? "" : reason.Replace("'", "''"));
                        DbHelper.DbConn.ExecuteNonQuery(sbCommon1.ToString());

                        // This branch logs state 0, whereas the ctid branch logs the cell's new
                        // state.
                        LogHelper.addLog(dtCommon.Rows[0]["ctid"].ToString(), 0, "裕恒接口-供应商退回下单", 0);
                        returnSuccessMsg("操作成功");
                    }
                }
            }
            else
            {
                returnErrorMsg("缺少必要的参数");
            }
        }

        //印艺发货推送
        public void LT_ERP_YY_DELIVERY_PUSH()
        {
            // Same flow as LT_ERP_delivery_push; only the printUser value and the log prefixes
            // differ.
            if (BaseHandler.UrlPostParmsCheck("tbtid"))
            {
                String tbTid = BaseHandler.GetPostString("tbtid");
                String outSid = BaseHandler.GetPostString("outsid");
                String cpCode = BaseHandler.GetPostString("cpcode");
                tbTid = tbTid.Trim();
                CeErpTrade erpTrade = CeErpTrade.Get(tbTid);
                if (erpTrade != null || tbTid.IndexOf("N") != -1 || tbTid.IndexOf("S") != -1)
                {
                    String res = "";
                    if (tbTid.IndexOf("N") != -1 || tbTid.IndexOf("S") != -1)
                    {
                        res = "发货成功";
                    }
                    else
                    {
                        String d3ComCode = commonHelper.GetD3ComCode(cpCode, cpCode);
                        res = apiHelper.API_LogisticsOnlineSend(erpTrade.tid, erpTrade.posCode, d3ComCode, outSid);
                    }
                    if (res.IndexOf("发货成功") != -1)
                    {
                        try
                        {
                            CeErpExpressInfo expire = new CeErpExpressInfo();
                            expire.tid = tbTid;
                            expire.out_sid = outSid;
                            expire.company_code = cpCode;
                            expire.company_name = cpCode;
                            expire.deliveryType = "发货成功";
                            expire.print_time = new DateTime?(DateTime.Now);
                            expire.printUser = "印艺";

                            expire.Create();

                            if (erpTrade != null)
                            {
                                commonHelper.UpdateRelationOrder(erpTrade.tid);
                                commonHelper.insertToBuchaForDelivery(erpTrade.tid, erpTrade.posCode, cpCode, outSid);
                            }
                            // Both the log entry and the S_BuChaJia insert use the id as posted,
                            // so N and S ids are recorded as well.
                            LogHelper.addLog(tbTid, 0, "印艺接口-发货成功-" + cpCode + "-" + outSid, 0);
                            StringBuilder strsql = new StringBuilder();
                            strsql.AppendFormat("insert into S_BuChaJia(ctid,orderState,dotype,addtime) values('{1}',{0},'updatestate_shipped',getdate());", 7, tbTid.Replace("'", "''"));
                            ComBase<CeErpTradeCell>.ExecuteNonQuery(strsql.ToString());
                            returnSuccessMsg("记录及同步成功");
                        }
                        catch (Exception ex)
                        {
                            XLog.SaveLog(0, "印艺接口发货成功后更新数据失败，" + ex.Message);
                            returnErrorMsg("发货成功后更新数据失败");
                        }
                        return;
                    }
                    else
                    {
                        string msg = commonHelper.KeepChinese(res);
                        XLog.SaveLog(0, "印艺接口-打单后发货失败，" + tbTid + "," + outSid + "," + res);
                        try
                        {
                            CeErpExpressInfo expire = new CeErpExpressInfo();
                            expire.tid = tbTid;
                            expire.out_sid = outSid;
                            expire.company_code = cpCode;
                            expire.company_name = cpCode;
                            expire.deliveryType = "发货成功";
                            expire.print_time = new DateTime?(DateTime.Now);
                            expire.printUser = "印艺";

                            expire.Create();
                            returnSuccessMsg("记录成功！");

                        }
                        catch (Exception ex)
                        {
                            XLog.SaveLog(0, "印艺接口记录快递号，失败，" + ex.Message);
                            returnErrorMsg("记录快递号失败");
                        }
                    }

                }
                else
                {
                    returnErrorMsg("找不到对应订单记录，核对淘宝订单号");
                }
            }
            else
            {
                returnErrorMsg("缺少必要的参数");
            }
        }

        //智韬发货推送
        public void LT_ERP_ZT_DELIVERY_PUSH()
        {
            // Same flow as the two delivery pushes above, again differing only in printUser and
            // log prefixes.
            if (BaseHandler.UrlPostParmsCheck("tbtid"))
            {
                String tbTid = BaseHandler.GetPostString("tbtid");
                String outSid = BaseHandler.GetPostString("outsid");
                String cpCode = BaseHandler.GetPostString("cpcode");
                tbTid = tbTid.Trim();
                // As in the other pushes, the CeErpTrade is required only for ids without N or S,
                // since only those call the shipping API.
                CeErpTrade erpTrade = CeErpTrade.Get(tbTid);
                if (erpTrade != null || tbTid.IndexOf("N") != -1 || tbTid.IndexOf("S") != -1)
                {
                    String res = "";
                    if (tbTid.IndexOf("N") != -1 || tbTid.IndexOf("S") != -1)
                    {
                        res = "发货成功";
                    }
                    else
                    {
                        String d3ComCode = commonHelper.GetD3ComCode(cpCode, cpCode);
                        res = apiHelper.API_LogisticsOnlineSend(erpTrade.tid, erpTrade.posCode, d3ComCode, outSid);
                    }
                    if (res.IndexOf("发货成功") != -1)
                    {
                        try
                        {
                            CeErpExpressInfo expire = new CeErpExpressInfo();
                            expire.tid = tbTid;
                            expire.out_sid = outSid;
                            expire.company_code = cpCode;
                            expire.company_name = cpCode;
                            expire.deliveryType = "发货成功";
                            expire.print_time = new DateTime?(DateTime.Now);
                            expire.printUser = "智韬";

                            expire.Create();

                            if (erpTrade != null)
                            {
                                commonHelper.UpdateRelationOrder(erpTrade.tid);
                                commonHelper.insertToBuchaForDelivery(erpTrade.tid, erpTrade.posCode, cpCode, outSid);
                            }
                            LogHelper.addLog(tbTid, 0, "智韬接口-发货成功-" + cpCode + "-" + outSid, 0);
                            StringBuilder strsql = new StringBuilder();
                            strsql.AppendFormat("insert into S_BuChaJia(ctid,orderState,dotype,addtime) values('{1}',{0},'updatestate_shipped',getdate());", 7, tbTid.Replace("'", "''"));
                            ComBase<CeErpTradeCell>.ExecuteNonQuery(strsql.ToString());
                            returnSuccessMsg("记录及同步成功");
                        }
                        catch (Exception ex)
                        {
                            XLog.SaveLog(0, "智韬接口发货成功后更新数据失败，" + ex.Message);
                            returnErrorMsg("发货成功后更新数据失败");
                        }
                        return;
                    }
                    else
                    {
                        string msg = commonHelper.KeepChinese(res);
                        XLog.SaveLog(0, "智韬接口-打单后发货失败，" + tbTid + "," + outSid + "," + res);
                        try
                        {
                            CeErpExpressInfo expire = new CeErpExpressInfo();
                            expire.tid = tbTid;
                            expire.out_sid = outSid;
                            expire.company_code = cpCode;
                            expire.company_name = cpCode;
                            expire.deliveryType = "发货成功";
                            expire.print_time = new DateTime?(DateTime.Now);
                            expire.printUser = "智韬";

                            expire.Create();
                            returnSuccessMsg("记录成功！");

                        }
                        catch (Exception ex)
                        {
                            XLog.SaveLog(0, "智韬接口记录快递号，失败，" + ex.Message);
                            returnErrorMsg("记录快递号失败");
                        }
                    }

                }
                else
                {
                    returnErrorMsg("找不到对应订单记录，核对淘宝订单号");
                }
            }
            else
            {
                returnErrorMsg("缺少必要的参数");
            }
        }

        //创温轩发货推送
        //类目，淘宝等各平台唯一订单编号、快递单号 
        public void LT_ERP_CHY_DELIVERY_PUSH()
        {
            // Only tbtid is required, and every posted value is trimmed before use.
            if (BaseHandler.UrlPostParmsCheck("tbtid"))
            {
                String tbTid = BaseHandler.GetPostString("tbtid").Trim();
                String outSid = BaseHandler.GetPostString("outsid").Trim();
                String cpCode = BaseHandler.GetPostString("cpcode").Trim();
                
                // The id is first looked up as a cell ctid so that after-sale cells can be handled
                // separately.
                CeErpTradeCell cell = CeErpTradeCell.GetByCtid(tbTid);
                //售后单处理
                if(cell != null && cell.isAfterSaleOrder == 1)
                {
                    // A cell with isAfterSaleOrder equal to 1 is set to state 7 and logged; no
                    // shipping call is made for it.
                    cell.OrderState = 7;
                    cell.Update();
                    LogHelper.addLog(tbTid, 0, "chy发货售后单-" + cpCode + "-" + outSid, 0);
                }else { 
                    //获取妈妈订单信息
                    string sql = "select top 1 * from view_erptradecell where ptid='" + tbTid.Replace("'", "''") + "';";
                    // Otherwise, the first view_erptradecell row whose ptid equals the id supplies
                    // the tid, posCode and status used for shipping.
                    DataTable dtCommon = DbHelper.DbConn.ExecuteDataset(sql.ToString()).Tables[0];
                    if (dtCommon.Rows.Count > 0)
                    {
                        string mmCtid = dtCommon.Rows[0]["tid"].ToString();
                        string mmPosCode = dtCommon.Rows[0]["posCode"].ToString();
                        string mmOrderstatus = dtCommon.Rows[0]["status"].ToString(); ;
                        // d3Code starts as the posted cpcode and is replaced by any CE_ErpMailInfo
                        // cpCode that contains it, with the last matching row winning. Example:
                        // posted AB with stored codes XAB and ABY ends as whichever of the two
                        // rows is read later.
                        string d3Code = cpCode;
                        string cpSql = "select * from CE_ErpMailInfo";
                        DataTable dtCp = DbHelper.DbConn.ExecuteDataset(cpSql.ToString()).Tables[0];
                        foreach (DataRow re in dtCp.Rows)
                        {
                            if (re["cpCode"].ToString().IndexOf(cpCode) != -1)
                            {
                                d3Code = re["cpCode"].ToString();
                            }
                        }
                        // Orders whose status is already SHIPPED, PART_SHIPPED, COMPLETE or CLOSE
                        // end here without another shipping call.
                        if (mmOrderstatus == "SHIPPED" || mmOrderstatus == "PART_SHIPPED" || mmOrderstatus == "COMPLETE" || mmOrderstatus == "CLOSE") {
                            return;
                        }
                        // A dummy send is tried first. Only if its text lacks the success phrase
                        // is an online send made with the resolved carrier code and tracking
                        // number.
                        string re1 = apiHelper.API_LogisticsDummySend(mmCtid, mmPosCode);
                        if (re1.IndexOf("发货成功") == -1)
                        {
                            string re2 = apiHelper.API_LogisticsOnlineSend(mmCtid, mmPosCode, d3Code, outSid);
                            if (re2.IndexOf("发货成功") == -1)
                            {
                                // A failed online send is written to the error log with the view's
                                // tid and posCode.
                                XLog.SaveLog(0, "chy补差价单实物发货失败，" + mmCtid + "," + mmPosCode + "," + re2);
                            }
                            else
                            {
                                LogHelper.addLog(mmCtid, 0, "chy补差价发货-" + d3Code + "-" + outSid, 0);
                            }
                        }
                        else
                        {
                            // A dummy send success is logged against the posted id, whereas an
                            // online send success is logged against the view's tid.
                            LogHelper.addLog(tbTid, 0, "chy补差价发货-" + d3Code + "-" + outSid, 0);
                        }
                    } 
                }
                
            }
        }

        //印艺快递停发推送
        public void LT_ERP_YY_STOP_DELIVERY()
        {
            if (BaseHandler.UrlPostParmsCheck("tbtid"))
            {
                String tbTid = BaseHandler.GetPostString("tbtid");
                tbTid = tbTid.Trim();
                CeErpTradeCell erpTrade = null;
                // The posted id is matched only as a cell ctid here; there is no tid fallback.
                erpTrade = CeErpTradeCell.GetByCtid(tbTid);
                
                if (erpTrade != null)
                {
                    // The halt applies only to a cell with IsRefund at or below 0 and OrderState
                    // 6. It clears supplier verification and sets UnusualTag 5 with the text for
                    // express delivery halted.
                    if( erpTrade.IsRefund <= 0 && erpTrade.OrderState == 6) { 
                        erpTrade.IsVerifyToSupplier = false;
                        erpTrade.UnusualTag = 5;
                        erpTrade.UnusualCon = "快递停发";
                        erpTrade.Update();

                        LogHelper.addLog(erpTrade.ctid, 0, "印艺接口-快递停发", erpTrade.OrderState);
                        returnSuccessMsg("操作成功！");
                    }else{ 
                        // An ineligible cell still gets a success-type reply, carrying the message
                        // that the order is not in the required state or has been refunded.
                        returnSuccessMsg("订单非下单完成状态或已退款！");
                    }
                }
                else
                {
                    returnErrorMsg("匹配不到对应的淘宝单号，请直接发给领淘");
                }
            }
            else
            {
                returnErrorMsg("缺少必要的参数");
            }
        }

        /// <summary>
        /// Returns the cell, its product and its saved form data as one JSON object assembled
        /// around JsonConvert output. A missing tid or a tid of "0" writes nothing.
        /// </summary>
        public void get_product_form_data()
        {
            String tid = BaseHandler.GetPostString("tid");
            if (tid != null && tid != "0")
            {
                tid = tid.Trim();
                CeErpTradeCell cell = CeErpTradeCell.GetByCtid(tid);
                CeErpProduct product = null;
                // The product is loaded only when the cell exists, so an unknown id gives null for
                // both tradeCell and product.
                if (cell != null) product = ComBase<CeErpProduct>.Get(cell.ProductId);
                CeErpOrderFormData lostTrade = CeErpOrderFormData.GetByTid(tid);
                StringBuilder result = new StringBuilder();
                result.Append("{");
                result.Append("\"success\":true,");
                // Each serialized object is inserted raw, so each key maps to a full JSON object
                // or to null.
                result.AppendFormat("\"tradeCell\":{0},", JsonConvert.SerializeObject(cell));
                result.AppendFormat("\"product\":{0},", JsonConvert.SerializeObject(product));
                result.AppendFormat("\"CeErpOrderFormData\":{0},", JsonConvert.SerializeObject(lostTrade));
                result.AppendFormat("\"code\":200,");
                result.AppendFormat("\"msg\":\"成功\"");
                result.Append("}");
                con.Response.Write(result.ToString());
            }
        }

        /// <summary>
        /// Saves the posted content as form data for every cell that shares the matched cell's
        /// parent tid, then may send those cells to design.
        /// </summary>
        public void save_product_form_data()
        {
            String tid = BaseHandler.GetPostString("tid");
            if (tid != null && tid != "0")
            {
                tid = tid.Trim();
                CeErpTradeCell cell = CeErpTradeCell.GetByCtid(tid);
                if (cell == null) 
                {
                    returnErrorMsg("单号查无订单");
                    return;
                }
                ;
                // Sibling cells are found through the matched cell's parent tid; a null tid is
                // queried as empty text, and quotes are doubled for the SQL literal.
                String calcTrade = string.Format("SELECT ctid FROM [dbo].[CE_ErpTradeCell] WHERE tid ='{0}'", (cell.tid ?? "").Replace("'", "''"));
                DataTable dt = DbHelper.DbConn.ExecuteDataset(calcTrade).Tables[0];
                String content = BaseHandler.GetPostString("content");
                int pid = BaseHandler.GetPostInt("id");
                CeErpOrderFormData eTrade = null;
                if (dt.Rows.Count > 0)
                {
                    List<CeErpTradeCell>  cctidlst = new List<CeErpTradeCell>();
                    foreach (DataRow r in dt.Rows)
                    {
                        String ctid = r["ctid"].ToString();
                        CeErpTradeCell cell_ = CeErpTradeCell.GetByCtid(ctid);
                        cctidlst.Add(cell_);
                        // Each sibling gets its existing form data record, or a new one. After the
                        // loop, eTrade holds the last sibling's record, and its userId later
                        // chooses the log user.
                        eTrade = CeErpOrderFormData.GetByTid(ctid);
                        if (eTrade == null)
                        {
                            eTrade = new CeErpOrderFormData();
                        }
                        eTrade.tid = ctid;
                        eTrade.content = content;

                        // A record with ID above 0 already exists and is updated. A new record
                        // also takes the posted userId before Create.
                        if (eTrade.ID > 0)
                        {
                            eTrade.Update();
                        }
                        else
                        {
                            eTrade.userId = BaseHandler.GetPostInt("userId");
                            eTrade.Create();
                        }
                    }
                    // Dispatch is attempted only while the matched cell's state is below 5. Each
                    // sibling's own state is checked again inside the loop.
                    if (cell.OrderState < 5)
                    {
                        foreach (CeErpTradeCell cell_1 in cctidlst)
                        {
                            //是否有导外接代码
                            try
                            {
                                // Only siblings with a non-empty seller_memo are dispatched. An
                                // exception for one sibling is logged, and the loop moves on to
                                // the next.
                                if (cell_1 != null && cell_1.seller_memo.Length > 0)
                                {
                                    if (cell_1.OrderState >= 5){
                                        // Log entries use the form data's userId when it is
                                        // positive, and user id 3542 otherwise.
                                        LogHelper.addLog(cell_1.ctid,eTrade.userId>0?eTrade.userId:3542, "外链派单:订单状态不正确！", cell_1.OrderState);
                                        continue;
                                    }
                                    // checkOrderListDesignInfo must return code 200 before
                                    // API_GetPrintData_CreateOrder is called for the sibling.
                                    designApiResponseVo reVal = commonHelper.checkOrderListDesignInfo(cell_1.tid);
                                    if (reVal != null && reVal.code == 200)
                                    {
                                        designApiResponseVo val_ = designHelper.API_GetPrintData_CreateOrder(cell_1, "SysAdmin");
                                        if (val_.code == 200)
                                        {
                                            // Only the exact message 设计共创：成功 moves the cell to
                                            // DESIGNING, with DesignUserId 3542, the current
                                            // WaitDesignTime and DispatchSort 2. Other code 200
                                            // replies are only logged.
                                            if (val_.msg == "设计共创：成功")
                                            {
                                                cell_1.OrderState = Convert.ToInt32(OrderState.DESIGNING);
                                                cell_1.DesignUserId = 3542;
                                                cell_1.WaitDesignTime = DateTime.Now;
                                                cell_1.DispatchSort = 2;
                                                cell_1.Update();
                                            }
                                        }
                                        LogHelper.addLog(cell_1.ctid, eTrade.userId > 0 ? eTrade.userId : 3542, "外链派单:" + val_.msg, Convert.ToInt32(OrderState.DESIGNING));
                                    }
                                    else
                                    {
                                        // A design check that does not return code 200 logs its
                                        // message, and the sibling is left unchanged.
                                        LogHelper.addLog(cell_1.ctid, eTrade.userId > 0 ? eTrade.userId : 3542, "外链派单:" + reVal.msg, Convert.ToInt32(OrderState.DESIGNING));
                                    }
                                    
                                }
                            }catch (Exception ex)
                            {
                                XLog.SaveLog(0, "外链派单:" + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // When the matched cell itself is at state 5 or above, no sibling is
                        // dispatched, and that state is logged.
                        LogHelper.addLog(cell.ctid, eTrade.userId > 0 ? eTrade.userId : 3542, "外链派单:订单状态不正确！", cell.OrderState);
                    }
                    
                }
                // The success reply is sent once a tid other than "0" matches a cell, whether or
                // not any dispatch took place.
                returnSuccessMsg("保存成功！");
            }
        }
    }
}
