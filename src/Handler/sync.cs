/*
 * Serves the lookup lists and small edits behind an HTTP handler. Most methods build a SQL string,
 * run it through SQLData.DbHelper.DbConn.ExecuteDataset, take the first table, and write it to the
 * response as JSON with JsonString.DataTable2MiniAjaxJson. Many lists are narrowed by CurrentUser:
 * its post code, its organization, or comma-separated id lists stored on the user. Those id lists
 * go straight into IN clauses, with "0" substituted when empty so the clause is never "in ()". A
 * smaller group saves SiteInfo records, notices with one CeErpNoticeCell row per receiver, and
 * read markers on those rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Text;
using BizCom;
using Utils.Serialization;

using Castle.ActiveRecord;
using Castle.ActiveRecord.Queries;

namespace SiteCore.Handler
{
    public partial class sync : BaseHandler, System.Web.IHttpHandler
    {

        public void file_downback()
        {

            // Nothing is written when "st" is missing from the post. Any other st value only gets
            // the reply "1".
            if (UrlPostParmsCheck("st") )
            {
                int st = GetPostInt("st");
                string msg = GetPostString("msg");
                if (st == 1)
                {
                    // Two cookies come out when st is 1: a multi-value cookie "erp_db_cookie"
                    // holding fileDownload=true with a seven-day expiry, and, through the raw
                    // Set-Cookie header below, a separate session cookie named fileDownload.
                    var cookie = new System.Web.HttpCookie("erp_db_cookie");
                    cookie.Values.Add("fileDownload", "true");
                    cookie.Path = "/";
                    cookie.Expires = DateTime.Now.AddDays(7);  // 设置cookie过期时间为7天 
                    System.Web.HttpContext.Current.Response.Cookies.Add(cookie);
                    con.Response.AddHeader("Set-Cookie", "fileDownload=true; path=/");
                    XLog.SaveLog(LogUtility.LogType.SelectEvent, "有处理cookie");
                }
                // Written whether or not st was 1, so the caller cannot tell from the body which
                // branch ran.
                con.Response.Write("1");
            }
            
        }

        public void get_sel_user()
        {
            // ocode wins over pcode; pcode is used only when ocode is empty. Both are quoted with
            // single quotes doubled.
            string ocode = GetString("ocode");
            string pcode = GetString("pcode");
            int me = GetInt("me");
            // Each name is shown with the post name in brackets, for example a user in post
            // "Sales" becomes "A(Sales)".
            string s = "select id,(name+'('+postname+')') as name from view_ErpUser ";
            string where = "";
            if (ocode.Length > 0)
                where += " where orgcode='" + ocode.Replace("'", "''") + "'";
            else if (pcode.Length > 0)
                where += " where postcode='" + pcode.Replace("'", "''") + "'";
            s += where;
            // me == 0 leaves the current user out of the list. Any other value keeps them in.
            if (me == 0)
            {
                if (where.Length > 0)
                {
                    // No space comes before "and". The text still parses because the where clause
                    // ends in a quote. For example, ocode "A1" and user 7 give "... where
                    // orgcode='A1'and id<>7".
                    s = s + "and id<>" + CurrentUser.UserID.ToString();
                }
                else
                {
                    // The base query ends with a space, so "where" starts its own token.
                    s = s + "where id<>" + CurrentUser.UserID.ToString();
                }
            }
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        public void get_sel_customer()
        {
            // The filter is a fixed set of post codes plus one user picked by a fixed ID. There is
            // no isOpen filter, so closed accounts are listed too.
            string s = "select id, name+'('+tb+')' as name from view_ErpUser where PostCode='CustomerService' or PostCode='Director' or PostCode='CustomerMaster' or  PostCode='CustomerMr' or ID = '1479'";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_after_sel_customer()
        {
            // Uses the same filter as get_sel_customer. Each name also gets a bracketed label
            // chosen by isOpen (1 or anything else), so open and closed accounts can be told
            // apart.
            string s = "select id, name+'('+tb+')'+ '(' +CASE isOpen WHEN 1 THEN '开通' ELSE '未开通' END + ')' as name from view_ErpUser where PostCode='CustomerService' or PostCode='Director' or PostCode='CustomerMaster' or  PostCode='CustomerMr' or ID = '1479'";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_after_sel_designer()
        {
            // The designer filter matches get_sel_designer, and the name carries the same isOpen
            // label.
            string s = "select id, name + '(' +CASE isOpen WHEN 1 THEN '开通' ELSE '未开通' END + ')' as name from view_ErpUser where PostCode='Designer' or PostCode='wxDesigner' or PostCode='DesignerMr' or PostCode='wxDesignerMr' or OrgID = '10' or PostCode='Designerhd'";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_sel_designer()
        {
            // Matches by exact designer post codes, or by any user in OrgID 10, whatever their
            // post.
            string s = "select id, name from view_ErpUser where PostCode='Designer' or PostCode='wxDesigner' or PostCode='DesignerMr' or PostCode='wxDesignerMr' or OrgID = '10' or PostCode='Designerhd'";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        
                //获取家customer人员和shop链接的设计师
        public void get_sel_pen_designer()
        {
            // An empty shop name is replaced by "," before the lookup below, so the subquery runs
            // with ShopName=','.
            string shop = GetString("shop");
            if (shop == "")
            {
                shop = ",";
            }
            shop = shop.Replace("'", "''");
            // The post code picks one of five SQL variants. All of them build the same bname
            // column and differ only in which users they admit.
            var post = CurrentUser.UserPost.Post.Code;
            var sql = new StringBuilder();
            if (post == "CustomerService" || post == "Director" || post == "CustomerMaster")
            {
                // && binds tighter than ||, so this reads as (Director and OrgID 31) or OrgID 98.
                // Any of the three posts in OrgID 98 takes this branch.
                if (post == "Director" && CurrentUser.UserPost.OrgID == 31 || CurrentUser.UserPost.OrgID == 98)
                {
                    // None of these fragments has a brace, so AppendFormat with an empty argument
                    // array copies them unchanged.
                    sql.AppendFormat("select id, (name+'_'+", new object[0]);
                    // bname is built as name_count/limit__sum. Count is trade cells in orderstate
                    // 4 for that designer, limit is OrderDesignLimit, and sum is payment over
                    // orderstate < 5, with '' when there are none. Example: 3 open cells, limit 10
                    // and payments of 1200 give "A_3/10__1200".
                    sql.AppendFormat("(select convert(varchar,count(ctid)) from view_erptradecell where designuserid=view_ErpUser.id and orderstate=4)", new object[0]);
                    sql.AppendFormat("+ '/' + convert(varchar, OrderDesignLimit) + '__' +", new object[0]);
                    sql.AppendFormat("(select isnull(convert(varchar, sum(payment)), '') from view_erptradecell where designuserid = view_ErpUser.id and orderstate<5)", new object[0]);
                    sql.AppendFormat(") as bname,pemShop from view_ErpUser", new object[0]);
                    // The shop id and pemShop are both wrapped in commas before CHARINDEX. Shop 5
                    // then matches ",3,5," but not ",15,". If no shop has that name, the subquery
                    // yields NULL and no row passes. The name must match at most one CE_ErpShop
                    // row, or the scalar subquery fails.
                    sql.AppendFormat(" where (PostCode like '%Designer%' or PostCode like '%Place%' or PostCode='Director' or PostCode='SysAdmin' or PostCode='Summarize' or PostCode='CustomerMr')  and charindex((select ','+convert(varchar(10),ID)+',' from CE_ErpShop where ShopName='{0}'),','+pemShop+',')>0 and isOpen=1", (object)shop);

                }
                else
                {
                    sql.AppendFormat("select id, (name+'_'+", new object[0]);
                    sql.AppendFormat("(select convert(varchar,count(ctid)) from view_erptradecell where designuserid=view_ErpUser.id and orderstate=4)", new object[0]);
                    sql.AppendFormat("+ '/' + convert(varchar, OrderDesignLimit) + '__' +", new object[0]);
                    sql.AppendFormat("(select isnull(convert(varchar, sum(payment)), '') from view_erptradecell where designuserid = view_ErpUser.id and orderstate<5)", new object[0]);
                    sql.AppendFormat(") as bname,pemShop from view_ErpUser", new object[0]);
                    // {0} is the quote-doubled shop name and {1} the current user id. Passed as an
                    // argument, the shop name is not parsed for braces. This variant narrows
                    // designers to '%wxDesigner%' and always admits the caller by ID.
                    sql.AppendFormat(" where (PostCode like '%wxDesigner%' or PostCode like '%Place%' or PostCode='Director' or ID={1} or PostCode='SysAdmin' or PostCode='Summarize' or PostCode='CustomerMr')  and charindex((select ','+convert(varchar(10),ID)+',' from CE_ErpShop where ShopName='{0}'),','+pemShop+',')>0  and isOpen=1", (object)shop, CurrentUser.UserID);
                }

            }
            else if (post == "Designerhd")
            {

                sql.AppendFormat("select id, (name+'_'+", new object[0]);
                sql.AppendFormat("(select convert(varchar,count(ctid)) from view_erptradecell where designuserid=view_ErpUser.id and orderstate=4)", new object[0]);
                sql.AppendFormat("+ '/' + convert(varchar, OrderDesignLimit) + '__' +", new object[0]);
                sql.AppendFormat("(select isnull(convert(varchar, sum(payment)), '') from view_erptradecell where designuserid = view_ErpUser.id and orderstate<5)", new object[0]);
                sql.AppendFormat(") as bname,pemShop from view_ErpUser", new object[0]);
                // This variant has no shop filter. It matches posts that start with Designer or
                // wxDesigner, SysAdmin, and the caller.
                sql.AppendFormat(" where (PostCode like 'Designer%' or PostCode like 'wxDesigner%' or ID={0} or PostCode='SysAdmin'  ) and isOpen=1 ", (object)CurrentUser.UserID);

            }

            else if (post == "SysAdmin" || post == "Summarize" || post == "CustomerMr")
            {
                sql.AppendFormat("select id, (name+'_'+", new object[0]);
                sql.AppendFormat("(select convert(varchar,count(ctid)) from view_erptradecell where designuserid=view_ErpUser.id and orderstate=4)", new object[0]);
                sql.AppendFormat("+ '/' + convert(varchar, OrderDesignLimit) + '__' +", new object[0]);
                sql.AppendFormat("(select isnull(convert(varchar, sum(payment)), '') from view_erptradecell where designuserid = view_ErpUser.id and orderstate<5)", new object[0]);
                sql.AppendFormat(") as bname,pemShop from view_ErpUser", new object[0]);
                // This variant has no shop filter either. It adds CustomerMaster and uses a prefix
                // match for Place.
                sql.AppendFormat(" where (PostCode like '%Designer%' or PostCode like 'Place%'or PostCode='Director' or PostCode='CustomerMaster' or ID={0} or PostCode='Summarize' or PostCode='CustomerMr' or PostCode='SysAdmin') and isOpen=1", (object)CurrentUser.UserID);

            }
            else
            {
                sql.AppendFormat("select id, (name+'_'+", new object[0]);
                sql.AppendFormat("(select convert(varchar,count(ctid)) from view_erptradecell where designuserid=view_ErpUser.id and orderstate=4)", new object[0]);
                sql.AppendFormat("+ '/' + convert(varchar, OrderDesignLimit) + '__' +", new object[0]);
                sql.AppendFormat("(select isnull(convert(varchar, sum(payment)), '') from view_erptradecell where designuserid = view_ErpUser.id and orderstate<5)", new object[0]);
                sql.AppendFormat(") as bname,pemShop from view_ErpUser", new object[0]);
                // Any other post is shop-filtered, and Director is matched by substring here.
                sql.AppendFormat(" where (PostCode like '%Designer%' or PostCode like '%Place%'or PostCode like '%Director%' or ID={1} or PostCode='SysAdmin' or PostCode='Summarize' or PostCode='CustomerMr')  and charindex((select ','+convert(varchar(10),ID)+',' from CE_ErpShop where ShopName='{0}'),','+pemShop+',')>0 and isOpen=1", (object)shop, CurrentUser.UserID);

            }
            // Every variant ends in an isOpen condition, so this fixed-ID exclusion can follow
            // with a plain " and". SysAdmin and Summarize keep that user in the list.
            if (post != "SysAdmin" && post != "Summarize")
            {
                sql.AppendFormat(" and ID <> 3542", new object[0]);
            }
            DataTable od = SQLData.DbHelper.DbConn.ExecuteDataset(sql.ToString()).Tables[0];

            con.Response.Write(JsonString.DataTable2MiniAjaxJson(od));
        }

        public void get_sel_sameorg_designer()
        {
            int orgid = CurrentUser.UserPost.OrgID;
            var post = CurrentUser.UserPost.Post.Code;
            //返回
            string s = "";
            // DesignerMr and Designerhd see open designers across all organizations, since
            // 'Designer%' covers every post that starts with Designer. Other callers see only four
            // exact post codes inside their own OrgID.
            if (post == "DesignerMr" || post == "Designerhd")
            {
                s = "select id, name from view_ErpUser where (PostCode ='Designer' or PostCode like 'Designer%') and isOpen = '1'";
            }
            else
            {
                s = "select id, name from view_ErpUser where (PostCode ='Designer' or PostCode ='wxDesigner' or PostCode='DesignerMr' or PostCode='wxDesignerMr') and isOpen = '1' and OrgID=" + orgid;
            }
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        public void get_sel_place()
        {
            // Only open accounts are listed. get_after_sel_place lists the same posts including
            // closed ones, with the isOpen label.
            string s = "select id, name from view_ErpUser where (PostCode='Place' or PostCode='PlaceMr') and isOpen=1";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_after_sel_place()
        {
            // There is no isOpen filter, so closed Place accounts appear, marked by the label.
            string s = "select id, name + '(' +CASE isOpen WHEN 1 THEN '开通' ELSE '未开通' END + ')' as name from view_ErpUser where PostCode='Place' or PostCode='PlaceMr'";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_sel_aftersale()
        {
            // Open accounts only. get_after_sel_aftersale below drops the isOpen filter and adds
            // the label.
            string s = "select id, name from view_ErpUser where (PostCode='AfterSale' or PostCode='AfterSaleMaster') and isOpen=1";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_after_sel_aftersale()
        {
            // The same two post codes as get_sel_aftersale, with closed accounts included and
            // labelled.
            string s = "select id, name + '(' +CASE isOpen WHEN 1 THEN '开通' ELSE '未开通' END + ')' as name from view_ErpUser where PostCode='AfterSale' or PostCode='AfterSaleMaster' ";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        public void get_sel_Operation()
        {
            // Unlike the other pickers there is no isOpen filter, so closed Operation accounts are
            // listed as well.
            string s = "select id, name from view_ErpUser where PostCode='Operation'";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_after_sel_Operation()
        {
            // Lists the same users as get_sel_Operation, with the isOpen label appended to each
            // name.
            string s = "select id, name + '(' +CASE isOpen WHEN 1 THEN '开通' ELSE '未开通' END + ')' as name from view_ErpUser where PostCode='Operation'";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        
        public void get_sel_product()
        {
            string s = "select id,PMaterial,ptype as name from ce_erpproduct ";
            // Only non-SysAdmin users with a non-empty pemDesign list are restricted to those
            // product ids. Anyone else, including a non-SysAdmin with an empty list, gets every
            // product.
            if (CurrentUser.UserPost.Post.Code != "SysAdmin" && CurrentUser.User.pemDesign.Length > 0)
            {
                // pemDesign is inserted as-is, so it must be a comma-separated list of ids that
                // SQL can read.
                s = s + " where ID in (" + CurrentUser.User.pemDesign + ")";
                if (CurrentUser.User.pemDesign.Length == 0)
                {
                    con.Response.Write(JsonString.DataTable2MiniAjaxJson(new DataTable()));
                    return;
                }
            }
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        public void get_some_product()
        {
            // Returns a fixed set of product ids regardless of the caller.
            string s = "select id,PMaterial,ptype as name from ce_erpproduct where id in ('1','14','29', '4', '27', '13', '22', '49', '41', '43') ";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_sel_supplier()
        {

            var postCode = CurrentUser.UserPost.Post.Code;
            var suppIds = CurrentUser.User.pemVend;
            // An empty pemVend becomes "0", so the IN list below is never empty.
            if (suppIds.Length <= 0) suppIds = "0";
            // Supplier accounts see only their own listed suppliers, closed ones included.
            // Everyone else sees every supplier with IsClose = 0. Both lists are ordered by bsort.
            if (postCode == "Supplier")
            {
                string sup = "select id,comname as name from ce_erpsupplier where id in (" + suppIds + ") order by bsort asc";
                DataTable dtSup = SQLData.DbHelper.DbConn.ExecuteDataset(sup).Tables[0];

                //返回
                con.Response.Write(JsonString.DataTable2MiniAjaxJson(dtSup));
            }
            else
            {
                string s = "select id,comname as name from ce_erpsupplier where IsClose = 0 order by bsort asc";
                DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
                //返回
                con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
            }
        }
        /// <summary>
        /// 获取店铺列表
        /// </summary>
        public void get_sel_shop()
        {
            // Every shop is returned with no filtering by user.
            string s = "select id,shopname as name from ce_erpshop";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));

        }
        /// <summary>
        /// 根据组织ID获取可订单分配的店铺权限
        /// </summary>
        public void get_sel_user_shop()
        {
            // GetInt keeps userId numeric before it is concatenated. The user's OrgID then selects
            // shop rows in Ce_ErpDesignInfo.
            int userId = GetInt("userId");
            string aftersql = "SELECT OrgID FROM view_ErpUser where ID = " + userId.ToString();
            var sqlData = SQLData.DbHelper.DbConn.ExecuteDataset(aftersql).Tables[0];
            // "0" stays as the only id when the user is not found or the organization has no rows,
            // so the final IN list is never empty.
            var shopIds = new List<string>() { "0" };
            if (sqlData.Rows.Count > 0)
            {
                // Rows with type 0 and designId 0 hold shop-level grants for an organization. Only
                // the first row's OrgID is used.
                string shopsql = "SELECT shopId FROM Ce_ErpDesignInfo where tarId = " + sqlData.Rows[0]["OrgID"].ToString() + " and type = 0 and designId = 0";
                sqlData = SQLData.DbHelper.DbConn.ExecuteDataset(shopsql).Tables[0];
                if (sqlData.Rows.Count > 0)
                {
                    // Found ids replace the "0" placeholder rather than adding to it. For example,
                    // shop rows 4 and 9 give "ID in (4,9)".
                    shopIds = new List<string>();
                    foreach (DataRow item in sqlData.Rows)
                    {
                        shopIds.Add(item["shopId"].ToString());
                    }
                }
            }
            string sql = "select id,shopname as name from ce_erpshop where ID in (" + String.Join(",", shopIds) + ")";
            sqlData = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(sqlData));
        }
        /// <summary>
        /// 获取产品设计列表
        /// </summary>
        public void get_sel_user_design()
        {
            // This follows the same two-step path as get_sel_user_shop. Here the rows must have
            // designId != 0 and match the requested shopId, and their designId values are product
            // ids.
            int userId = GetInt("userId");
            int shopId = GetInt("shopId");
            string aftersql = "SELECT OrgID FROM view_ErpUser where ID = " + userId.ToString();
            var sqlData = SQLData.DbHelper.DbConn.ExecuteDataset(aftersql).Tables[0];
            var productIds = new List<string>() { "0" };
            if (sqlData.Rows.Count > 0)
            {
                // shopId comes from GetInt, so a missing value reaches the query as whatever
                // GetInt returns for it.
                string designsql = "SELECT designId FROM Ce_ErpDesignInfo where tarId = " + sqlData.Rows[0]["OrgID"].ToString() + " and type = 0 and designId != 0 and shopId = " + shopId.ToString();
                sqlData = SQLData.DbHelper.DbConn.ExecuteDataset(designsql).Tables[0];
                if (sqlData.Rows.Count > 0)
                {
                    productIds = new List<string>();
                    foreach (DataRow item in sqlData.Rows)
                    {
                        productIds.Add(item["designId"].ToString());
                    }
                }
            }
            // Falls back to "0" in the same way when nothing matches.
            string sql = "select id,PMaterial,ptype as name from ce_erpproduct where ID in (" + String.Join(",", productIds) + ")";
            sqlData = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(sqlData));
        }

        public void get_sel_pen_shop()
        {
            // pemShop is the current user's comma-separated shop list. An empty list becomes "0".
            string shops = CurrentUser.User.pemShop;
            if (shops.Length <= 0)
            {
                shops = "0";
            }
            string shopsql = "select id,shopname as name from ce_erpshop where id in (" + shops + ")";
            var dt = SQLData.DbHelper.DbConn.ExecuteDataset(shopsql).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }


        public void get_org_pen_shop()
        {
            int orgId = 0;
            // When the post itself belongs to organization 2, that id is used; otherwise the
            // user-post's OrgID is used.
            if (CurrentUser.UserPost.Post.OrgID == 2)
            {
                orgId = CurrentUser.UserPost.Post.OrgID;
            }
            else
            {
                orgId = CurrentUser.UserPost.OrgID;
            }
            // Only the first returned row's OrgShop is read below. With no ORDER BY, which row
            // that is depends on the database when an organization has several.
            string orgcesql = "select * from view_ErpUserPost where OrgID=" + orgId.ToString();
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(orgcesql).Tables[0];
            string shops = "0";
            if (dt.Rows.Count > 0)
            {
                // OrgShop is placed into the IN clause as stored, so it must already be a
                // comma-separated id list.
                shops = dt.Rows[0]["OrgShop"].ToString();
            }
            string shopsql = "select id,shopname as name from ce_erpshop where id in (" + shops + ")";
            var CeShop = SQLData.DbHelper.DbConn.ExecuteDataset(shopsql).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(CeShop));
        }

        /// <summary>
        /// 获取运单公司
        /// </summary>
        public void get_waybill_company()
        {
            // The variable first holds the user's pemExpress id list and is then reused for the
            // full query text.
            string sql = CurrentUser.User.pemExpress;
            if (sql.Length <= 0) sql = "0";

            // Only mail companies whose cpCode starts with "LINK_" are returned, and only those
            // among the user's allowed ids.
            sql = "select * from CE_ErpMailInfo  where cpCode like 'LINK_%' and id in (" + sql + ");";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_waybill_model()
        {
            // pid is the parent print model, read as an integer so the concatenation stays
            // numeric.
            int pid = GetInt("pid");
            string s = "select id, Code ,Name as name from CE_ErpPrintModel where ParentID=" + pid.ToString();
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_sel_invoicing()
        {
            // All invoicing records are returned, with the company name and the contact name.
            string s = "select id,ComName,CName from ce_erpinvoicinginfo ";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_sel_all_org()
        {
            string s = "";

            // Every organization is returned unfiltered.
            s = "select id,name from CE_ErpOrganization";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        
        
        /// <summary>
        /// 获取订单设计对应部门
        /// </summary>
        public void get_sel_design_org()
        {
            
            // Three inputs decide the list: the caller's own organization, post code and
            // ManageOrgIds.
            int org_id = CurrentUser.UserPost.OrgID;
            var post = CurrentUser.UserPost.Post.Code;
            string orgIds = CurrentUser.User.ManageOrgIds;
           
            string s = "";
            if (post == "Designerhd")
            {
                // A Designerhd with no managed organizations sees only their own organization.
                // Otherwise they see the ids in ManageOrgIds, which is inserted as written.
                if (orgIds == null || orgIds == "")
                {
                    s = "select id,name from CE_ErpOrganization where (Code='designer' or Code like '%wx%' or Code='zz' ) and id=" + org_id;

                }
                else
                {
                    s = $"select id,name from CE_ErpOrganization where (Code='designer' or Code like '%wx%' or Code='zz' ) and id in ({orgIds})";

                }
            }
            else
            {
                switch (org_id)
                {
                    // Callers in these five organizations see every design organization. Everyone
                    // else sees only their own.
                    case 1:
                    case 29:
                    case 10:
                    case 6:
                    case 52:
                        s = "select id,name from CE_ErpOrganization where (Code='designer' or Code like '%wx%' or Code='zz') ";
                        break;
                    default:
                        s = "select id,name from CE_ErpOrganization where (Code='designer' or Code like '%wx%' or Code='zz' ) and id=" + org_id;
                        break;
                }
            }
            // Every branch ends with a complete condition, so this fixed id whitelist can follow
            // with " and". For example, a default-branch caller in org 13 gets "... and id=13 and
            // id in (...)", which returns org 13 only if its Code also matches.
            s += " and id in (132,102,13,119,130,134,107,131,104,36,37,81,82,108,110,111,121,122,133,97,112)";
            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];

            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        
        /// <summary>
        /// 获取订单客服对应部门
        /// </summary>
        public void get_sel_customer_org()
        {
            
            int org_id = CurrentUser.UserPost.OrgID;
            string s = "";
            // This uses the same scheme as get_sel_design_org, but its list of all-seeing
            // organizations is four ids, not five, and there is no whitelist.
            switch (org_id)
            {
                case 1:
                case 29:
                case 10:
                case 6:
                    s = "select id,name from CE_ErpOrganization where Code like '%customer%'";
                    break;
                default:
                    s = "select id,name from CE_ErpOrganization where (Code like '%customer%') and id=" + org_id;
                    break;
            }

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_product_hour()
        {
            // The rows are ordered by kfTime, earliest first.
            string s = "select * from view_ErpProductHour order by kfTime asc";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            ReturnSuccess(JsonString.DataTable2AjaxJson(dt));
        }

        public void get_aftersale_method()
        {
            // Only the 30 highest ids are returned, newest first.
            string s = "select top 30 id,con from CE_ErpMethod order by id desc";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        //获取Erp专业分类
        public void get_erp_profession()
        {
            // Top-level categories are the rows with pid -1. get_small_profession fetches their
            // children.
            string s = "select id,name from CE_ErpProfession where pid=-1 order by id desc";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        //获取子专业分类
        public void get_small_profession()
        {
            int pid = GetInt("pid");
            // The numeric pid is written as a quoted literal, which the database compares to the
            // pid column.
            string s = "select id,name from CE_ErpProfession where pid='" + pid.ToString() + "' order by id desc";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        public void get_all_mail()
        {
            // Every mail company is returned, regardless of the user's pemExpress list.
            string s = "select id, name,cpCode from CE_ErpMailInfo";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        
        public void get_all_orgIds()
        {
            // Like get_sel_all_org, but the result also carries each organization's code.
            string s = "select id, name,code from CE_ErpOrganization";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        

        public void get_sel_mail()
        {
            string sql = CurrentUser.User.pemExpress;
            if (sql.Length <= 0) sql = "0";

            // Limited to the user's pemExpress ids. An empty list becomes "0" so the clause still
            // parses.
            sql = "select id, name,cpCode from CE_ErpMailInfo  where id in (" + sql + ");";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }
        public void get_sel_pddmail()
        {
            string sql = CurrentUser.User.pemExpress;
            if (sql.Length <= 0) sql = "0";

            // Same as get_sel_mail, but cpCode must also contain "PDD".
            sql = "select id, name,cpCode from CE_ErpMailInfo  where id in (" + sql + ") and cpCode like '%PDD%';";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }

        /// <summary>
        /// 获取设计主管列表
        /// </summary>
        public void get_sel_designerhd()
        {
            // Requires both the Designerhd post code and a fixed substring in PostName. Only open
            // accounts are returned, and OrgID is included for grouping on the client.
            string s = "select id, name, OrgID from view_ErpUser where PostCode='Designerhd' and PostName like '%设计主管%' and isOpen=1";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            con.Response.Write(JsonString.DataTable2MiniAjaxJson(dt));
        }


        public void save_site_info()
        {
            // The post key is read as "ipWiteList", and the client must send that exact name.
            string id = GetPostString("id");
            string ip_white_list=GetPostString("ipWiteList");
            string remark=GetPostString("remark");

            SiteInfo site = null;
            // A non-empty id loads and updates an existing record. An empty id creates a new one
            // with the whitelist switched on (open_ip_white_list = 1) and a new GUID as its id.
            if (id.Length > 0)
                site = new SiteInfo().GetSiteInfoById(id);
            else{
                site=new SiteInfo();
                site.open_ip_white_list = 1;
            }
            // Both fields are overwritten on every save, even when the posted value is empty.
            site.ip_white_list=ip_white_list;
            site.remark=remark;
            if (id.Length > 0)
                site.Update();
            else
            {
                site.id = System.Guid.NewGuid().ToString();
                site.Create();
            }
            returnSuccessMsg("操作成功");
        }

        //变更状态
        public void changeStatus()
        {
            string id = GetPostString("id");
            SiteInfo site = new SiteInfo().GetSiteInfoById(id);
            // Any value other than 1 becomes 1, and 1 becomes 0. So 0 gives 1, 1 gives 0 and 2
            // gives 1.
            site.open_ip_white_list = site.open_ip_white_list == 1 ? 0 : 1;
            site.Update();
            returnSuccessMsg("操作成功");
        }

        public void del()
        {
            string id = GetPostString("id");

            // Deletes by the posted id and reports success without checking what was removed.
            SiteInfo.DelById(id);

            returnSuccessMsg("操作成功");
        }

        public void get_erp_noticelist()
        {
            // GetPostStruct carries paging and receives the Order and MainWhere set below.
            // TotalCount is read only after WebCache.GetData has been given the same struct.
            DataStruct dataStruct = GetPostStruct();
            List<string> list = new List<string>();
            string date1 = GetPostString("date1");
            string date2 = GetPostString("date2");
            // GetDateMinuteWhere yields an empty string when it has no range condition to add, and
            // then no date filter is applied.
            string dateWhere = GetDateMinuteWhere("NoticeTime", date1, date2);
            if (dateWhere.Length > 0)
                list.Add(dateWhere);
            string title = GetPostString("title");
            if (title.Length > 0)
                list.Add(string.Format("Title like '%{0}%'", title.Replace("'", "''")));
            // Always added, so this list shows only the current user's notice cells and MainWhere
            // is never empty.
            list.Add(string.Format("uid={0}", CurrentUser.UserID));


            dataStruct.Order = "ID desc";


            dataStruct.MainWhere = string.Join(" and ", list.ToArray());



            DataTable dt = WebCache.GetData("view_ErpNoticeCell", dataStruct);
            writeGridDataTableJson(dataStruct.TotalCount, dt);
        }


        /// <summary>
        /// 获取可编辑通知列表
        /// </summary>
        public void get_erp_edit_noticelist()
        {
            DataStruct dataStruct = GetPostStruct();
            List<string> list = new List<string>();
            string date1 = GetPostString("date1");
            string date2 = GetPostString("date2");
            string dateWhere = GetDateMinuteWhere("NoticeTime", date1, date2);
            if (dateWhere.Length > 0)
                list.Add(dateWhere);
            string title = GetPostString("title");
            if (title.Length > 0)
                list.Add(string.Format("Title like '%{0}%'", title.Replace("'", "''")));
            // SysAdmin sees every notice; other users see only notices they sent. For a SysAdmin
            // with no date or title filter, MainWhere is an empty string.
            if (CurrentUser.UserPost.Post.Code != "SysAdmin")
            {
                list.Add(string.Format("senderId={0}", CurrentUser.UserID));
            }

            dataStruct.Order = "ID desc";


            dataStruct.MainWhere = string.Join(" and ", list.ToArray());



            // Reads view_ErpNotice, the notices themselves, where get_erp_noticelist reads the
            // per-recipient view_ErpNoticeCell.
            DataTable dt = WebCache.GetData("view_ErpNotice", dataStruct);
            writeGridDataTableJson(dataStruct.TotalCount, dt);
        }

        /// <summary>
        /// 添加通知 更新通知
        /// </summary>
        public void add_erp_notice()
        {
            string id = GetPostString("id");
            CeErpNotice ceErpNotice = null;
            if (id.Length > 0)
            {
                // A non-empty id edits the stored notice. An empty id starts a new one.
                ceErpNotice = ComBase<CeErpNotice>.Get(id);
            }
            else
            {
                ceErpNotice = new CeErpNotice();
            }
            string title = GetPostString("title");
            // This local string hides the handler's con field, so con.Response cannot be reached
            // by that name inside this method.
            string con = GetPostString("con");
            string noticeTime = GetPostString("noticeTime");
            string receiver = GetPostString("receiver");
            string receiverStr = GetPostString("receiverStr");
            ceErpNotice.Title = title;
            ceErpNotice.NoticeType = GetPostString("noticeType");
            ceErpNotice.Con = con;
            // Convert.ToDateTime throws on text it cannot parse. That happens before anything is
            // saved.
            ceErpNotice.NoticeTime = Convert.ToDateTime(noticeTime);
            // CreatedTime and senderId are reset on every save, so an edit makes the editor the
            // sender and the edit time the creation time.
            ceErpNotice.CreatedTime = DateTime.Now;
            ceErpNotice.Receiver = receiver;
            ceErpNotice.ReceiverStr = receiverStr;
            ceErpNotice.senderId = CurrentUser.UserID;

            if (id.Length > 0)
            {
                // Update comes first and then every existing cell of this notice is deleted. The
                // cells are rebuilt from receiver below, so read state from earlier cells is lost
                // on edit.
                ceErpNotice.Update();
                CeErpNoticeCell.DelByNid(ceErpNotice.ID);
            }

            else
            {
                ceErpNotice.Create();
            }
            // Entries that contain the letter "o" are skipped. Each other entry must be an
            // integer, or Convert.ToInt32 throws partway through the loop. For example, "o3,12,15"
            // creates cells for users 12 and 15.
            string[] strs = receiver.Split(',');
            foreach (var item in strs)
            {
                if (item.IndexOf("o") != -1)
                {
                    continue;
                }
                CeErpNoticeCell ceErpNoticeCell = new CeErpNoticeCell();
                // The cell takes ceErpNotice.ID after Update or Create has run, so the notice has
                // to be saved before this loop.
                ceErpNoticeCell.nid = ceErpNotice.ID;
                ceErpNoticeCell.uid = Convert.ToInt32(item);
                ceErpNoticeCell.Create();
            }

            returnSuccessMsg("添加成功");
        }

        /// <summary>
        /// 获取启用的通知员工
        /// </summary>
        public void get_notice_user()
        {
            // Returns all columns of open users through returnSuccess rather than a bare write.
            string s = "select * from view_ErpUser where isOpen=1";

            DataTable dt = SQLData.DbHelper.DbConn.ExecuteDataset(s).Tables[0];
            //返回
            returnSuccess(JsonString.DataTable2MiniAjaxJson(dt));
        }
        /// <summary>
        /// 已读公告
        /// </summary>
        public void set_erp_readnotice()
        {
            // Without an "ids" parameter the reply is an error message and nothing changes.
            if (UrlPostParmsCheck("ids"))
            {
                string ids = GetPostString("ids");
                string[] strs = ids.Split(',');
                foreach (var item in strs)
                {
                    // Empty entries, for example from a trailing comma, are skipped.
                    if (item == "")
                    {
                        continue;
                    }
                    var ceErpNoticeCell = ComBase<CeErpNoticeCell>.Get(item);
                    // Ids that match no cell are ignored silently. The reply is success even if
                    // none matched.
                    if (ceErpNoticeCell != null)
                    {
                        ceErpNoticeCell.IsRead = 1;
                        // ReadTime is overwritten each time, so marking a cell read again moves
                        // its time forward.
                        ceErpNoticeCell.ReadTime = DateTime.Now;
                        ceErpNoticeCell.Update();
                    }

                }
                returnSuccessMsg("操作成功");
            }
            else
                returnErrorMsg("缺少必要参数");
        }
    }
}
