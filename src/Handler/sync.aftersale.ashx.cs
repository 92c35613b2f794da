/*
 * Builds filtered, role-scoped grid queries for after-sale records. Each public method reads
 * optional search fields from the posted request and turns every non-empty one into a SQL
 * condition string. It then adds fixed state conditions and limits based on the current user's
 * post code, and joins all conditions with AND into the MainWhere of the paging struct from
 * GetPostStruct. The struct, with its Order set, goes to WebCache.GetData against
 * view_AfterSaleList or view_ErpTradeResponsible, and writeGridDataTableJson writes back the
 * resulting table with the struct's TotalCount. The methods share no state beyond the request and
 * CurrentUser, so they can be called in any order.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using Utils;

namespace SiteCore.Handler
{
    public partial class sync : BaseHandler, System.Web.IHttpHandler
    {
        /// <summary>
        /// Lists after-sale records fixed at AfterSaleState 5 from view_AfterSaleList. The posted
        /// search fields and the searchType tab narrow the rows, and every non-admin sees only
        /// their permitted shops. Rows are ordered by supplier state, then oldest AfterSaleTime
        /// first.
        /// </summary>
        public void get_erp_disagreeftersalelist()
        {
            // The struct carries paging input from the post and receives Order and MainWhere
            // below; both must be set before it is handed to WebCache.GetData.
            var data = this.GetPostStruct();
            // Every element is a complete SQL condition. Each field is checked for length before
            // its condition is added, so the final join never gets an empty element or a dangling
            // AND.
            var queryParams = new System.Collections.Generic.List<string>();
            string icttid = GetPostString("ctid");
            // The id is matched exactly against three columns. The OR group is parenthesised so it
            // stays one unit once joined with AND. Example: ctid 123 gives (ctid = '123' or tid =
            // '123' or orderSn = '123').
            if (0 < icttid.Length)
                queryParams.Add(string.Format(@"(ctid = '{0}' or tid = '{0}' or orderSn = '{0}')", EscapeSql(icttid)));
            string iShopName = GetPostString("shopname");
            if (0 < iShopName.Length)
                queryParams.Add(string.Format(@"seller_nick = '{0}'", EscapeSql(iShopName)));
            string iBuyerName = GetPostString("buyer_nick");
            if (0 < iBuyerName.Length)
                queryParams.Add(string.Format(@"buyer_nick like '%{0}%'", EscapeSql(iBuyerName)));
            string iSellerName = GetPostString("seller_memo");
            if (0 < iSellerName.Length)
                queryParams.Add(string.Format(@"seller_memo like '%{0}%'", EscapeSql(iSellerName)));
            string iorderState = GetPostString("orderState");
            if (0 < iorderState.Length)
                queryParams.Add(string.Format(@"OrderState like '%{0}%'", EscapeSql(iorderState)));
            string iafterstate = GetPostString("afterstate");
            if (0 < iafterstate.Length)
                queryParams.Add(string.Format(@"AfterSaleState='{0}'", EscapeSql(iafterstate)));
            string iNumListstr1 = GetPostString("date1");
            string iNumListstr12 = GetPostString("date2");
            // GetDateMinuteWhere turns the two pay-time bounds into one clause. Only a non-empty
            // result is added, so leaving both dates blank adds no time limit.
            string iPayTimeWhere = GetDateMinuteWhere("pay_time", iNumListstr1, iNumListstr12);
            if (0 < iPayTimeWhere.Length)
                queryParams.Add(iPayTimeWhere);
            string iNumListstr11 = GetPostString("price1");
            if (0 < iNumListstr11.Length)
                queryParams.Add(string.Format(@"payment >= '{0}'", EscapeSql(iNumListstr11)));
            string iNumListstr112 = GetPostString("price2");
            if (0 < iNumListstr112.Length)
                queryParams.Add(string.Format(@"payment <= '{0}'", EscapeSql(iNumListstr112)));
            string iSellergetreason = GetPostString("reason");
            if (0 < iSellergetreason.Length)
                queryParams.Add(string.Format(@"AfterSaleReason like '%{0}%'", EscapeSql(iSellergetreason)));
            string iSellerget = GetPostString("method");
            if (0 < iSellerget.Length)
                queryParams.Add(string.Format(@"AfterSaleMethod like '%{0}%'", EscapeSql(iSellerget)));
            string iPeopleName = GetPostString("handler");
            if (0 < iPeopleName.Length)
                queryParams.Add(string.Format(@"AfterSaleName='{0}'", EscapeSql(iPeopleName)));
            string iManageTime1 = GetPostString("handledate1");
            string iManageTime2 = GetPostString("handledate2");
            string iManageTimeWhere = GetDateMinuteWhere("HandleTime", iManageTime1, iManageTime2);
            if (0 < iManageTimeWhere.Length)
                queryParams.Add(iManageTimeWhere);
            string iafterdate1 = GetPostString("afterdate1");
            string iafterdate2 = GetPostString("afterdate2");
            string iafterdateWhere = GetDateMinuteWhere("AfterSaleTime", iafterdate1, iafterdate2);
            if (0 < iafterdateWhere.Length)
                queryParams.Add(iafterdateWhere);
            string isupplier = GetPostString("supplier");
            // In this list the supplier name must match exactly, whereas the other lists use a
            // substring LIKE match.
            if (0 < isupplier.Length)
                queryParams.Add(string.Format(@"SupplierName = '{0}'", EscapeSql(isupplier)));
            string iresponsibleman = GetPostString("responsibleman");
            if (0 < iresponsibleman.Length)
                queryParams.Add(string.Format(@"AfterSaleResponsible like '%{0}%'", EscapeSql(iresponsibleman)));
            string icustomer = GetPostString("customer");
            if (0 < icustomer.Length)
                queryParams.Add(string.Format(@"CustomerTb like '%{0}%'", EscapeSql(icustomer)));
            string idesign = GetPostString("design");
            if (0 < idesign.Length)
                queryParams.Add(string.Format(@"DesignUserName like '%{0}%'", EscapeSql(idesign)));
            string iafterSaleMemo = GetPostString("afterSaleMemo");
            if (0 < iafterSaleMemo.Length)
                queryParams.Add(string.Format(@"afterSaleMemo like '%{0}%'", EscapeSql(iafterSaleMemo)));
            string iarmemotype = GetPostString("aftermemotype");
            if (0 < iarmemotype.Length)
                queryParams.Add(string.Format(@"AfterSaleMemoType='{0}'", EscapeSql(iarmemotype)));

            // Only the values 1 and 2 change the query. A value of 1 keeps rows whose responsible
            // supplier id is above zero, and 2 keeps rows where it is zero. Any other non-empty
            // value adds nothing.
            string iaftersakereason = GetPostString("aftersakereason");
            if (0 < iaftersakereason.Length)
            {
                if (iaftersakereason == "1")
                {
                    queryParams.Add(string.Format(@"AfterSaleResSupId > 0"));
                }
                if (iaftersakereason == "2")
                {
                    queryParams.Add(string.Format(@"AfterSaleResSupId = 0"));
                }
            }
            // Every post code other than SysAdmin is confined to the shops in the user's pemShop
            // value. That value is inserted verbatim inside IN (...), so it must already be a
            // comma-separated list of shop ids.
            string post = CurrentUser.UserPost.Post.Code;
            if (post != "SysAdmin")
            {
                string pemShops = this.CurrentUser.User.pemShop;
                queryParams.Add(string.Format(@"shopId in ({0})", pemShops));
            }

            // searchType picks a tab. The value wait requires no HandleTime yet, and handling
            // requires one. Both back and puBack require a back reason, reBack requires a supplier
            // memo, and moreBack requires backNum above 1. An unknown or empty value adds no
            // condition.
            string iOrderStatus = GetPostString("searchType");
            if (iOrderStatus == "wait")
            {
                queryParams.Add(string.Format(@"HandleTime is null"));
            }
            if (iOrderStatus == "handling")
            {
                queryParams.Add(string.Format(@"HandleTime is not null "));
            }
            if (iOrderStatus == "back" || iOrderStatus == "puBack")
            {
                queryParams.Add(string.Format(@"AfterSaleBackReason != ''"));
            }
            if (iOrderStatus == "reBack")
            {
                queryParams.Add(string.Format(@"AfterSaleSupplierMemo != ''"));
            }
            if (iOrderStatus == "moreBack")
            {
                queryParams.Add(string.Format(@"backNum > 1"));
            }
            // This fixed state is always ANDed in, so a posted afterstate other than 5 combined
            // with it returns no rows.
            queryParams.Add(string.Format(@"(AfterSaleState=5)"));
            // The CASE ranks AfterSaleSupplierState 2 first, 0 second and 1 third. Other values
            // give NULL, whose place in the sort depends on the database. Ties fall back to
            // AfterSaleTime ascending.
            data.Order = "case when AfterSaleSupplierState = 2 then 1 when AfterSaleSupplierState = 0 then 2 when AfterSaleSupplierState = 1 then 3 end asc, AfterSaleTime asc";
            // Joining with " and " only works because each fragment is a whole condition, which is
            // why every OR group above is wrapped in parentheses.
            data.MainWhere = string.Join(" and ", queryParams.ToArray());

            // TotalCount is read from the same struct after this call, so the grid receives the
            // count the struct holds once the query has run.
            var dtTable = WebCache.GetData("view_AfterSaleList", data);
            this.writeGridDataTableJson(data.TotalCount, dtTable);
        }

        /// <summary>
        /// Lists after-sale records in AfterSaleState 1 or 2 from view_AfterSaleList. It uses the
        /// same search fields as the list above plus TextResult, and its tabs split handled rows by
        /// TextResult. Return visits come first, then supplier state, then newest AfterSaleTime.
        /// </summary>
        public void get_erp_handlingaftersalelist()
        {
            var data = this.GetPostStruct();
            var queryParams = new System.Collections.Generic.List<string>();
            string icttid = GetPostString("ctid");
            if (0 < icttid.Length)
                queryParams.Add(string.Format(@"(ctid = '{0}' or tid = '{0}' or orderSn = '{0}')", EscapeSql(icttid)));
            string iShopName = GetPostString("shopname");
            if (0 < iShopName.Length)
                queryParams.Add(string.Format(@"seller_nick = '{0}'", EscapeSql(iShopName)));
            string iBuyerName = GetPostString("buyer_nick");
            if (0 < iBuyerName.Length)
                queryParams.Add(string.Format(@"buyer_nick like '%{0}%'", EscapeSql(iBuyerName)));
            string iSellerName = GetPostString("seller_memo");
            if (0 < iSellerName.Length)
                queryParams.Add(string.Format(@"seller_memo like '%{0}%'", EscapeSql(iSellerName)));
            string iorderState = GetPostString("orderState");
            if (0 < iorderState.Length)
                queryParams.Add(string.Format(@"OrderState like '%{0}%'", EscapeSql(iorderState)));
            string iafterstate = GetPostString("afterstate");
            if (0 < iafterstate.Length)
                queryParams.Add(string.Format(@"AfterSaleState='{0}'", EscapeSql(iafterstate)));
            string iNumListstr1 = GetPostString("date1");
            string iNumListstr12 = GetPostString("date2");
            string iPayTimeWhere = GetDateMinuteWhere("pay_time", iNumListstr1, iNumListstr12);
            if (0 < iPayTimeWhere.Length)
                queryParams.Add(iPayTimeWhere);
            string iNumListstr11 = GetPostString("price1");
            if (0 < iNumListstr11.Length)
                queryParams.Add(string.Format(@"payment >= '{0}'", EscapeSql(iNumListstr11)));
            string iNumListstr112 = GetPostString("price2");
            if (0 < iNumListstr112.Length)
                queryParams.Add(string.Format(@"payment <= '{0}'", EscapeSql(iNumListstr112)));
            string iSellergetreason = GetPostString("reason");
            if (0 < iSellergetreason.Length)
                queryParams.Add(string.Format(@"AfterSaleReason like '%{0}%'", EscapeSql(iSellergetreason)));
            string iSellerget = GetPostString("method");
            if (0 < iSellerget.Length)
                queryParams.Add(string.Format(@"AfterSaleMethod like '%{0}%'", EscapeSql(iSellerget)));
            string iPeopleName = GetPostString("handler");
            if (0 < iPeopleName.Length)
                queryParams.Add(string.Format(@"AfterSaleName='{0}'", EscapeSql(iPeopleName)));
            string iManageTime1 = GetPostString("handledate1");
            string iManageTime2 = GetPostString("handledate2");
            string iManageTimeWhere = GetDateMinuteWhere("HandleTime", iManageTime1, iManageTime2);
            if (0 < iManageTimeWhere.Length)
                queryParams.Add(iManageTimeWhere);
            string iafterdate1 = GetPostString("afterdate1");
            string iafterdate2 = GetPostString("afterdate2");
            string iafterdateWhere = GetDateMinuteWhere("AfterSaleTime", iafterdate1, iafterdate2);
            if (0 < iafterdateWhere.Length)
                queryParams.Add(iafterdateWhere);
            string isupplier = GetPostString("supplier");
            // Here the supplier name is a substring match rather than the exact match used in the
            // list above.
            if (0 < isupplier.Length)
                queryParams.Add(string.Format(@"SupplierName like '%{0}%'", EscapeSql(isupplier)));
            string iresponsibleman = GetPostString("responsibleman");
            if (0 < iresponsibleman.Length)
                queryParams.Add(string.Format(@"AfterSaleResponsible like '%{0}%'", EscapeSql(iresponsibleman)));
            string icustomer = GetPostString("customer");
            if (0 < icustomer.Length)
                queryParams.Add(string.Format(@"CustomerTb like '%{0}%'", EscapeSql(icustomer)));
            string idesign = GetPostString("design");
            if (0 < idesign.Length)
                queryParams.Add(string.Format(@"DesignUserName like '%{0}%'", EscapeSql(idesign)));
            string iafterSaleMemo = GetPostString("afterSaleMemo");
            if (0 < iafterSaleMemo.Length)
                queryParams.Add(string.Format(@"afterSaleMemo like '%{0}%'", EscapeSql(iafterSaleMemo)));
            string iarmemotype = GetPostString("aftermemotype");
            if (0 < iarmemotype.Length)
                queryParams.Add(string.Format(@"AfterSaleMemoType='{0}'", EscapeSql(iarmemotype)));
            // afterresult must equal TextResult exactly, with no wildcards.
            string iafterresult = GetPostString("afterresult");
            if (0 < iafterresult.Length)
                queryParams.Add(string.Format(@"TextResult='{0}'", EscapeSql(iafterresult)));

            // As in the list above, every post other than SysAdmin is limited to the shops in
            // pemShop, inserted verbatim into the IN list.
            string post = CurrentUser.UserPost.Post.Code;
            if (post != "SysAdmin")
            {
                string pemShops = this.CurrentUser.User.pemShop;
                queryParams.Add(string.Format(@"shopId in ({0})", pemShops));
            }
            string iOrderStatus = GetPostString("searchType");
            if (iOrderStatus == "wait")
            {
                queryParams.Add(string.Format(@"HandleTime is null"));
            }
            // The documentary tab keeps handled rows whose TextResult is one of the two listed
            // values and that carry neither a back reason nor a supplier memo.
            if (iOrderStatus == "documentary")
            {
                queryParams.Add(string.Format(@"HandleTime is not null and TextResult in ('重印-转设计师','重印-转下单员') AND AfterSaleBackReason = '' AND AfterSaleSupplierMemo = '' "));
            }
            // The handling tab also excludes rows with a back reason or supplier memo, and accepts
            // only the listed TextResult values, including the empty string. A handled row whose
            // TextResult is in neither list appears in neither of these two tabs.
            if (iOrderStatus == "handling")
            {
                queryParams.Add(string.Format(@"HandleTime is not null AND AfterSaleBackReason = '' AND AfterSaleSupplierMemo = '' and TextResult in ('','联系不上客户','无需售后','退差价','退款','加购','包邮顺丰','退款+退快递费','下单后退款，重拍+包邮顺丰','下单后退款，重拍','待处理','催发货/改快递/改地址','退差价+包邮顺丰')"));
            }
            if (iOrderStatus == "back" || iOrderStatus == "puBack")
            {
                queryParams.Add(string.Format(@"AfterSaleBackReason != ''"));
            }
            if (iOrderStatus == "reBack")
            {
                queryParams.Add(string.Format(@"AfterSaleSupplierMemo != ''"));
            }
            // The default state pair applies only when no afterstate was posted; otherwise the
            // posted value added above alone decides the state.
            if (0 >= iafterstate.Length)
            {
                queryParams.Add(string.Format(@"(AfterSaleState=1 or AfterSaleState=2)"));
            }
            // Rows with a higher returnVisit come first, then the supplier-state CASE ranking (2,
            // then 0, then 1), and the newest AfterSaleTime breaks ties.
            data.Order = "returnVisit desc,case when AfterSaleSupplierState = 2 then 1 when AfterSaleSupplierState = 0 then 2 when AfterSaleSupplierState = 1 then 3 end asc, AfterSaleTime desc";
            data.MainWhere = string.Join(" and ", queryParams.ToArray());
            var dtTable = WebCache.GetData("view_AfterSaleList", data);

            this.writeGridDataTableJson(data.TotalCount, dtTable);
        }

        /// <summary>
        /// Lists responsibility records from view_ErpTradeResponsible for verification, choosing
        /// rows and conditions by the user's post code. Suppliers and logistics users get their own
        /// filtered lists and return early. Every other post sees state 3 records not flagged for
        /// supplier or logistics handling, further scoped by role.
        /// </summary>
        public void get_erp_aftersaleverifylist()
        {
            var data = this.GetPostStruct();
            var queryParams = new System.Collections.Generic.List<string>();
            string icttid = GetPostString("ctid");
            // Unlike the other lists, the id is matched as a substring of tid or orderSn, and ctid
            // is not searched.
            if (0 < icttid.Length)
                queryParams.Add(string.Format(@"(tid like '%{0}%' or orderSn like '%{0}%')", EscapeSql(icttid)));
            string iShopName = GetPostString("shopname");
            if (0 < iShopName.Length)
                queryParams.Add(string.Format(@"seller_nick = '{0}'", EscapeSql(iShopName)));
            string iBuyerName = GetPostString("buyer_nick");
            if (0 < iBuyerName.Length)
                queryParams.Add(string.Format(@"buyer_nick like '%{0}%'", EscapeSql(iBuyerName)));
            string iSellerName = GetPostString("seller_memo");
            if (0 < iSellerName.Length)
                queryParams.Add(string.Format(@"seller_memo like '%{0}%'", EscapeSql(iSellerName)));
            string iorderState = GetPostString("orderState");
            if (0 < iorderState.Length)
                queryParams.Add(string.Format(@"OrderState like '%{0}%'", EscapeSql(iorderState)));
            string iSellergetreason = GetPostString("reason");
            if (0 < iSellergetreason.Length)
                queryParams.Add(string.Format(@"AfterSaleReason like '%{0}%'", EscapeSql(iSellergetreason)));
            string iSellerget = GetPostString("method");
            if (0 < iSellerget.Length)
                queryParams.Add(string.Format(@"AfterSaleMethod like '%{0}%'", EscapeSql(iSellerget)));
            string iPeopleName = GetPostString("handler");
            if (0 < iPeopleName.Length)
                queryParams.Add(string.Format(@"AfterSaleName='{0}'", EscapeSql(iPeopleName)));
            string iManageTime1 = GetPostString("handledate1");
            string iManageTime2 = GetPostString("handledate2");
            string iManageTimeWhere = GetDateMinuteWhere("HandleTime", iManageTime1, iManageTime2);
            if (0 < iManageTimeWhere.Length)
                queryParams.Add(iManageTimeWhere);
            string finishdate1 = GetPostString("finishdate1");
            string finishdate2 = GetPostString("finishdate2");
            string finishdateWhere = GetDateMinuteWhere("FinishAfterSaleTime", finishdate1, finishdate2);
            if (0 < finishdateWhere.Length)
                queryParams.Add(finishdateWhere);
            string isupplier = GetPostString("supplier");
            if (0 < isupplier.Length)
                queryParams.Add(string.Format(@"SupplierName like '%{0}%'", EscapeSql(isupplier)));
            string iresponsibleman = GetPostString("responsibleman");
            if (0 < iresponsibleman.Length)
                queryParams.Add(string.Format(@"AfterSaleResponsible like '%{0}%'", EscapeSql(iresponsibleman)));
            string post = CurrentUser.UserPost.Post.Code;
            string vstate = GetPostString("vstate");
            if (0 < vstate.Length)
            {
                // vstate is passed through Convert.ToInt32 instead of being escaped. A non-numeric
                // value throws before any query runs, and only the parsed number reaches the SQL.
                queryParams.Add(string.Format(@"AfterSaleSupplierState={0}", Convert.ToInt32(vstate)));
            }
            // 供应商查看自己待处理的 
            if (post == "Supplier")
            {
                // Suppliers see only rows whose responsible supplier id is in their pemVend list.
                // The rows must also be in VerifyState 0 with IsSup set (NULL counts as 0), in
                // state 3, and have IsSupNeedAfterSale equal to 1.
                queryParams.Add(string.Format(@"AfterSaleResSupId in ({0})", this.CurrentUser.User.pemVend));
                queryParams.Add(string.Format(@"VerifyState = 0"));
                queryParams.Add("COALESCE(IsSup,0) = 1");
                queryParams.Add(string.Format(@"AfterSaleState={0}", 3));
                queryParams.Add(string.Format(@"IsSupNeedAfterSale=1"));
                // This branch sets its own order and where clause and writes the result itself. It
                // then returns, so the general branch below never runs for suppliers.
                data.Order = "AfterSaleState asc,HandleTime desc";
                data.MainWhere = string.Join(" and ", queryParams.ToArray());
                var dtTable1 = WebCache.GetData("view_ErpTradeResponsible", data);

                this.writeGridDataTableJson(data.TotalCount, dtTable1);
                return;
            }
            else if (post == "logistics")
            {
                // Logistics users are scoped by UserId in their pemLogistics list and see only
                // unverified state 3 rows with IsFlow set; COALESCE makes a NULL flag count as 0.
                queryParams.Add(string.Format(@"UserId in ({0})", this.CurrentUser.User.pemLogistics));
                queryParams.Add(string.Format(@"VerifyState = 0"));
                queryParams.Add("COALESCE(IsFlow,0) = 1");
                queryParams.Add(string.Format(@"AfterSaleState={0}", 3));
                data.Order = "AfterSaleState asc,HandleTime desc";
                data.MainWhere = string.Join(" and ", queryParams.ToArray());
                var logDatatable = WebCache.GetData("view_ErpTradeResponsible", data);
                this.writeGridDataTableJson(data.TotalCount, logDatatable);
                return;
            }
            else
            {
                // Every other post sees state 3 rows. The two COALESCE conditions exclude rows
                // flagged IsSup or IsFlow, which the supplier and logistics branches above handle,
                // and treat NULL as not flagged.
                queryParams.Add(string.Format(@"(AfterSaleState = 3)"));
                string reasonState = GetPostString("reasonState");
                queryParams.Add("COALESCE(IsSup,0) = 0");
                queryParams.Add("COALESCE(IsFlow,0) = 0");
                // These posts see all such rows, narrowed by reasonState. A value of 2 keeps
                // VerifyState 3, and 1 keeps VerifyState 0 rows that have a supplier memo.
                // Anything else, including empty, keeps VerifyState 0 or 3.
                if (post == "SysAdmin" || post == "AfterSaleMaster" || post == "AfterSale" || post == "Summarize" || post == "Finance")
                {

                    if (reasonState == "2")
                    {
                        queryParams.Add($"VerifyState = 3");
                    }
                    else if (reasonState == "1")
                    {
                        queryParams.Add($"VerifyState = 0 and AfterSaleSupplierMemo != ''");
                    }
                    else
                    {
                        queryParams.Add($"VerifyState in (0,3)");
                    }
                }
                else if (this.CurrentUser.UserPost.Post.Code == "Director" || this.CurrentUser.UserPost.Post.Code == "CustomerMaster"
                    || this.CurrentUser.UserPost.Post.Code == "CustomerMr" || this.CurrentUser.UserPost.Post.Code == "DesignerMr" || this.CurrentUser.UserPost.Post.Code == "wxDesignerMr"
                    || this.CurrentUser.UserPost.Post.Code == "Designerhd" || this.CurrentUser.UserPost.Post.Code == "PlaceMr")
                {
                    // Managers see unverified rows of their organisation plus their own rows in
                    // VerifyState 0 or 3. The outer parentheses keep the OR from escaping the AND
                    // join.
                    int iOrgId = this.CurrentUser.UserPost.OrgID;
                    string manageOrgIds = this.CurrentUser.User.ManageOrgIds;
                    // With no ManageOrgIds the user's own OrgID is used; otherwise ManageOrgIds
                    // goes verbatim into IN (...) and must be a comma-separated id list. Example:
                    // ManageOrgIds 4,7 and UserID 12 give ((OrgID in (4,7) AND VerifyState = 0) OR
                    // (UserId = 12 AND VerifyState IN (0, 3))).
                    if (string.IsNullOrEmpty(manageOrgIds))
                    {
                        queryParams.Add($"(( OrgID = {iOrgId} AND VerifyState = 0 ) " +
                            $"OR ( UserId = {this.CurrentUser.UserID} AND VerifyState IN ( 0, 3 ) ))");
                    }
                    else
                    {
                        queryParams.Add($"(( OrgID in ({manageOrgIds}) AND VerifyState = 0 ) " +
                            $"OR ( UserId = {this.CurrentUser.UserID} AND VerifyState IN ( 0, 3 ) ))");
                    }
                    // In this branch reasonState 1 selects VerifyState 3, and 2 selects
                    // VerifyState 0 rows with a supplier memo. Any other value leaves the
                    // organisation scope above as the only VerifyState limit.
                    if (reasonState == "1")
                    {
                        queryParams.Add($"VerifyState = 3");
                    }
                    else if (reasonState == "2")
                    {
                        queryParams.Add($"VerifyState = 0 and AfterSaleSupplierMemo != ''");
                    }
                }
                else
                {
                    // Any remaining post sees only its own rows, and only those in VerifyState 3.
                    queryParams.Add(string.Format(@"UserId = {0} and VerifyState = 3", this.CurrentUser.UserID));
                }
                // Lower AfterSaleState sorts first, then higher IsArbitrate, then the newest
                // createdTime.
                data.Order = "AfterSaleState asc,IsArbitrate desc, createdTime desc";
                data.MainWhere = string.Join(" and ", queryParams.ToArray());
                var dtTable = WebCache.GetData("view_ErpTradeResponsible", data);

                this.writeGridDataTableJson(data.TotalCount, dtTable);
            }
        }
        /// <summary>
        /// Lists finished responsibility records in AfterSaleState 4 from view_ErpTradeResponsible.
        /// It applies the posted search fields and then a role scope chosen by post code. Supplier
        /// and logistics users also get an order that groups rows by supplier state.
        /// </summary>
        public void get_erp_finishaftersalelist()
        {
            var data = this.GetPostStruct();
            var queryParams = new System.Collections.Generic.List<string>();
            string icttid = GetPostString("ctid");
            if (0 < icttid.Length)
                queryParams.Add(string.Format(@"(ctid like '%{0}%' or orderSn like '%{0}%')", EscapeSql(icttid)));
            string iShopName = GetPostString("shopname");
            if (0 < iShopName.Length)
                queryParams.Add(string.Format(@"seller_nick = '{0}'", EscapeSql(iShopName)));
            string iSellergetreason = GetPostString("reason");
            if (0 < iSellergetreason.Length)
                queryParams.Add(string.Format(@"AfterSaleReason like '%{0}%'", EscapeSql(iSellergetreason)));
            string iSellerget = GetPostString("method");
            if (0 < iSellerget.Length)
                queryParams.Add(string.Format(@"AfterSaleMethod like '%{0}%'", EscapeSql(iSellerget)));
            string iBuyerName = GetPostString("buyer_nick");
            if (0 < iBuyerName.Length)
                queryParams.Add(string.Format(@"buyer_nick like '%{0}%'", EscapeSql(iBuyerName)));
            string iPeopleName = GetPostString("handler");
            if (0 < iPeopleName.Length)
                queryParams.Add(string.Format(@"AfterSaleName='{0}'", EscapeSql(iPeopleName)));
            string iManageTime1 = GetPostString("handledate1");
            string iManageTime2 = GetPostString("handledate2");
            string iManageTimeWhere = GetDateMinuteWhere("HandleTime", iManageTime1, iManageTime2);
            if (0 < iManageTimeWhere.Length)
                queryParams.Add(iManageTimeWhere);
            string finishdate1 = GetPostString("finishdate1");
            string finishdate2 = GetPostString("finishdate2");
            string finishdateWhere = GetDateMinuteWhere("FinishAfterSaleTime", finishdate1, finishdate2);
            if (0 < finishdateWhere.Length)
                queryParams.Add(finishdateWhere);
            string iSupplierName = GetPostString("supplier");
            if (0 < iSupplierName.Length)
                queryParams.Add(string.Format(@"SupplierName like '%{0}%'", EscapeSql(iSupplierName)));
            string iReaponsibleMan = GetPostString("responsibleman");
            if (0 < iReaponsibleMan.Length)
                queryParams.Add(string.Format(@"AfterSaleResponsible like '%{0}%'", EscapeSql(iReaponsibleMan)));
            string vstate = GetPostString("vstate");
            if (0 < vstate.Length)
            {
                // A vstate of 3 filters on IsTem instead of on supplier state. Any other value
                // must be numeric, since Convert.ToInt32 throws otherwise.
                if ("3".Equals(vstate))
                {
                    queryParams.Add(string.Format(@"IsTem=1"));
                }
                else
                {
                    queryParams.Add(string.Format(@"AfterSaleSupplierState={0}", Convert.ToInt32(vstate)));
                }
            }
            queryParams.Add(string.Format(@"AfterSaleState=4"));
            string post = CurrentUser.UserPost.Post.Code;
            // This default order holds for every post except supplier and logistics, which replace
            // it below.
            data.Order = "HandleTime desc,AfterSaleTime desc";
            // These posts get no role scope, so they see every finished record that matches the
            // search fields.
            if (post == "SysAdmin" || post == "AfterSaleMaster" || post == "AfterSale" || post == "Summarize" || post == "Finance")
            {
            }
            else if (post == "Supplier")
            {
                // Suppliers are limited to the supplier ids in pemVend, inserted verbatim, and to
                // records with IsSupNeedAfterSale set.
                queryParams.Add(string.Format(@"AfterSaleResSupId in ({0})", this.CurrentUser.User.pemVend));
                queryParams.Add(string.Format(@"IsSupNeedAfterSale=1"));
                data.Order = "AfterSaleSupplierState asc,HandleTime desc";
            }
            else if (post == "logistics")
            {
                // Logistics users are limited to UserIds in pemLogistics and to records with
                // IsFlow set, with NULL counting as 0.
                queryParams.Add(string.Format(@"userId in ({0})", this.CurrentUser.User.pemLogistics));
                queryParams.Add("COALESCE(IsFlow,0) = 1");
                data.Order = "AfterSaleSupplierState asc,HandleTime desc";
            }
            else if (this.CurrentUser.UserPost.Post.Code == "Director" || this.CurrentUser.UserPost.Post.Code == "CustomerMaster"
                || this.CurrentUser.UserPost.Post.Code == "CustomerMr" || this.CurrentUser.UserPost.Post.Code == "DesignerMr" || this.CurrentUser.UserPost.Post.Code == "wxDesignerMr"
                || this.CurrentUser.UserPost.Post.Code == "Designerhd" || this.CurrentUser.UserPost.Post.Code == "PlaceMr")
            {
                // Managers see every finished record of their own OrgID, or of the organisations
                // in ManageOrgIds when that is set, plus their own records by UserId.
                int iOrgId1 = this.CurrentUser.UserPost.OrgID;
                string manageOrgIds = this.CurrentUser.User.ManageOrgIds;
                if (string.IsNullOrEmpty(manageOrgIds))
                {
                    queryParams.Add($"(( OrgID = {iOrgId1}  ) OR ( UserId = {this.CurrentUser.UserID} ))");
                }
                else
                {
                    queryParams.Add($"(( OrgID in ({manageOrgIds})  ) OR ( UserId = {this.CurrentUser.UserID} ))");
                }
            }
            else
            {
                // Any other post sees only the records whose UserId is its own.
                queryParams.Add($"UserId = {this.CurrentUser.UserID} ");
            }
            // The state 4 condition is always in the list, so MainWhere is never empty here.
            data.MainWhere = string.Join(" and ", queryParams.ToArray());
            var dtTable = WebCache.GetData("view_ErpTradeResponsible", data);

            this.writeGridDataTableJson(data.TotalCount, dtTable);
        }
    }
}
