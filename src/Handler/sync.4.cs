/*
 * Handles order-workflow actions on the sync handler: sending an order back from design,
 * production or stock, listing orders that wait for delivery per platform, listing sample and
 * returned orders, saving check memos and counting returns. Each action reads posted fields
 * through GetPostString or GetPostInt. Write actions load a CeErpTradeCell by ctid, change its
 * state and return fields, save it, and then pass the change on to the work-core API,
 * CeErpSukuraData, the print-data API, the log and the ce_erptradecell2 rows. List actions collect
 * SQL WHERE fragments, join them with " and " into the DataStruct from GetPostStruct, and query
 * view_erptradecell through WebCache.GetData before writing grid JSON. Text that goes into quoted
 * SQL literals passes through EscapeSql first.
 */
using BizCom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SiteCore.taoObj;
using SQLData;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using Utils;


namespace SiteCore.Handler
{
    public partial class sync : BaseHandler, IHttpHandler
    {
        #region 打回区域

        /// <summary>
        /// Sends one order back, chosen by the posted ctid. The caller's post code decides the kind
        /// of return: "Supplier" gives returnType 1 and every other post gives 2. For a non-stock
        /// order (IsXianHuo 0), a design return goes to state 0 or 3 depending on totype, and a
        /// supplier return goes to state 5. A stock order (IsXianHuo 1) always goes to state 5.
        /// Once the order is saved, the change is pushed to the other services. Orders that were at
        /// state 6 also have their production dispatch rows re-posted and their latest
        /// ce_erptradecell2 rows marked.
        /// </summary>
        public void ins_erp_returnreason()
        {
            // Nothing below runs unless the ctid field is present in the post.
            if (UrlPostParmsCheck("ctid"))
            {
                string ctid = GetPostString("ctid");
                CeErpTradeCell curOrder = null;
                // An empty ctid leaves curOrder null, so the request ends in the "order not found"
                // error branch.
                if(ctid!="")  curOrder = CeErpTradeCell.GetByCtid(ctid);

                // The post code is read before the null check, so the CurrentUser.UserPost.Post
                // chain is dereferenced even when no order is found.
                string curUserPost = CurrentUser.UserPost.Post.Code;
                if (curOrder != null)
                {
                    bool isFinish = false;
                    // Any state above 6 is refused with the "already shipped" message, and the
                    // order stays unchanged.
                    if(curOrder.OrderState>6)
                    {
                        returnErrorMsg("已发货无法打回！");
                    }
                    else
                    {
                        // Both flags capture the state before it is overwritten below, because the
                        // dispatch re-post and the ce_erptradecell2 marking depend on the old
                        // state. For example, an order at state 6 sets both flags, and an order at
                        // state 5 sets neither.
                        if (curOrder.OrderState == 6) isFinish = true;

                        bool isFinishPlace = false;
                        if (curOrder.OrderState >= 6) isFinishPlace = true;


                        // returnType is stored in IsReturn on the order and again in IsReturn on
                        // the ce_erptradecell2 rows.
                        int returnType = 2;//默认设计
                        if (curUserPost == "Supplier") returnType = 1;//退回到制作

                        if (curOrder.IsXianHuo == 0)
                        {
                            if (returnType == 2)
                            {
                                // Only totype 1 sends the order to state 0. Any other value,
                                // including a missing field, takes the state-3 branch.
                                int giveBackToOrder = GetPostInt("totype");
                                if (giveBackToOrder == 1)//打回到未排单
                                {
                                    curOrder.OrderState = 0;
                                    curOrder.ReturnUserType = 1;
                                    // A non-empty clearman also clears the assigned designer, and
                                    // only on the state-0 path.
                                    string clearDesign = GetPostString("clearman");
                                    if(!string.IsNullOrEmpty(clearDesign))
                                    {
                                        curOrder.DesignUserId = 0;
                                    }
                                }
                                else
                                {
                                    curOrder.OrderState = 3;//打回到待设计
                                    curOrder.ReturnUserType = 2;
                                }
                                // IsReadTag is set only for design returns. Supplier returns leave
                                // it as it was.
                                curOrder.IsReadTag = 1;
                            }
                            else if (returnType == 1)
                            {
                                curOrder.OrderState = 5;
                            }

                            // Every return of a non-stock order clears IsVerifyToSupplier, whether
                            // it comes from design or from a supplier.
                            curOrder.IsVerifyToSupplier = false;
                        }
                        else if(curOrder.IsXianHuo==1)
                        {
                            // A stock order goes to state 5 whichever post sends it back. An
                            // IsXianHuo value other than 0 or 1 keeps its state, but it still gets
                            // the return fields below.
                            curOrder.OrderState = 5;
                        }


                        // These fields are reset or stamped on every path that got past the
                        // shipped check. ReturnReason comes from the posted returnreason field.
                        curOrder.UnusualTag = 0;
                        curOrder.UnusualTime = null;
                        curOrder.UnusualCon = "";
                        curOrder.IsReturn = returnType;
                        curOrder.ReturnTime = DateTime.Now;
                        curOrder.ReturnReason = GetPostString("returnreason");
                        // The order is saved before any outside call. If a later call throws, the
                        // new state is already stored.
                        curOrder.Update();

                        // Only the state-3 path (a design return other than totype 1) notifies the
                        // work-core API, using action rebutDesign with the reason as the remark.
                        if (curOrder.OrderState == 3)
                        {
                            taoObj.work_core_vo.ApiVo apiVoRebutDesign = new taoObj.work_core_vo.ApiVo();
                            apiVoRebutDesign.orderNumber = curOrder.ctid;
                            apiVoRebutDesign.actionName = "rebutDesign";
                            apiVoRebutDesign.orderRemarks = curOrder.ReturnReason ;
                            designHelper.API_WorkCore(apiVoRebutDesign);
                        }

                        //更新数据
                        CeErpSukuraData.createInfo(curOrder.ctid, 5);

                        //DTF打包单更新
                        designHelper.API_GetPrintData_ModifyOrder(curOrder.ctid, curOrder.seller_memo, false, true, curOrder.ReturnReason);

                        // The log entry records the new state, not the state the order had before
                        // the return.
                        LogHelper.addLog(curOrder.ctid, CurrentUser.UserID, "退单：" + curOrder.ReturnReason, curOrder.OrderState);

                        // Runs only when the order was at state 6 before the return. Each dispatch
                        // row found for the ctid is re-sent with the radio field set to "打回".
                        if (isFinish)
                        {
                            //查询生产派单并修改
                            StringBuilder slqSends = new StringBuilder();
                            // The ctid is escaped because it is placed inside a quoted literal.
                            // Every row of view_dataSendOrderInfo for this ctid is read.
                            slqSends.AppendFormat("select * from view_dataSendOrderInfo where ctid='{0}'", EscapeSql(curOrder.ctid));
                            DataTable dtSends = DbHelper.DbConn.ExecuteDataset(slqSends.ToString()).Tables[0];
                            if(dtSends != null && dtSends.Rows.Count>0)
                            {
                                // dsob is declared outside the try block so the catch can
                                // serialize whatever was filled in for the row that failed.
                                dataSendOrderBean dsob = null;
                                foreach(DataRow sdr in dtSends.Rows)
                                {
                                    try
                                    {
                                        // Each column is copied as a string into the fields of the
                                        // bean, under the field names the bean uses.
                                        dsob = new dataSendOrderBean();

                                        dsob.Date1723191218572 = sdr["pay_time"].ToString();
                                        dsob.RelevanceForm1723191634028 = sdr["SupplierId"].ToString();
                                        dsob.RelevanceForm1723191239149 = sdr["ShopId"].ToString();
                                        dsob.Date1723193880305 = sdr["FinishDeliveryTime"].ToString();
                                        dsob.Date1723193870660 = sdr["FinishPlaceTime"].ToString();
                                        dsob.LongText1723542734262 = sdr["seller_memo"].ToString();
                                        dsob.ShortText1723542735637 = sdr["OtherMemo"].ToString();
                                        dsob.ShortText1723542736542 = sdr["address"].ToString();
                                        dsob.ShortText1723193907492 = sdr["OutSid"].ToString();
                                        dsob.Number1723193919446 = sdr["payment_cyt"].ToString();
                                        dsob.ShortText1723707899761 = sdr["ctid"].ToString();
                                        dsob.Radio1723534706288 = "打回";

                                        // A null response records nothing. An errcode of "0" is
                                        // stored as synced with the bean's JSON, and any other
                                        // code is stored as an error with errmsg.
                                        taobao.dataResponseVo rvNd = dataHelper.CreateBoFahuo(dsob);
                                        if(rvNd != null)
                                        {
                                            if("0".Equals(rvNd.errcode))
                                            {
                                                CeErpDataSendOrderInfo.updateAsync(sdr["ctid"].ToString(), JsonConvert.SerializeObject(dsob));
                                            }
                                            else
                                            {
                                                CeErpDataSendOrderInfo.updateError(sdr["ctid"].ToString(), rvNd.errmsg, JsonConvert.SerializeObject(dsob));
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    { 
                                        // Catching per row keeps one failing dispatch row from
                                        // stopping the rows after it. The failure is recorded with
                                        // the exception message.
                                        CeErpDataSendOrderInfo.updateError(sdr["ctid"].ToString(), ex.Message, JsonConvert.SerializeObject(dsob));
                                    }
                                }
                            }
                        }

                        // States above 6 were refused earlier, so this flag is true exactly when
                        // isFinish is.
                        if (isFinishPlace)
                        {
                            // A comma in MakeSupplier means more than one supplier made the order.
                            // For example, "12,15" marks the two newest ce_erptradecell2 rows for
                            // the ctid, and "12" marks only the newest.
                            if (curOrder.MakeSupplier.IndexOf(",")!=-1)
                            {
                                StringBuilder slqq = new StringBuilder();
                                // Placeholder {0} is the escaped reason, {1} the escaped ctid and
                                // {2} the numeric returnType, which goes in unquoted.
                                slqq.AppendFormat("update ce_erptradecell2 WITH(ROWLOCK) set BackState='已打回',ReturnReason='{0}',IsReturn={2} where ID in (select top 2 ID from ce_erptradecell2 where ctid='{1}' order by ID desc) ", EscapeSql(curOrder.ReturnReason), EscapeSql(curOrder.ctid), returnType);
                                DbHelper.DbConn.ExecuteNonQuery(slqq.ToString());
                            }
                            else
                            {
                                StringBuilder slqq = new StringBuilder();
                                slqq.AppendFormat("update ce_erptradecell2 WITH(ROWLOCK) set BackState='已打回',ReturnReason='{0}',IsReturn={2} where ID in (select top 1 ID from ce_erptradecell2 where ctid='{1}' order by ID desc)", EscapeSql(curOrder.ReturnReason), EscapeSql(curOrder.ctid), returnType);
                                DbHelper.DbConn.ExecuteNonQuery(slqq.ToString());
                            }
                        }

                        returnSuccessMsg("操作成功！");
                    }
                }
                else
                    returnErrorMsg("找不到订单记录");
            }
        }

        /// <summary>
        /// Sends an order back the same way as ins_erp_returnreason, but first asks the external
        /// service at webConfig.KiyUrl to cancel it. Local changes happen only when that service
        /// answers with msg "取消成功". The differences are: a design return other than totype 1 sets
        /// state 4, there is no clearman option, stock orders keep their state, and dispatch rows
        /// are not re-posted.
        /// </summary>
        public void cyt_erp_returnreason()
        {
            if (UrlPostParmsCheck("ctid"))
            {
                string ctid = GetPostString("ctid");
                CeErpTradeCell curOrder = null;
                if (ctid != "") curOrder = CeErpTradeCell.GetByCtid(ctid);

                string curUserPost = CurrentUser.UserPost.Post.Code;
                if (curOrder != null)
                {
                    if (curOrder.OrderState > 6)
                    {
                        returnErrorMsg("已发货无法打回！");
                    }
                    else
                    {
                        // The request body carries the account fields and sends the local ctid as
                        // LTOrderId.
                        JObject cytargs = new JObject();
                        cytargs.Add("Userid", "YOUR_USER_ID");
                        cytargs.Add("Pwd", "YOUR_PASSWORD");
                        cytargs.Add("LTOrderId", ctid);
                        JObject json = cytargs;
                        string resp = HttpPost(webConfig.KiyUrl + "/m-mobile/autobaojia/LTCancelOrder", json.ToString());
                        // 用JObjec方式转成Json
                        JObject cytret = (JObject)JObject.Parse(resp);
                        string openState = (string)cytret["msg"];

                        // Any other message from the service is passed straight back to the client
                        // as the error text, and the order stays untouched.
                        if(openState != "取消成功")
                        {
                            returnErrorMsg(openState);
                        }
                        else
                        {
                            bool isFinishPlace = false;
                            // Orders above state 6 were refused earlier, so this flag is true only
                            // for orders that were at state 6.
                            if (curOrder.OrderState >= 6) isFinishPlace = true;


                            int returnType = 2;//默认设计
                            if (curUserPost == "Supplier") returnType = 1;//退回到制作

                            // There is no branch for stock orders here. An order with IsXianHuo
                            // other than 0 keeps its state, and only the common return fields
                            // below change.
                            if (curOrder.IsXianHuo == 0)
                            {
                                if (returnType == 2)
                                {
                                    int giveBackToOrder = GetPostInt("totype");
                                    if (giveBackToOrder == 1)//打回到未排单
                                    {
                                        curOrder.OrderState = 0;
                                        curOrder.ReturnUserType = 1;
                                    }
                                    else
                                    {
                                        // On this path a design return other than totype 1 sets
                                        // state 4, and the work-core check below tests for that
                                        // same value.
                                        curOrder.OrderState = 4;//打回到待设计
                                        curOrder.ReturnUserType = 2;
                                    }
                                    curOrder.IsReadTag = 1;
                                }
                                else if (returnType == 1)
                                {
                                    curOrder.OrderState = 5;
                                }

                                curOrder.IsVerifyToSupplier = false;
                            }

                            curOrder.UnusualTag = 0;
                            curOrder.UnusualTime = null;
                            curOrder.UnusualCon = "";
                            curOrder.IsReturn = returnType;
                            curOrder.ReturnTime = DateTime.Now;
                            curOrder.ReturnReason = GetPostString("returnreason");
                            curOrder.Update();

                            // The rebutDesign notification runs only when the state-4 path was
                            // taken.
                            if (curOrder.OrderState == 4)
                            {
                                taoObj.work_core_vo.ApiVo apiVoRebutDesign = new taoObj.work_core_vo.ApiVo();
                                apiVoRebutDesign.orderNumber = curOrder.ctid;
                                apiVoRebutDesign.actionName = "rebutDesign";
                                apiVoRebutDesign.orderRemarks = curOrder.ReturnReason;
                                designHelper.API_WorkCore(apiVoRebutDesign);
                            }

                            //更新数据
                            CeErpSukuraData.createInfo(curOrder.ctid, 5);

                            //DTF打包单更新
                            designHelper.API_GetPrintData_ModifyOrder(curOrder.ctid, curOrder.seller_memo, false, true, curOrder.ReturnReason);

                            LogHelper.addLog(curOrder.ctid, CurrentUser.UserID, "退单：" + curOrder.ReturnReason, curOrder.OrderState);

                            if (isFinishPlace)
                            {
                                // Same marking as in ins_erp_returnreason: two rows when
                                // MakeSupplier contains a comma, otherwise one.
                                if (curOrder.MakeSupplier.IndexOf(",") != -1)
                                {
                                    StringBuilder slqq = new StringBuilder();
                                    slqq.AppendFormat("update ce_erptradecell2 WITH(ROWLOCK) set BackState='已打回',ReturnReason='{0}',IsReturn={2} where ID in (select top 2 ID from ce_erptradecell2 where ctid='{1}' order by ID desc) ", EscapeSql(curOrder.ReturnReason), EscapeSql(curOrder.ctid), returnType);
                                    DbHelper.DbConn.ExecuteNonQuery(slqq.ToString());
                                }
                                else
                                {
                                    StringBuilder slqq = new StringBuilder();
                                    slqq.AppendFormat("update ce_erptradecell2 WITH(ROWLOCK) set BackState='已打回',ReturnReason='{0}',IsReturn={2} where ID in (select top 1 ID from ce_erptradecell2 where ctid='{1}' order by ID desc)", EscapeSql(curOrder.ReturnReason), EscapeSql(curOrder.ctid), returnType);
                                    DbHelper.DbConn.ExecuteNonQuery(slqq.ToString());
                                }
                            }

                            returnSuccessMsg("操作成功！");
                        }
                    }
                }
                else
                    returnErrorMsg("找不到订单记录");
            }
        }


        /// <summary>
        /// Clears the return mark on stock orders so they show up again in the waiting-for-delivery
        /// lists, which show stock orders only when IsReturn is 0. The ctid field may list several
        /// orders separated by commas.
        /// </summary>
        public void upd_erp_xianhuoreturntag()
        {
            if (UrlPostParmsCheck("ctid"))
            {
                string listctids = GetPostString("ctid");
                // Empty entries and ctids with no order are skipped silently. For example, "A,,B"
                // handles A and B, and success is still reported even if none match.
                string[] ctids = listctids.Split(',');
                foreach (string td in ctids)
                {
                    CeErpTradeCell curOrder = null;
                    if (td != "") curOrder = CeErpTradeCell.GetByCtid(td);

                    if (curOrder != null)
                    {
                        // Only IsReturn is reset. OrderState and the other return fields stay as
                        // they were.
                        curOrder.IsReturn = 0;
                        curOrder.Update();

                        CeErpSukuraData.createInfo(curOrder.ctid, 5);

                        LogHelper.addLog(curOrder.ctid, CurrentUser.UserID, "打回现货恢复到待发货", curOrder.OrderState);
                    }
                }

                returnSuccessMsg("操作成功！");
            }
        }

        #endregion

        #region 订单列表


        /**
         * 查询订单列表数据
         */
        public void get_erp_waitdeliverylist()
        {
            // The paging and sorting struct is built from the post. Its Order and MainWhere are
            // replaced further down.
            DataStruct ds = GetPostStruct();

            List<string> wheres = new List<string>();
            string ctid = GetPostString("ctid");
            // The filter matches a substring in either ctid or OrderSn.
            if (ctid.Length > 0) wheres.Add(string.Format("(ctid like '%{0}%' or OrderSn like '%{0}%') ", EscapeSql(ctid)));

            string shopName = GetPostString("shopname");
            if (shopName.Length > 0) wheres.Add(string.Format("seller_nick='{0}'", EscapeSql(shopName)));

            string buyer_nick = GetPostString("buyer_nick");
            if (buyer_nick.Length > 0) wheres.Add(string.Format("buyer_nick='{0}'", EscapeSql(buyer_nick)));

            string customer = GetPostString("customer");
            if (customer.Length > 0) wheres.Add(string.Format("CustomerTb like '%{0}%'", EscapeSql(customer)));

            string design = GetPostString("design");
            if (design.Length > 0) wheres.Add(string.Format("DesignUserName like '%{0}%'", EscapeSql(design)));

            string orderState = GetPostString("orderState");
            // This is a substring match on the state and is ANDed with the fixed OrderState = 6
            // below, so any value that is not contained in "6" returns no rows.
            if (orderState.Length > 0) wheres.Add(string.Format("OrderState like '%{0}%'", EscapeSql(orderState)));

            string address = GetPostString("address");
            // One search term is checked as a substring against five receiver columns: address,
            // province, city, name and mobile.
            if (address.Length > 0) wheres.Add(string.Format("(receiver_address like '%{0}%' or receiver_state like '%{0}%' or receiver_city like '%{0}%' or receiver_name like '%{0}%' or receiver_mobile like '%{0}%')", EscapeSql(address)));

            string seller_memo = GetPostString("seller_memo");
            if (seller_memo.Length > 0) wheres.Add(string.Format("seller_memo like '%{0}%'", EscapeSql(seller_memo)));

            string supplier = GetPostString("supplier");
            if (supplier.Length > 0) wheres.Add(string.Format("SupplierName like '%{0}%'", EscapeSql(supplier)));

            string order_area = GetPostString("order_area");
            if (order_area.Length > 0) wheres.Add(string.Format("IsSample = '{0}'", EscapeSql(order_area)));

            string placedate1 = GetPostString("placedate1");
            string placedate2 = GetPostString("placedate2");
            // GetDateMinuteWhere can return an empty string, and in that case no date condition is
            // added.
            string sWheredt = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (sWheredt.Length > 0) wheres.Add(sWheredt);

            string price1 = GetPostString("price1");
            // Both price bounds are compared against the payment column as quoted text, and the
            // database does the comparison.
            if (price1.Length > 0) wheres.Add(string.Format("payment >= '{0}'", EscapeSql(price1)));

            string price2 = GetPostString("price2");
            if (price2.Length > 0) wheres.Add(string.Format("payment <= '{0}'", EscapeSql(price2)));


            string unusualcon = GetPostString("unusualcon");
            if (unusualcon.Length > 0) wheres.Add(string.Format("UnusualCon like '%{0}%'", EscapeSql(unusualcon)));

            string otherMemo = GetPostString("otherMemo");
            if (otherMemo.Length > 0) wheres.Add(string.Format("otherMemo like '%{0}%'", EscapeSql(otherMemo)));

            string curUserPost = CurrentUser.UserPost.Post.Code;
            if (curUserPost == "Supplier") {
                // pemVend goes into the IN list without escaping, so it must already be a
                // comma-separated list of supplier ids. Supplier users see only orders for those
                // suppliers.
                wheres.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }


            // These fixed conditions keep only state-6 orders outside PDD. Stock orders are shown
            // only while IsReturn is 0, which upd_erp_xianhuoreturntag restores. The fixed
            // conditions also mean the joined WHERE is never empty.
            wheres.Add(string.Format("OrderState = 6 "));
            wheres.Add(string.Format("type != 'PDD' "));
            wheres.Add(string.Format("(IsXianHuo=0 or (IsXianHuo=1 and IsReturn=0)) "));
            // Orders with MemoOpt are listed first, then IsSF, then the newest finish-placement
            // time, with ctid breaking ties.
            ds.Order = "MemoOpt desc,IsSF desc, FinishPlaceTime desc, ctid desc";
            ds.MainWhere = string.Join(" and ", wheres.ToArray());

            //查询待发货下的订单列表
            DataTable dt = WebCache.GetData("view_erptradecell", ds);
            // The total count used for paging is read from ds only after the query call.
            writeGridDataTableJson(ds.TotalCount, dt);
        }

        /// <summary>
        /// Uses the same filters as get_erp_waitdeliverylist, except that there is no otherMemo
        /// filter and only type 'PDD' orders are kept.
        /// </summary>
        public void get_erp_pddderiving()
        {
            DataStruct ds = GetPostStruct();

            List<string> wheres = new List<string>();
            string ctid = GetPostString("ctid");
            if (ctid.Length > 0) wheres.Add(string.Format("(ctid like '%{0}%' or OrderSn like '%{0}%') ", EscapeSql(ctid)));

            string shopName = GetPostString("shopname");
            if (shopName.Length > 0) wheres.Add(string.Format("seller_nick='{0}'", EscapeSql(shopName)));

            string buyer_nick = GetPostString("buyer_nick");
            if (buyer_nick.Length > 0) wheres.Add(string.Format("buyer_nick='{0}'", EscapeSql(buyer_nick)));

            string customer = GetPostString("customer");
            if (customer.Length > 0) wheres.Add(string.Format("CustomerTb like '%{0}%'", EscapeSql(customer)));

            string design = GetPostString("design");
            if (design.Length > 0) wheres.Add(string.Format("DesignUserName like '%{0}%'", EscapeSql(design)));

            string orderState = GetPostString("orderState");
            if (orderState.Length > 0) wheres.Add(string.Format("OrderState like '%{0}%'", EscapeSql(orderState)));

            string address = GetPostString("address");
            if (address.Length > 0) wheres.Add(string.Format("(receiver_address like '%{0}%' or receiver_state like '%{0}%' or receiver_city like '%{0}%' or receiver_name like '%{0}%' or receiver_mobile like '%{0}%')", EscapeSql(address)));

            string seller_memo = GetPostString("seller_memo");
            if (seller_memo.Length > 0) wheres.Add(string.Format("seller_memo like '%{0}%'", EscapeSql(seller_memo)));

            string supplier = GetPostString("supplier");
            if (supplier.Length > 0) wheres.Add(string.Format("SupplierName like '%{0}%'", EscapeSql(supplier)));

            string order_area = GetPostString("order_area");
            if (order_area.Length > 0) wheres.Add(string.Format("IsSample = '{0}'", EscapeSql(order_area)));

            string placedate1 = GetPostString("placedate1");
            string placedate2 = GetPostString("placedate2");
            string sWheredt = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (sWheredt.Length > 0) wheres.Add(sWheredt);

            string price1 = GetPostString("price1");
            if (price1.Length > 0) wheres.Add(string.Format("payment >= '{0}'", EscapeSql(price1)));

            string price2 = GetPostString("price2");
            if (price2.Length > 0) wheres.Add(string.Format("payment <= '{0}'", EscapeSql(price2)));


            string unusualcon = GetPostString("unusualcon");
            if (unusualcon.Length > 0) wheres.Add(string.Format("UnusualCon like '%{0}%'", EscapeSql(unusualcon)));

            string curUserPost = CurrentUser.UserPost.Post.Code;
            if (curUserPost == "Supplier")
            {
                wheres.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }


            wheres.Add(string.Format("OrderState = 6 "));
            // This is the only fixed condition that differs from the JD list, which keeps type
            // 'JD' instead.
            wheres.Add(string.Format("type = 'PDD' "));
            wheres.Add(string.Format("(IsXianHuo=0 or (IsXianHuo=1 and IsReturn=0)) "));
            ds.Order = "MemoOpt desc,IsSF desc, FinishPlaceTime desc, ctid desc";
            ds.MainWhere = string.Join(" and ", wheres.ToArray());

            //查询待发货下的订单列表
            DataTable dt = WebCache.GetData("view_erptradecell", ds);
            writeGridDataTableJson(ds.TotalCount, dt);
        }

        /// <summary>
        /// Waiting-for-delivery list for type 'JD' orders. Unlike the other two lists, the ctid
        /// search matches only the ctid column and not OrderSn.
        /// </summary>
        public void get_erp_jdderiving()
        {
            DataStruct ds = GetPostStruct();

            List<string> wheres = new List<string>();
            string ctid = GetPostString("ctid");
            // There is no OrderSn alternative here, so a term that appears only in an OrderSn
            // finds nothing.
            if (ctid.Length > 0) wheres.Add(string.Format("ctid like '%{0}%' ", EscapeSql(ctid)));

            string shopName = GetPostString("shopname");
            if (shopName.Length > 0) wheres.Add(string.Format("seller_nick='{0}'", EscapeSql(shopName)));

            string buyer_nick = GetPostString("buyer_nick");
            if (buyer_nick.Length > 0) wheres.Add(string.Format("buyer_nick='{0}'", EscapeSql(buyer_nick)));

            string customer = GetPostString("customer");
            if (customer.Length > 0) wheres.Add(string.Format("CustomerTb like '%{0}%'", EscapeSql(customer)));

            string design = GetPostString("design");
            if (design.Length > 0) wheres.Add(string.Format("DesignUserName like '%{0}%'", EscapeSql(design)));

            string orderState = GetPostString("orderState");
            if (orderState.Length > 0) wheres.Add(string.Format("OrderState like '%{0}%'", EscapeSql(orderState)));

            string address = GetPostString("address");
            if (address.Length > 0) wheres.Add(string.Format("(receiver_address like '%{0}%' or receiver_state like '%{0}%' or receiver_city like '%{0}%' or receiver_name like '%{0}%' or receiver_mobile like '%{0}%')", EscapeSql(address)));

            string seller_memo = GetPostString("seller_memo");
            if (seller_memo.Length > 0) wheres.Add(string.Format("seller_memo like '%{0}%'", EscapeSql(seller_memo)));

            string supplier = GetPostString("supplier");
            if (supplier.Length > 0) wheres.Add(string.Format("SupplierName like '%{0}%'", EscapeSql(supplier)));

            string order_area = GetPostString("order_area");
            if (order_area.Length > 0) wheres.Add(string.Format("IsSample = '{0}'", EscapeSql(order_area)));

            string placedate1 = GetPostString("placedate1");
            string placedate2 = GetPostString("placedate2");
            string sWheredt = GetDateMinuteWhere("FinishPlaceTime", placedate1, placedate2);
            if (sWheredt.Length > 0) wheres.Add(sWheredt);

            string price1 = GetPostString("price1");
            if (price1.Length > 0) wheres.Add(string.Format("payment >= '{0}'", EscapeSql(price1)));

            string price2 = GetPostString("price2");
            if (price2.Length > 0) wheres.Add(string.Format("payment <= '{0}'", EscapeSql(price2)));


            string unusualcon = GetPostString("unusualcon");
            if (unusualcon.Length > 0) wheres.Add(string.Format("UnusualCon like '%{0}%'", EscapeSql(unusualcon)));

            string curUserPost = CurrentUser.UserPost.Post.Code;
            if (curUserPost == "Supplier")
            {
                wheres.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }


            wheres.Add(string.Format("OrderState = 6 "));
            wheres.Add(string.Format("type = 'JD' "));
            wheres.Add(string.Format("(IsXianHuo=0 or (IsXianHuo=1 and IsReturn=0)) "));
            ds.Order = "MemoOpt desc,IsSF desc, FinishPlaceTime desc, ctid desc";
            ds.MainWhere = string.Join(" and ", wheres.ToArray());

            //查询待发货下的订单列表
            DataTable dt = WebCache.GetData("view_erptradecell", ds);
            writeGridDataTableJson(ds.TotalCount, dt);
        }

        #endregion
        #region 样品订单列表

        /// <summary>
        /// Sample-order list: IsSample must be 3 and IsRefund at most 1, newest payment first. The
        /// ctid search is an exact match against ctid, tid or orderSn, and the date range filters
        /// on pay_time.
        /// </summary>
        public void get_erp_demoorderlist()
        {
            List<string> wheres = new List<string>();
            DataStruct ds = GetPostStruct();

            string ctid = GetPostString("ctid");
            // This is an exact match, unlike the substring searches in the other lists.
            if (ctid.Length > 0) wheres.Add(string.Format("(ctid='{0}' or tid='{0}' or orderSn='{0}')", EscapeSql(ctid)));
            string shopName = GetPostString("shopname");
            if (shopName.Length > 0) wheres.Add(string.Format("seller_nick='{0}'", EscapeSql(shopName)));
            string buyer_nick = GetPostString("buyer_nick");
            if (buyer_nick.Length > 0) wheres.Add(string.Format("buyer_nick='{0}'", EscapeSql(buyer_nick)));
            string customer = GetPostString("customer");
            if (customer.Length > 0) wheres.Add(string.Format("CustomerTb like '%{0}%'", EscapeSql(customer)));
            string design = GetPostString("design");
            if (design.Length > 0) wheres.Add(string.Format("DesignUserName like '%{0}%'", EscapeSql(design)));
            string orderState = GetPostString("orderState");
            if (orderState.Length > 0) wheres.Add(string.Format("OrderState like '%{0}%'", EscapeSql(orderState)));
            string address = GetPostString("address");
            if (address.Length > 0) wheres.Add(string.Format("address like '%{0}%'", EscapeSql(address)));
            string seller_memo = GetPostString("seller_memo");
            if (seller_memo.Length > 0) wheres.Add(string.Format("seller_memo like '%{0}%'", EscapeSql(seller_memo)));
            string supplier = GetPostString("supplier");
            if (supplier.Length > 0) wheres.Add(string.Format("SupplierName like '%{0}%'", EscapeSql(supplier)));
            string order_area = GetPostString("order_area");
            // IsSample is also fixed at 3 below, so an order_area other than "3" returns no rows.
            if (order_area.Length > 0) wheres.Add(string.Format("IsSample = '{0}'", EscapeSql(order_area)));
            string date1 = GetPostString("date1");
            string date2 = GetPostString("date2");
            string sWhere = GetDateMinuteWhere("pay_time", date1, date2);
            if (sWhere.Length > 0) wheres.Add(sWhere);
            string price1 = GetPostString("price1");
            if (price1.Length > 0) wheres.Add(string.Format("payment >= '{0}'", EscapeSql(price1)));
            string price2 = GetPostString("price2");
            if (price2.Length > 0) wheres.Add(string.Format("payment <= '{0}'", EscapeSql(price2)));

            string curUserPost = CurrentUser.UserPost.Post.Code;
            if (curUserPost == "Supplier")
            {
                wheres.Add(string.Format("SupplierId in ({0})", CurrentUser.User.pemVend));
            }

            wheres.Add(string.Format("IsSample={0}", 3));
            wheres.Add(string.Format("IsRefund<={0}", 1));
            ds.Order = "pay_time desc";
            ds.MainWhere = string.Join(" and ", wheres.ToArray());

            DataTable dt = WebCache.GetData("view_erptradecell", ds);
            writeGridDataTableJson(ds.TotalCount, dt);
        }


        //查单备注修改
        public void save_erp_checkmemo()
        {
            // Saves the check memo on the order, then writes it to the parent trade's memo through
            // the trade API. For example, seller_memo "red" with CheckMemo "size L" sends
            // "red-size L".
            if (UrlPostParmsCheck("ctid"))
            {
                string ctid = GetPostString("ctid");
                CeErpTradeCell curOrder = null;
                if (ctid != "") curOrder = CeErpTradeCell.GetByCtid(ctid);
                if (curOrder != null)
                {
                    curOrder.CheckMemo = GetPostString("CheckMemo");
                    curOrder.Update();

                    // If the parent trade is not found, the API update is skipped, but the local
                    // save and the log still happen.
                    CeErpTrade curTrade = CeErpTrade.Get(curOrder.tid);
                    if (curTrade != null)
                    {
                        // The API result is kept in a local variable and is not checked, so a
                        // failed remote update still ends with "保存成功".
                        string curTradeResult = apiHelper.API_TradeMemoUpdate(curTrade.tid, curTrade.posCode, "", curTrade.seller_memo + "-" + curOrder.CheckMemo);
                    }

                    LogHelper.addLog(curOrder.ctid, CurrentUser.UserID, "修改查单备注-" + curOrder.CheckMemo, curOrder.OrderState);

                    returnSuccessMsg("保存成功！");
                }
                else
                    returnErrorMsg("找不到记录");
            }
        }
        #endregion

        #region 订单打回列表


        /**
         * 查询订单列表数据
         */
        public void get_erp_returnlist()
        {
            // List of returned non-stock orders: IsReturn above 0 but not 3. It can be filtered by
            // pay time, by return time and by return type, and is sorted by newest design finish.
            DataStruct ds = GetPostStruct();

            List<string> wheres = new List<string>();

            string ctid = GetPostString("ctid");
            if (ctid.Length > 0) wheres.Add(string.Format("(ctid like '%{0}%' or orderSn like '%{0}%')", EscapeSql(ctid)));

            string shopName = GetPostString("shopname");
            if (shopName.Length > 0) wheres.Add(string.Format("seller_nick = '{0}'", EscapeSql(shopName)));

            string buyer_nick = GetPostString("buyer_nick");
            // Here the buyer nick is a substring match, while the delivery lists match it exactly.
            if (buyer_nick.Length > 0) wheres.Add(string.Format("buyer_nick like '%{0}%'", EscapeSql(buyer_nick)));

            string customer = GetPostString("customer");
            if (customer.Length > 0) wheres.Add(string.Format("CustomerTb like '%{0}%'", EscapeSql(customer)));

            string design = GetPostString("design");
            if (design.Length > 0) wheres.Add(string.Format("DesignUserName like '%{0}%'", EscapeSql(design)));

            string orderState = GetPostString("orderState");
            if (orderState.Length > 0) wheres.Add(string.Format("OrderState like '%{0}%'", EscapeSql(orderState)));

            string address = GetPostString("address");
            if (address.Length > 0) wheres.Add(string.Format("address like '%{0}%'", EscapeSql(address)));

            string seller_memo = GetPostString("seller_memo");
            if (seller_memo.Length > 0) wheres.Add(string.Format("seller_memo like '%{0}%'", EscapeSql(seller_memo)));

            string supplier = GetPostString("supplier");
            if (supplier.Length > 0) wheres.Add(string.Format("SupplierName like '%{0}%'", EscapeSql(supplier)));

            string date1 = GetPostString("date1");
            string date2 = GetPostString("date2");
            string sWhere = GetDateMinuteWhere("pay_time", date1, date2);
            if (sWhere.Length > 0) wheres.Add(sWhere);
            string backdate1 = GetPostString("backdate1");
            string backdate2 = GetPostString("backdate2");
            // The return-time range is separate from the pay-time range, and either, both or
            // neither may be applied.
            string sWhereBack = GetDateMinuteWhere("ReturnTime", backdate1, backdate2);
            if (sWhereBack.Length > 0) wheres.Add(sWhereBack);

            string price1 = GetPostString("price1");
            if (price1.Length > 0) wheres.Add(string.Format("payment >= '{0}'", EscapeSql(price1)));

            string price2 = GetPostString("price2");
            if (price2.Length > 0) wheres.Add(string.Format("payment <= '{0}'", EscapeSql(price2)));

            wheres.Add(string.Format("IsReturn>0"));
            wheres.Add(string.Format("IsXianHuo=0"));
            wheres.Add(string.Format("IsReturn!=3"));

            string backtype = GetPostString("backtype");
            // Convert.ToInt32 throws on non-numeric text. For example, backtype "1" keeps only
            // supplier returns, since ins_erp_returnreason stores returnType 1 for suppliers.
            if (backtype.Length > 0) wheres.Add(string.Format("IsReturn={0}", Convert.ToInt32(backtype)));

            ds.Order = "FinishDesignTime desc";
            ds.MainWhere = string.Join(" and ", wheres.ToArray());

            //查询订单下的订单列表
            DataTable dt = WebCache.GetData("view_erptradecell", ds);
            writeGridDataTableJson(ds.TotalCount, dt);
        }
        #endregion


        #region 打回统计


        /**
         * 查询打回统计数据
         */
        public void get_erp_today_sumreturn()
        {
            // Counts returns in a ReturnTime window and how many of them are now clear: IsReturn 0
            // on a non-stock order. With no window given, both counts start from midnight today.
            DataStruct ds = GetPostStruct();

            List<string> wheres = new List<string>();

            string returnTimeS = GetPostString("returnTimeS"); //打回时间-开始
            string returnTimeE = GetPostString("returnTimeE");//打回时间-结束
            string swhereReturnTime = GetDateMinuteWhere("ReturnTime", returnTimeS, returnTimeE);
            if (swhereReturnTime.Length > 0) wheres.Add(swhereReturnTime);


            wheres.Add(string.Format("IsReturn=0"));
            wheres.Add(string.Format("IsXianHuo=0"));

            // ywhere always carries the IsReturn and IsXianHuo conditions, plus the time window
            // when one was posted.
            string ywhere = string.Join(" and ", wheres.ToArray());

            string sqlSum = "";
            if (swhereReturnTime.Length > 0)
            {
                // total counts every row in the window whatever its return state. today_finish
                // adds the IsReturn 0 and non-stock conditions to the same window.
                sqlSum = "select count(0) as total,(select count(0) from view_erptradecell where " + ywhere + ") as today_finish from view_erptradecell where " + swhereReturnTime;
            }
            else
            {
                // Without a posted window, both counts use ReturnTime on or after today's date.
                // The date goes into the SQL as DateTime's default string form.
                sqlSum = "select count(0) as total,(select count(0) from view_erptradecell where " + ywhere + " and ReturnTime >= '" + DateTime.Now.Date + "') as today_finish from view_erptradecell where ReturnTime >= '" + DateTime.Now.Date + "'";
            }


            DataTable dts = DbHelper.DbConn.ExecuteDataset(sqlSum).Tables[0];

            decimal total = 0;
            decimal today_finish = 0;
            // Convert.ToString turns DBNull into an empty string, so a null count leaves the value
            // at 0 and does not throw.
            if (dts.Rows.Count > 0 && Convert.ToString(dts.Rows[0]["total"]) != "") total = Convert.ToDecimal(dts.Rows[0]["total"]);
            if (dts.Rows.Count > 0 && Convert.ToString(dts.Rows[0]["today_finish"]) != "") today_finish = Convert.ToDecimal(dts.Rows[0]["today_finish"]);
            g<decimal, decimal> numReturn = new g<decimal, decimal>(total, today_finish);
            string rsult = JsonConvert.SerializeObject(numReturn);
            // The two counts, total first, are serialized to JSON and sent as the success payload.
            returnSuccess(rsult);
        }
        #endregion

        /// <summary>
        /// Doubles every single quote so a value stays inside the '...' literal it is placed in.
        /// For example, O'Neil becomes O''Neil. Null passes through as null, and values placed
        /// unquoted in SQL are not affected.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
