/*
 * HTTP handler actions for ERP trade cells: search endpoints and state-changing endpoints. Each
 * search endpoint turns optional posted fields into SQL condition strings, joins them with " and
 * ", runs the result against a cached view through WebCache.GetData and writes grid JSON with the
 * view's total count. The other endpoints load one CeErpTradeCell by the posted ctid, change its
 * order, waybill or after-sale fields, and answer with success or error messages. The main
 * shipping path in set_erp_printwaybill runs in order: obtain a waybill code, fetch its print
 * data, report the shipment online, then update the cell and write a CeErpExpressInfo record.
 * Posted text goes through EscapeSqlValue before it is placed inside a quoted SQL literal, and the
 * user's post code decides extra row scoping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Text;
using Newtonsoft.Json;
using BizCom;
using SiteCore.taoObj;

namespace SiteCore.Handler
{
    public partial class sync : BaseHandler, IHttpHandler
    {
        /// <summary>
        /// Doubles each apostrophe so the value can sit between single quotes in a SQL literal, for
        /// example O'Neil becomes O''Neil; null becomes an empty string. No other character is
        /// changed, so % and _ in user input still act as LIKE wildcards in the LIKE filters below.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Searches view_ErpAllPlace for cells with OrderState of at least 6. Only the optional
        /// fields that are non-empty add a condition, and all conditions are combined with AND.
        /// </summary>
        public void get_erp_allplacelist()
        {
            DataStruct data = this.GetPostStruct();
            List<string> wh = new List<string>();
            string where;
            string ctid = BaseHandler.GetPostString("ctid");
            string nick = BaseHandler.GetPostString("shopname");
            if (nick.Length > 0) wh.Add(string.Format("seller_nick='{0}'", EscapeSqlValue(nick)));
            // nick is reused here for buyer_nick. Its condition is added only inside the branch
            // below, after the shop filter has already used the earlier value.
            nick = BaseHandler.GetPostString("buyer_nick");
            String cust = BaseHandler.GetPostString("customer");
            if (cust.Length > 0) { wh.Add(string.Format("CustomerTb like '%{0}%'", EscapeSqlValue(cust))); }
            String design = BaseHandler.GetPostString("design");
            if (design.Length > 0) { wh.Add(string.Format("DesignUserName like '%{0}%'", EscapeSqlValue(design))); }
            String memo = BaseHandler.GetPostString("seller_memo");
            if (memo.Length > 0) { wh.Add(string.Format("seller_memo like '%{0}%'", EscapeSqlValue(memo))); }
            String supplier = BaseHandler.GetPostString("supplier");
            if (supplier.Length > 0) { wh.Add(string.Format("SupplierName = '{0}'", EscapeSqlValue(supplier))); }
            string date1 = BaseHandler.GetPostString("date1");
            string date2 = BaseHandler.GetPostString("date2");

            string placedate1 = BaseHandler.GetPostString("placedate1");
            string placedate2 = BaseHandler.GetPostString("placedate2");

            // Only ctid, date1, buyer_nick or placedate1 enable this branch. A request that sends
            // only date2 or placedate2 falls to the default window below, and those dates are
            // ignored.
            if (ctid.Length > 0 || date1.Length > 0 || nick.Length > 0 || placedate1.Length > 0)
            {
                if (ctid.Length > 0) wh.Add(string.Format("(ctid like '%{0}%' or orderSn like '%{0}%')", EscapeSqlValue(ctid)));
                if (nick.Length > 0) wh.Add(string.Format("buyer_nick='{0}'", EscapeSqlValue(nick)));
                
                where = GetDateMinuteWhere("pay_time", date1, date2);
                
                // The helper may return an empty string, for example when both dates are blank. In
                // that case no condition is added.
                if (where.Length > 0) wh.Add(where);

                where = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
                if (where.Length > 0) wh.Add(where);
            }
            else
            {
                // With none of the four key filters, and ex_psize not positive, only rows paid in
                // the last 92 days by SQL Server datediff in days are listed.
                if (!(this.ex_psize > 0))
                {
                    wh.Add(string.Format("datediff(d,pay_time,getdate())<=92 "));
                }
                
            }
            string text2 = BaseHandler.GetPostString("price1");
            if (text2.Length > 0)
            {
                // The price bounds are sent as quoted literals. They are compared against payment
                // exactly as typed.
                wh.Add(string.Format("payment >= '{0}'", EscapeSqlValue(text2)));
            }
            string text3 = BaseHandler.GetPostString("price2");
            if (text3.Length > 0)
            {
                wh.Add(string.Format("payment <= '{0}'", EscapeSqlValue(text3)));
            }
            // A Supplier post only sees rows whose SupplierId is in the user's pemVend list. That
            // list is inserted into IN (...) as stored.
            string code = CurrentUser.UserPost.Post.Code;
            if (code == "Supplier")
            {
                wh.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }
            // These three conditions are always added, so the WHERE clause is never empty.
            wh.Add(string.Format("OrderState >= 6"));
            wh.Add(string.Format("IsSample != 2 "));
            //淘宝电子发货默认条件
            wh.Add(string.Format("isDianziOrder = 0 "));
            // Rows with a higher MemoOpt come first, then the most recently finished placements.
            data.Order = "MemoOpt desc, FinishPlaceTime desc";
            data.MainWhere = string.Join(" and ", wh.ToArray());
            // GetData fills data.TotalCount as well as returning the page. writeGridDataTableJson
            // reads that count afterwards.
            DataTable dt = WebCache.GetData("view_ErpAllPlace", data);
            foreach (DataRow row in dt.Rows)
            {
                // Replaces the address column for display with name, mobile and the full address.
                // The first fields are split by three spaces and the region parts are joined
                // without a separator, e.g. "Li   138...   ZhejiangHangzhouXihu No.1".
                row["receiver_address"] = row["receiver_name"].ToString() + "   " + row["receiver_mobile"].ToString() + "   " + row["receiver_state"].ToString()
                    + row["receiver_city"].ToString() + row["receiver_district"].ToString() + row["receiver_address"].ToString();
            }

            this.writeGridDataTableJson(data.TotalCount, dt);
        }
        //显示已备货订单列表
        public void get_erp_financeallplacelist()
        {
            // Same search shape as get_erp_allplacelist, but against view_erptradecell2. ctid and
            // orderSn must match exactly, supplier uses LIKE, every date and buyer filter applies
            // without a gating branch, and there is neither an OrderState floor nor a default
            // 92-day window.
            DataStruct data = this.GetPostStruct();
            List<string> wh = new List<string>();

            string ctid = BaseHandler.GetPostString("ctid");

            if (ctid.Length > 0) wh.Add(string.Format("(ctid ='{0}' or orderSn ='{0}')", EscapeSqlValue(ctid)));

            string nick = BaseHandler.GetPostString("shopname");
            if (nick.Length > 0) wh.Add(string.Format("seller_nick='{0}'", EscapeSqlValue(nick)));

            nick = BaseHandler.GetPostString("buyer_nick");
            if (nick.Length > 0) wh.Add(string.Format("buyer_nick='{0}'", EscapeSqlValue(nick)));
            String cust = BaseHandler.GetPostString("customer");
            if (cust.Length > 0) { wh.Add(string.Format("CustomerTb like '%{0}%'", EscapeSqlValue(cust))); }
            String design = BaseHandler.GetPostString("design");
            if (design.Length > 0) { wh.Add(string.Format("DesignUserName like '%{0}%'", EscapeSqlValue(design))); }
            String memo = BaseHandler.GetPostString("seller_memo");
            if (memo.Length > 0) { wh.Add(string.Format("seller_memo like '%{0}%'", EscapeSqlValue(memo))); }
            String supplier = BaseHandler.GetPostString("supplier");
            if (supplier.Length > 0) { wh.Add(string.Format("SupplierName like '%{0}%'", EscapeSqlValue(supplier))); }

            string date1 = BaseHandler.GetPostString("date1");
            string date2 = BaseHandler.GetPostString("date2");
            string where = GetDateMinuteWhere("pay_time", date1, date2);
            if (where.Length > 0) wh.Add(where);

            string placedate1 = BaseHandler.GetPostString("placedate1");
            string placedate2 = BaseHandler.GetPostString("placedate2");
            where = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (where.Length > 0) wh.Add(where);

            string price1 = BaseHandler.GetPostString("price1");
            if (price1.Length > 0)
            {
                wh.Add(string.Format("payment >= '{0}'", EscapeSqlValue(price1)));
            }
            string price2 = BaseHandler.GetPostString("price2");
            if (price2.Length > 0)
            {
                wh.Add(string.Format("payment <= '{0}'", EscapeSqlValue(price2)));
            }

            string code = CurrentUser.UserPost.Post.Code;
            

            if (code == "Supplier")
            {
                wh.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }
             
            wh.Add(string.Format("IsSample != 2 "));
            //淘宝电子发货默认条件
            wh.Add(string.Format("isDianziOrder = 0 "));

            data.Order = "MemoOpt desc, FinishPlaceTime desc";
            // Each filter is optional, but the IsSample and isDianziOrder conditions are always
            // present, so MainWhere is never empty.
            data.MainWhere = string.Join(" and ", wh.ToArray());

            DataTable dt = WebCache.GetData("view_erptradecell2", data);
            foreach (DataRow row in dt.Rows)
            {
                // Builds the same combined display address as the all-place list, overwriting
                // receiver_address in the returned table only.
                row["receiver_address"] = row["receiver_name"].ToString() + "   " + row["receiver_mobile"].ToString() + "   " + row["receiver_state"].ToString()
                    + row["receiver_city"].ToString() + row["receiver_district"].ToString() + row["receiver_address"].ToString();
            }
            this.writeGridDataTableJson(data.TotalCount, dt);

        }

        //获取打单记录
        public void get_erp_expresslist()
        {
            // ltype selects the logistics-record variant. A value of 1 limits results to rows with
            // a non-zero importUserId.
            int type = GetInt("ltype");
            DataStruct data = this.GetPostStruct();
            List<String> wh = new List<string>();
            // tid is reused as a scratch variable for each text field. Every non-empty field adds
            // a substring LIKE match on its own column.
            String tid = GetPostString("tid");
            if (tid.Length > 0) { wh.Add(String.Format("tid like '%{0}%'", EscapeSqlValue(tid))); }
            tid = GetPostString("out_sid");
            if (tid.Length > 0) { wh.Add(String.Format("out_sid like '%{0}%'", EscapeSqlValue(tid))); }
            tid = GetPostString("ImportUserName");
            if (tid.Length > 0) { wh.Add(String.Format("ImportUserName like '%{0}%'", EscapeSqlValue(tid))); }
            tid = GetPostString("import_file");
            if (tid.Length > 0) { wh.Add(String.Format("import_file like '%{0}%'", EscapeSqlValue(tid))); }
            tid = GetPostString("printman");
            if (tid.Length > 0) { wh.Add(String.Format("printUser like '%{0}%'", EscapeSqlValue(tid))); }
            string date1 = BaseHandler.GetPostString("date1");
            string date2 = BaseHandler.GetPostString("date2");
            string where = GetDateMinuteWhere("pay_time", date1, date2);
            if (where.Length > 0) wh.Add(where);
            string finishdate1 = BaseHandler.GetPostString("finishdate1");
            string finishdate2 = BaseHandler.GetPostString("finishdate2");

            where = GetDateMinuteWhere("print_time", finishdate1, finishdate2);
            if (where.Length > 0) wh.Add(where);
            //淘宝物流
            if (type == 1)
            {
                wh.Add(string.Format("importUserId !=0"));
            }
            string code = CurrentUser.UserPost.Post.Code;
            
            // A Supplier post is restricted to its pemVend supplier ids, as in the other lists.
            if (code == "Supplier")
            {
                wh.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }
            // With a page size of exactly 100000, the ordering that came from GetPostStruct is
            // kept. Any other size sorts rows with isMultiDelivery ascending first, then by newest
            // import_time.
            if (!(data.PageSize == 100000))
            {
                data.Order = "isMultiDelivery asc, import_time desc";
            }
            data.MainWhere = String.Join(" and ", wh.ToArray());
            // GetData also sets data.TotalCount, which is sent with the rows.
            DataTable dt = WebCache.GetData("view_ErpExpressInfo", data);
            this.writeGridDataTableJson(data.TotalCount, dt);
        }
        //补差价商品订单批量标记为发货
        public void set_erp_buchaorderdelivery()
        {
            // Marks a single cell as OrderState 7, but only when IsSample equals 2. When the ctid
            // parameter check fails, this method itself writes no response.
            if (BaseHandler.UrlPostParmsCheck("ctid"))
            {
                String ctid = BaseHandler.GetPostString("ctid");

                CeErpTradeCell tradeCell = null;
                if (ctid != "") tradeCell = CeErpTradeCell.GetByCtid(ctid);
                if (tradeCell != null)
                {
                    if (tradeCell.IsSample != 2)
                    {
                        returnErrorMsg("补差价单才能标记为已发货");
                        return;
                    }
                    // The log is written before the state changes, so it records the previous
                    // OrderState.
                    LogHelper.addLog(tradeCell.ctid, CurrentUser.UserID, "标记为已发货", tradeCell.OrderState, 1);
                    tradeCell.OrderState = 7;
                    tradeCell.Update();
                    returnSuccessMsg("操作成功！");
                }
                else returnErrorMsg("找不到记录");
            }

        }


        //获取菜鸟模板
        public void get_stdtemplates()
        {

            // Fetches the print template list. The text is converted to UTF-8 bytes and back
            // through GetUTF8String before it is inspected.
            String data = apiHelper.API_PrintTemplate();
            data = tmcHelper.GetUTF8String(System.Text.Encoding.UTF8.GetBytes(data));
            // A reply that contains both "error_message" and "false" counts as a failure. The
            // message sent back is the raw text from "error_code" up to where "success" begins;
            // for example, positions 10 and 40 give 30 characters. If "success" occurs before
            // "error_code", or is absent, Substring throws.
            if (data.IndexOf("error_message") != -1 && data.IndexOf("false") != -1)
            {
                int pos1 = data.IndexOf("error_code");
                int pos2 = data.IndexOf("success");
                String msg = data.Substring(pos1, pos2 - pos1);
                returnErrorMsg(msg);
                return;
            }
            // The empty check comes after the error check. An empty reply has no error markers, so
            // it reaches this point.
            if (data.Length <= 0)
            {
                returnErrorMsg("模板数据为空！");
                return;
            }
            ReturnSuccess(data);
            return;

        }
        /// <summary>
        /// 取消电子面单
        /// </summary>
        public void cancel_print_order()
        {
            // Cancels the electronic waybill of one cell through apiHelper.API_CancelPrint and
            // logs the raw API reply.
            if (UrlPostParmsCheck("ctid"))
            {
                String ctid = GetPostString("ctid");
                CeErpTradeCell tradeCell = null;
                if (ctid != "") tradeCell = CeErpTradeCell.GetByCtid(ctid);
                if (tradeCell != null)
                {
                    string result = "";


                    // LastBillWaybillCode is used when present. Only an exactly empty string falls
                    // back to OutSid.
                    string waybillCode = tradeCell.LastBillWaybillCode;
                    if (waybillCode == "")
                    {
                        waybillCode = tradeCell.OutSid;
                    }
                    result = apiHelper.API_CancelPrint(waybillCode);
                    XLog.SaveLog(0, "取消面单" + result);
                    // Success is decided by finding a fixed success phrase in the reply text. Any
                    // other reply is returned as an error, with the reply appended.
                    if (result.IndexOf("取消成功") != -1) returnSuccessMsg("取消成功");
                    else returnErrorMsg("取消面单失败" + result);
                }
                else returnErrorMsg("找不到订单记录");
            }

        }
        /// <summary>
        /// 创建菜鸟订单
        /// </summary>
        public void set_erp_printwaybill()
        {
            // Issues or reuses a waybill for a cell and returns its print data. When the cell is
            // in OrderState 6, it also reports the shipment online and moves the cell to 7.
            // Replies use returnSuccess with a JSON body whose success field is 0 or 1, even for
            // failures.
            if (UrlPostParmsCheck("ctid"))
            {
                String ctid = GetPostString("ctid");
                String cpcode = GetPostString("cpcode");
                String cpname = GetPostString("cpname");
                String together = GetPostString("together");
                bool isPrinted = false;
                CeErpTradeCell tradeCell = null;
                if (ctid != "") tradeCell = CeErpTradeCell.GetByCtid(ctid);
                if (tradeCell != null)
                {
                    // A cell in state 6 or 7 whose last attempt used the same cpcode and kept a
                    // waybill code reuses that code instead of requesting a new one. This is what
                    // makes a retry after a failed print-data fetch work.
                    if ((tradeCell.OrderState == 7 || tradeCell.OrderState == 6) && tradeCell.LastBillCpCode == cpcode && tradeCell.LastBillWaybillCode != "")
                    {
                        isPrinted = true;
                    }
                    // A cell flagged with IsSF > 0 rejects any cpcode that does not contain "SF".
                    // When no cell is found, processing still continues with a fresh waybill
                    // request for the posted ctid.
                    if (tradeCell.IsSF > 0 && cpcode.IndexOf("SF") == -1)
                    {
                        returnErrorMsg("此单标记使用顺丰发货，不能使用其他快递");
                        return;
                    }
                }
                String data = "";

                String orderCode = "";
                String printData = "";

                if (!isPrinted)
                {
                    // A reply containing "failure" is reported as success 0, with only its Chinese
                    // characters kept. The response is written before the cell is flagged and the
                    // log is saved.
                    data = apiHelper.API_GetWaybill(cpcode, ctid);
                    if (data.IndexOf("failure") != -1)
                    {
                        string temp = commonHelper.KeepChinese(data);
                        var rest = new { success = 0, message = "获取面单失败" + temp };
                        string json = JsonConvert.SerializeObject(rest);
                        returnSuccess(json);
                        // A specific marker text in the reply sets UnusualCon on the cell. The
                        // next shipping attempt can then see the stop condition.
                        if (data.IndexOf("停发") != -1 && tradeCell != null)
                        {
                            tradeCell.UnusualCon = "物流停发";
                            tradeCell.Update();
                        }
                        BizCom.XLog.SaveLog(0, "获取面单失败" + cpcode + ":" + data);
                        return;
                    }
                    if (data.IndexOf("errorMsg") != -1)
                    {
                        // {"errorCode":"4020000","errorMsg":"仓配服务失败[CsiOrderSendCheckout]仓储系统出错"}
                        string temp = commonHelper.KeepChinese(data);
                        var rest = new { success = 0, message = "获取面单失败2" + temp };
                        string json = JsonConvert.SerializeObject(rest);
                        // In this branch the same marker also appends "-" plus UnusualCon to the
                        // trade's seller memo on the platform through API_TradeMemoUpdate.
                        if (data.IndexOf("停发") != -1 && tradeCell != null)
                        {
                            tradeCell.UnusualCon = "物流停发";
                            tradeCell.Update();

                            CeErpTrade trade = CeErpTrade.Get(tradeCell.tid);
                            if (trade != null)
                            {
                                String res = apiHelper.API_TradeMemoUpdate(trade.tid, trade.posCode, "", trade.seller_memo + "-" + tradeCell.UnusualCon);
                            }
                        }
                        returnSuccess(json);
                        BizCom.XLog.SaveLog(0, "获取面单失败2" + cpcode + ":" + data);
                        return;
                    }

                    //获取顺丰子母单Obj
                    Api_waybill_code_response_Obj fullObj = null;
                    try
                    {
                        // Any exception while converting or deserializing is caught, logged with
                        // the raw reply and reported as success 0 with the exception message.
                        data = tmcHelper.GetUTF8String(System.Text.Encoding.UTF8.GetBytes(data));
                        fullObj = JsonConvert.DeserializeObject<Api_waybill_code_response_Obj>(data);
                    }
                    catch (Exception ex)
                    {
                        BizCom.XLog.SaveLog(0, "生成fullObj" + data);
                        var rest1 = new { success = 0, message = "生成fullObj发生错误" + ex.Message };
                        String json = JsonConvert.SerializeObject(rest1);
                        returnSuccess(json);
                        return;
                    }

                    // Only the first content entry's waybillCode is used. Codes with "SFFQ-"
                    // anywhere in cpcode take the SF print-data call, and others take the general
                    // one.
                    if (fullObj.response.data.content.Count > 0)
                    {
                        //content为waybillCode列表
                        Api_waybill_code_response_Obj.ContentItem tarObj = fullObj.response.data.content[0];

                        if (cpcode.IndexOf("SFFQ-") != -1)
                        {
                            printData = apiHelper.API_GetPrintData_SF(tarObj.waybillCode);
                        }
                        else
                            printData = apiHelper.API_GetPrintData(tarObj.waybillCode);

                        orderCode = tarObj.waybillCode;
                    }
                    else
                    {
                        // A reply that parses but has an empty content list ends the request,
                        // because there is no waybill code to print.
                        BizCom.XLog.SaveLog(0, "生成fullObj找不到快递单号waybillCode" + data);
                        var rest1 = new { success = 0, message = "生成fullObj找不到快递单号waybillCode" };
                        String json = JsonConvert.SerializeObject(rest1);
                        returnSuccess(json);
                        return;
                    }
                }
                else
                {
                    //如果之前订单已经打印并失败
                    if (cpcode == "SFFQ-LY")
                    {
                        // When a stored waybill is reused, only the exact code "SFFQ-LY" takes the
                        // SF print-data call, while the fresh path matches any cpcode containing
                        // "SFFQ-".
                        printData = apiHelper.API_GetPrintData_SF(tradeCell.LastBillWaybillCode);
                    }
                    else
                        printData = apiHelper.API_GetPrintData(tradeCell.LastBillWaybillCode);
                    orderCode = tradeCell.LastBillWaybillCode;
                }

                // Print data counts as valid only if it contains "props" or "printData". Otherwise
                // cpcode and the waybill code are saved on the cell, and the cell's state stays
                // unchanged, so the next call with the same cpcode takes the reuse path above.
                if (printData.IndexOf("props") == -1 && printData.IndexOf("printData") == -1)
                {
                    //请求加密打印数据失败时，截止到准备打印阶段
                    //将快递单/物流公司，保存，此单状态保持【待发货】状态，再次打单时有不同判定
                    var resData3 = new
                    {
                        success = 0,
                        message = "获取加密打印数据失败"
                    };
                    String jdata = JsonConvert.SerializeObject(resData3);
                    returnSuccess(jdata);
                    if (tradeCell != null)
                    {
                        tradeCell.LastBillCpCode = cpcode;
                        tradeCell.LastBillWaybillCode = orderCode;
                        tradeCell.Update();
                    }
                    BizCom.XLog.SaveLog(0, "获取加密打印数据失败" + orderCode + printData);
                    return;
                }

                string tip = "";
                // Without a cell, no shipping step runs. tip stays empty and only the print data
                // is returned.
                if (tradeCell != null)
                {
                    CeErpTrade trade = CeErpTrade.Get(tradeCell.tid);
                    string result1 = "";
                    // A ctid containing "N" skips the online send call and is treated as already
                    // sent successfully.
                    if (ctid.IndexOf("N") != -1)
                    {
                        result1 = "发货成功";
                    }
                    else
                    {
                        // result1 stays empty when the trade is not found, so the success branch
                        // below cannot be taken.
                        if (trade != null) result1 = apiHelper.API_LogisticsOnlineSend(trade.tid, trade.posCode, cpcode, orderCode);
                    }
                    // The full shipping update runs only when the cell is still in state 6 and the
                    // send result contains the success phrase.
                    if (trade != null && tradeCell.OrderState == 6 && result1.IndexOf("发货成功") != -1)
                    {
                        // Failures in any of these follow-up writes are logged and swallowed. The
                        // caller still gets success 1 with the print data.
                        try
                        {
                            tip = "待发货";
                            tradeCell.OutSid = orderCode;
                            tradeCell.OrderState = 7;
                            tradeCell.IsUrgency = false;
                            // The last-bill fields are cleared so a later call does not treat this
                            // cell as a pending retry.
                            tradeCell.LastBillCpCode = "";
                            tradeCell.LastBillWaybillCode = "";
                            tradeCell.FinishDeliveryTime = DateTime.Now;
                            tradeCell.IsReturn = 0;
                            tradeCell.MemoOpt = 0;
                            tradeCell.Update();
                            commonHelper.aftersaleSend(tradeCell.ctid, cpcode, orderCode);

                            CeErpExpressInfo expressInfo = new CeErpExpressInfo();
                            expressInfo.tid = tradeCell.ctid;
                            expressInfo.out_sid = tradeCell.OutSid;
                            expressInfo.company_code = cpcode;
                            expressInfo.company_name = cpname;
                            expressInfo.supplierUserName = commonHelper.getSupplierNameById(tradeCell.SupplierId);
                            expressInfo.deliveryType = "发货成功";
                            expressInfo.print_time = DateTime.Now;
                            expressInfo.printUser = CurrentUser.UserName;
                            expressInfo.Create();

                            commonHelper.UpdateRelationOrder(tradeCell.ctid);
                            //如果是清仓商品，发货单同时记录到进销存产品流水中
                            CeErpSukuraData.createInfo(ctid, 4);

                            //自己发货反馈给采款系统
                            commonHelper.insertToBuchaForDelivery(trade.tid, trade.posCode, cpcode, orderCode);
                            LogHelper.addLog(ctid, CurrentUser.UserID, "发货成功-" + cpcode + "-" + orderCode, 0, 0);
                            // With together = "1", every other cell of the same tid and SupplierId
                            // that is still in state 6 is set to state 7 with the same OutSid in
                            // one UPDATE. String values are escaped, and SupplierId is written as
                            // a number.
                            if (together == "1")
                            {
                                StringBuilder strS = new StringBuilder();
                                strS.AppendFormat("update ce_erptradecell with(rowlock) set OrderState=7,OutSid='{2}' where tid='{0}' and OrderState=6 and SupplierId={1}", EscapeSqlValue(tradeCell.tid), tradeCell.SupplierId, EscapeSqlValue(orderCode));
                                SQLData.DbHelper.DbConn.ExecuteNonQuery(strS.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            BizCom.XLog.SaveLog(0, "发货成功后更新数据失败，" + ex.Message);
                        }
                    }
                    else
                    {
                        // This branch runs when the platform trade is already SHIPPED or
                        // PART_SHIPPED, or when the cell is at state 7 or later. The new code is
                        // appended to OutSid, so "A1" becomes "A1,B2", and an empty OutSid gives
                        // ",B2". Only a cell in state 6 is moved to 7.
                        if ((trade != null && (trade.status == "SHIPPED" || trade.status == "PART_SHIPPED")) || tradeCell.OrderState >= 7)
                        {
                            tradeCell.OutSid = tradeCell.OutSid + "," + orderCode;
                            if (tradeCell.OrderState == 6)
                            {
                                tradeCell.OrderState = 7;
                            }
                            tradeCell.FinishDeliveryTime = DateTime.Now;
                            tip = "已发货";
                            tradeCell.Update();

                            CeErpExpressInfo expressInfo = new CeErpExpressInfo();
                            expressInfo.tid = tradeCell.ctid;
                            expressInfo.out_sid = tradeCell.OutSid;
                            expressInfo.company_code = cpcode;
                            expressInfo.company_name = cpname;
                            expressInfo.supplierUserName = commonHelper.getSupplierNameById(tradeCell.SupplierId);
                            expressInfo.deliveryType = "发货成功";
                            expressInfo.print_time = DateTime.Now;
                            expressInfo.printUser = CurrentUser.UserName;
                            expressInfo.Create();

                            commonHelper.UpdateRelationOrder(tradeCell.ctid);
                            //如果是清仓商品，发货单同时记录到进销存产品流水中
                            CeErpSukuraData.createInfo(tradeCell.ctid, 4);

                            // Sibling cells in state 6 are updated the same way as in the first
                            // shipping branch. This branch does not call aftersaleSend or
                            // insertToBuchaForDelivery.
                            if (together == "1")
                            {
                                StringBuilder strS = new StringBuilder();
                                strS.AppendFormat("update ce_erptradecell with(rowlock) set OrderState=7,OutSid='{2}' where tid='{0}' and OrderState=6 and SupplierId={1}", EscapeSqlValue(tradeCell.tid), tradeCell.SupplierId, EscapeSqlValue(orderCode));
                                SQLData.DbHelper.DbConn.ExecuteNonQuery(strS.ToString());
                            }
                        }
                        else
                        {
                            // Neither a successful send nor an already-shipped state: the waybill
                            // is stored for a retry with the same cpcode, and success 0 is
                            // returned.
                            tradeCell.LastBillCpCode = cpcode;
                            tradeCell.LastBillWaybillCode = orderCode;
                            tradeCell.Update();
                            var rest1 = new { success = 0, message = "打单后发货失败" };
                            String json = JsonConvert.SerializeObject(rest1);
                            returnSuccess(json);
                            BizCom.XLog.SaveLog(0, "打单后发货失败，" + tradeCell.tid + "," + orderCode + "," + result1);
                            return;
                        }
                    }

                }
                // tip records which branch ran: "待发货" after a fresh send, "已发货" when the cell was
                // already shipped, and empty when no cell was found.
                LogHelper.addLog(ctid, CurrentUser.UserID, tip + "打单-" + cpcode + "-" + orderCode, 0, 0);

                // The print data string is placed as-is into the message field and serialized once
                // more as JSON.
                var resData = new
                {
                    success = 1,
                    message = printData
                };
                String data3 = JsonConvert.SerializeObject(resData);
                //将printData返回解密封装到json数据中
                ReturnSuccess(data3);
                return;
            }
        }

        /// <summary>
        /// 创建物流服务网订单
        /// </summary>
        public void set_erp_printwaybill_cn()
        {
            // Requests a waybill through cainiaoLink.TMS_WAYBILL_GET with the posted template URL.
            // It then always marks the found cell as state 7 and records an express entry.
            if (UrlPostParmsCheck("ctid"))
            {
                String ctid = GetPostString("ctid");
                String cpcode = GetPostString("cpcode");
                String cpname = GetPostString("cpname");
                String tempurl = GetPostString("tempurl");



                String printData = cainiaoLink.TMS_WAYBILL_GET(cpcode, cpname, tempurl, ctid);
                printData = tmcHelper.GetUTF8String(System.Text.Encoding.UTF8.GetBytes(printData));
                // A failure is detected when the reply contains both "false" and "errorCode".
                if (printData.IndexOf("false") != -1 && printData.IndexOf("errorCode") != -1)
                {
                    String msg = printData;

                    int pos1 = msg.IndexOf("errorMsg");
                    int pos2 = msg.IndexOf("}");

                    // Extracts the text between "errorMsg":" and the closing quote before the
                    // first "}". For {"errorCode":"1","errorMsg":"bad"}, the start is pos1 + 11
                    // and the length is pos2 - 11 - 1 - pos1 = 3, giving "bad". A "}" earlier in
                    // the text would make the length negative, and Substring would throw.
                    msg = msg.Substring(pos1 + "errorMsg\":\"".Length,
                        pos2 - "errorMsg\":\"".Length - 1 - pos1);
                    var restData = new
                    {
                        success = 0,
                        message = msg
                    };
                    String data = JsonConvert.SerializeObject(restData);

                    returnSuccess(data);
                    return;
                }
                int pos01 = printData.IndexOf("waybillCode");
                int pos02 = printData.IndexOf("printData");
                // Takes the waybill code from between "waybillCode":" and the three characters ","
                // before "printData". For "waybillCode":"123","printData", the length is pos02 -
                // pos01 - 14 - 3 = 3. This requires waybillCode to come directly before printData.
                String orderCode = printData.Substring(pos01 + "waybillCode\":\"".Length, pos02 - pos01 - "waybillCode\":\"".Length - 3);
                String ctid2 = GetPostString("ctid");
                CeErpTradeCell tradeCell2 = null;
                if (ctid2 != "") tradeCell2 = CeErpTradeCell.GetByCtid(ctid2);
                if (tradeCell2 != null)
                {
                    string orderCode1 = tradeCell2.OutSid;
                    // The new code is appended after a comma, so an empty OutSid becomes ",123".
                    // OrderState is set to 7 whatever its previous value.
                    tradeCell2.OutSid = orderCode1 + "," + orderCode;
                    tradeCell2.FinishDeliveryTime = DateTime.Now;
                    tradeCell2.OrderState = 7;
                    tradeCell2.IsReturn = 0;
                    tradeCell2.Update();

                    CeErpExpressInfo expressInfo = new CeErpExpressInfo();
                    expressInfo.tid = tradeCell2.ctid;
                    // Unlike set_erp_printwaybill, the express record stores only the new waybill
                    // code, not the combined OutSid.
                    expressInfo.out_sid = orderCode;
                    expressInfo.company_code = cpcode;
                    expressInfo.company_name = cpname;
                    expressInfo.supplierUserName = commonHelper.getSupplierNameById(tradeCell2.SupplierId);
                    expressInfo.deliveryType = "发货成功";
                    expressInfo.print_time = DateTime.Now;
                    expressInfo.printUser = CurrentUser.UserName;
                    expressInfo.Create();
                }
                // The log entry and the success reply are written even when no cell matched the
                // ctid.
                LogHelper.addLog(ctid, CurrentUser.UserID, "菜鸟打单-" + cpcode + "-" + orderCode, 0, 0);
                var restData1 = new
                {
                    success = 1,
                    message = printData
                };
                String data1 = JsonConvert.SerializeObject(restData1);

                returnSuccess(data1);
            }
        }

        /// <summary>
        /// 退单操作
        /// </summary>
        public void cancel_erp_aftersale()
        {
            // Removes a cell from the after-sale queue. Cells that show signs of handling go to
            // AfterSaleState 4, and all others go back to 0.
            if (UrlPostParmsCheck("ctid"))
            {
                //对已售后商品进行取消售后操作，将该订单标为已售后但未处理订单
                String ctid = BaseHandler.GetPostString("ctid");
                CeErpTradeCell tradeCell = null;
                if (ctid != "") tradeCell = CeErpTradeCell.GetByCtid(ctid);
                if (tradeCell != null)
                {
                    // A handler id, a non-empty method or a HandleTime counts as evidence of
                    // handling.
                    if (tradeCell.AfterSaleUserId > 0 || tradeCell.AfterSaleMethod.Length > 0 || tradeCell.HandleTime != null)
                    {
                        tradeCell.AfterSaleState = 4;
                    }
                    else
                        tradeCell.AfterSaleState = 0;
                    tradeCell.Update();
                    // The response is written before the log entry is added.
                    returnSuccessMsg("操作成功！");
                    LogHelper.addLog(tradeCell.ctid, CurrentUser.UserID, "取消售后移出", tradeCell.OrderState, 1);
                }
                else returnErrorMsg("找不到订单记录");
            }
        }
        /// <summary>
        /// 取售后列表
        /// </summary>
        public void get_erp_aftersalelist()
        {
            // Searches view_test for cells with AfterSaleState greater than 0. Text filters are
            // escaped, and the st mode changes both id matching and role scoping.
            DataStruct data = this.GetPostStruct();
            List<string> wh = new List<string>();
            string where;
            int searchType = BaseHandler.GetInt("st");
            string ctid = BaseHandler.GetPostString("ctid");
            // Mode 3 matches the posted value against tid only. Other modes accept an exact match
            // on ctid, tid or orderSn.
            if (searchType == 3)
            {
                if (ctid.Length > 0) wh.Add(string.Format("tid = '{0}'", EscapeSqlValue(ctid)));
            }
            else
            {
                if (ctid.Length > 0) wh.Add(string.Format("(ctid = '{0}' or tid = '{0}' or orderSn = '{0}')", EscapeSqlValue(ctid)));
            }

            string nick = BaseHandler.GetPostString("shopname");
            if (nick.Length > 0) wh.Add(string.Format("seller_nick = '{0}'", EscapeSqlValue(nick)));

            string nick2 = BaseHandler.GetPostString("buyer_nick");
            if (nick2.Length > 0) { wh.Add(string.Format("buyer_nick = '{0}'", EscapeSqlValue(nick2))); }

            string orderMemo = BaseHandler.GetPostString("seller_memo");
            if (orderMemo.Length > 0) { wh.Add(string.Format("seller_memo like '%{0}%'", EscapeSqlValue(orderMemo))); }

            string state = BaseHandler.GetPostString("orderState");
            if (state.Length > 0)
            {
                wh.Add(string.Format("OrderState = '{0}'", EscapeSqlValue(state)));
            }

            string astate = BaseHandler.GetPostString("afterstate");
            int afterState;
            // afterstate is used only when it parses as an integer, and it is then written
            // unquoted.
            if (astate.Length > 0 && int.TryParse(astate, out afterState)) wh.Add(string.Format("AfterSaleState={0}", afterState));
            string date1 = BaseHandler.GetPostString("date1");
            string date2 = BaseHandler.GetPostString("date2");

            where = GetDateMinuteWhere("pay_time", date1, date2);
            if (where.Length > 0) wh.Add(where);

            string price1 = BaseHandler.GetPostString("price1");
            if (price1.Length > 0)
            {
                wh.Add(string.Format("payment >= '{0}'", EscapeSqlValue(price1)));
            }
            string price2 = BaseHandler.GetPostString("price2");
            if (price2.Length > 0)
            {
                wh.Add(string.Format("payment <= '{0}'", EscapeSqlValue(price2)));
            }

            string reason = BaseHandler.GetPostString("reason");
            if (reason.Length > 0) { wh.Add(string.Format("AfterSaleReason like '%{0}%'", EscapeSqlValue(reason))); }
            string method = BaseHandler.GetPostString("method");
            if (method.Length > 0) { wh.Add(string.Format("AfterSaleMethod like '%{0}%'", EscapeSqlValue(method))); }
            string handler = BaseHandler.GetPostString("handler");
            if (handler.Length > 0) { wh.Add(string.Format("AfterSaleName='{0}'", EscapeSqlValue(handler))); }
            string date3 = BaseHandler.GetPostString("handledate1");
            string date4 = BaseHandler.GetPostString("handledate2");
            where = GetDateMinuteWhere("HandleTime", date3, date4);
            if (where.Length > 0) wh.Add(where);
            string date7 = BaseHandler.GetPostString("finishdate1");
            string date8 = BaseHandler.GetPostString("finishdate2");
            where = GetDateMinuteWhere("FinishAfterSaleTime", date7, date8);
            if (where.Length > 0) wh.Add(where);
            string date5 = BaseHandler.GetPostString("afterdate1");
            string date6 = BaseHandler.GetPostString("afterdate2");
            where = GetDateMinuteWhere("AfterSaleTime", date5, date6);
            if (where.Length > 0) wh.Add(where);
            string supplier = BaseHandler.GetPostString("supplier");
            if (supplier.Length > 0) { wh.Add(string.Format("SupplierName like '%{0}%'", EscapeSqlValue(supplier))); }
            string responsibleman = BaseHandler.GetPostString("responsibleman");
            if (responsibleman.Length > 0) { wh.Add(String.Format("AfterSaleResponsible like '%{0}%'", EscapeSqlValue(responsibleman))); }
            string cust = BaseHandler.GetPostString("customer");
            if (cust.Length > 0) { wh.Add(string.Format("CustomerTb like '%{0}%'", EscapeSqlValue(cust))); }
            string design = BaseHandler.GetPostString("design");
            if (design.Length > 0) { wh.Add(string.Format("DesignUserName like '%{0}%'", EscapeSqlValue(design))); }
            string typemm = BaseHandler.GetPostString("aftermemotype");
            if (typemm.Length > 0) { wh.Add(string.Format("AfterSaleMemoType='{0}'", EscapeSqlValue(typemm))); }
            string postcode = CurrentUser.UserPost.Post.Code;

            // Role scoping applies only in mode 5. SysAdmin, Summarize, Finance and PlaceMr see
            // everything. Director, after-sale and CustomerMr posts are limited to their pemShop
            // shops, and designer managers to their organization with a fixed responsibility text.
            if (searchType == 5)
            {
                if (postcode != "SysAdmin" && postcode != "Summarize" && postcode != "Finance" && postcode != "PlaceMr")
                {
                    if (postcode == "Director" || postcode == "AfterSaleMaster" || postcode == "AfterSale" || postcode == "CustomerMr")
                    {
                        string neworg = CurrentUser.User.pemShop;
                        wh.Add(string.Format("shopId in ({0})", neworg));
                    }
                    else if (postcode == "DesignerMr" || postcode == "wxDesignerMr")
                    {
                        int neworg = CurrentUser.UserPost.OrgID;
                        wh.Add(string.Format("DesOrgID={0}", neworg));
                        wh.Add(string.Format("AfterSaleResponsible like '%{0}%'", "设计"));
                    }
                    else
                    {
                        string str = "";
                        if (postcode == "CustomerService")
                        {
                            // The token is the user id plus a post suffix, such as "12_k" for
                            // customer service.
                            str = CurrentUser.UserID.ToString() + "_k";
                        }
                        else if (postcode == "Designer" || postcode == "wxDesigner")
                        {
                            str = CurrentUser.UserID.ToString() + "_s";
                        }
                        else if (postcode == "Place")
                        {
                            str = CurrentUser.UserID.ToString() + "_x";
                        }
                        // The stored list is wrapped in commas, so the pattern '%,12_k%' can also
                        // match the first entry, e.g. ",12_k,5_s,".
                        wh.Add(string.Format("','+ResponsibleUserId+',' like '%{0}%'", "," + str));
                    }
                }
            }
                // The placement date, supplier state and repeat-return filters apply in every
                // mode, not only mode 5.
                string placedate1 = BaseHandler.GetPostString("placedate1");
                string placedate2 = BaseHandler.GetPostString("placedate2");
                where = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
                if (where.Length > 0) wh.Add(where);

                string supState = BaseHandler.GetPostString("supState");
                if (supState.Length > 0) { wh.Add(string.Format("AfterSaleSupplierState='{0}'", EscapeSqlValue(supState))); }
                string isByDate = BaseHandler.GetPostString("searchType");
                if (isByDate.Length > 0)
                {
                    if ("moreBack".Equals(isByDate))
                    {
                        // searchType "moreBack" keeps only rows with more than one return. Any
                        // other value adds nothing.
                        wh.Add(string.Format("BackNum>1"));
                    }
                }

                wh.Add(string.Format("AfterSaleState>0"));

                // Finance users with ex_psize set sort by payment time. Every other case sorts by
                // newest handling time.
                if (ex_psize > 0)
                {
                    if (CurrentUser.UserPost.Post.Code == "Finance")
                        data.Order = "pay_time desc";
                    else
                        data.Order = "HandleTime desc";
                }
                else
                    data.Order = "HandleTime desc";
                data.MainWhere = string.Join(" and ", wh.ToArray());
                // GetData also sets data.TotalCount, which is written with the rows.
                DataTable rustDT1 = WebCache.GetData("view_test", data);

                this.writeGridDataTableJson(data.TotalCount, rustDT1);
        }
    }
}
