/*
 * Drives the t= actions of sync.ashx through logged-in clients and checks which ids, names and
 * counts each list returns. Each test creates its own users, orgs, shops and products, with Uniq
 * suffixes, so rows from other tests or runs are not matched. Person creates a user through
 * Site.User and can set CE_ErpUser columns before the first request. As pairs Person with
 * Site.Login. Org moves the organisation sequence past the low ids before inserting. Get and Post
 * wrap sync.ashx for GET and form POST.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>sync.ashx: selection lists, notices, site IP whitelist, file-download handshake; the login rules.</summary>
    public class SyncListTests
    {
        /// <summary>
        /// Ten hex characters of a new GUID, appended to names and values to keep them distinct
        /// between tests and runs.
        /// </summary>
        private static string Uniq() { return Guid.NewGuid().ToString("N").Substring(0, 10); }

        /// <summary>A user with a post in an org and its CE_ErpUser columns set (before its first request: the site caches users).</summary>
        private static int Person(out string name, string post, int org = 0, string set = null)
        {
            // The user name is the post code plus a unique suffix, and the same post string is
            // passed on as the post code.
            name = post + Uniq();
            int id = Site.User(name, post, org);
            // set is a raw SQL assignment list such as "isOpen=0", applied right after the insert
            // so it precedes any login.
            if (set != null) Site.Exec("update CE_ErpUser set " + set + " where ID=" + id);
            return id;
        }

        /// <summary>
        /// Overload for callers that need only the id.
        /// </summary>
        private static int Person(string post, int org = 0, string set = null) { string n; return Person(out n, post, org, set); }

        /// <summary>An organisation with an id past those the code names (1 … 134).</summary>
        private static int Org(string name, string code, string shops = "")
        {
            // Sets the sequence to the greater of its next value and 1000. If nextval returns 5,
            // the sequence is set to 1000 and the insert gets 1001. If nextval returns 2000, the
            // next insert gets 2001.
            Site.Exec("select setval(pg_get_serial_sequence('ce_erporganization','id'), greatest(nextval(pg_get_serial_sequence('ce_erporganization','id')), 1000))");
            return Row("CE_ErpOrganization", "Name,Code,OrgShop", "'" + name + "','" + code + "','" + shops + "'");
        }

        /// <summary>
        /// Creates a fresh user with that post and logs in as it; the generated name is not kept.
        /// </summary>
        private static Client As(string post, int org = 0, string set = null) { string n; Person(out n, post, org, set); return Site.Login(n); }

        private static JToken Get(Client c, string t) { return c.Json("sync.ashx?t=" + t); }

        private static JToken Post(Client c, string t, params string[] kv) { return c.Post("sync.ashx?t=" + t, kv); }

        /// <summary>
        /// key selects the id column; some actions answer with "ID" in upper case.
        /// </summary>
        private static int[] Ids(JToken rows, string key = "id") { return rows.Select(r => (int)r[key]).ToArray(); }

        /// <summary>
        /// Single throws if the id is missing or repeated, so a call also asserts that the id
        /// appears exactly once.
        /// </summary>
        private static string Name(JToken rows, int id) { return (string)rows.Single(r => (int)r["id"] == id)["name"]; }

        private static int Row(string table, string cols, string values) { return Site.Id("insert into " + table + "(" + cols + ") values(" + values + ")"); }

        [Fact]
        public void UserListsFollowPostsAndOpenState()
        {
            string org = "org" + Uniq(), cs, des;
            int orgId = Org(org, org);
            int csId = Person(out cs, "CustomerService", orgId, "Tb='tb1'");
            int desId = Person(out des, "Designer", orgId), wx = Person("wxDesigner");
            int closedDes = Person("DesignerMr", 0, "isOpen=0");
            int place = Person("Place"), closedPlace = Person("PlaceMr", 0, "isOpen=0"), closedFirstPlace = Person("Place", 0, "isOpen=0");
            int after = Person("AfterSale"), closedAfter = Person("AfterSale", 0, "isOpen=0"), op = Person("Operation");
            int hd = Person("Designerhd");
            // Finds hd's post through CE_ErpUserPost and gives it that Name; hd is then expected
            // in both get_sel_designer and get_sel_designerhd.
            Site.Exec("update CE_ErpPost set Name='设计主管' where ID=(select PostID from CE_ErpUserPost where UserID=" + hd + ")");
            var c = Site.Login(cs);

            var inOrg = Get(c, "get_sel_user&ocode=" + org);
            // cs belongs to the same org but is left out of the list; it is included only when
            // me=1 is added.
            Assert.Equal(new[] { desId }, Ids(inOrg));
            // The name is the user name followed by the post code in brackets.
            Assert.Equal(des + "(Designer)", Name(inOrg, desId));
            Assert.Contains(csId, Ids(Get(c, "get_sel_user&ocode=" + org + "&me=1")));
            Assert.Contains(desId, Ids(Get(c, "get_sel_user&pcode=Designer&me=1")));

            // The customer entry appends the Tb column set above; the after_ variant also appends
            // the open state.
            Assert.Equal(cs + "(tb1)", Name(Get(c, "get_sel_customer"), csId));
            Assert.Equal(cs + "(tb1)(开通)", Name(Get(c, "get_after_sel_customer"), csId));
            var designers = Ids(Get(c, "get_sel_designer"));
            // The designer list takes wxDesigner, Designerhd and even the closed DesignerMr, but
            // not customer service.
            Assert.True(new[] { desId, wx, hd, closedDes }.All(designers.Contains) && !designers.Contains(csId));
            Assert.EndsWith("(未开通)", Name(Get(c, "get_after_sel_designer"), closedDes));
            var places = Ids(Get(c, "get_sel_place"));
            // Closed users are left out of the place list whether their post is Place or PlaceMr,
            // while the after_ list keeps them and marks them.
            Assert.True(places.Contains(place) && !places.Contains(closedPlace) && !places.Contains(closedFirstPlace));
            Assert.EndsWith("(未开通)", Name(Get(c, "get_after_sel_place"), closedPlace));
            Assert.Contains(after, Ids(Get(c, "get_sel_aftersale")));
            Assert.DoesNotContain(closedAfter, Ids(Get(c, "get_sel_aftersale")));
            Assert.EndsWith("(开通)", Name(Get(c, "get_after_sel_aftersale"), after));
            Assert.Contains(op, Ids(Get(c, "get_sel_Operation")));
            Assert.EndsWith("(开通)", Name(Get(c, "get_after_sel_Operation"), op));
            Assert.Contains(hd, Ids(Get(c, "get_sel_designerhd")));

            var noticeUsers = Get(c, "get_notice_user");
            Assert.Contains(csId, Ids(noticeUsers, "ID"));
            // Notice users come keyed by "ID", and the closed designer is not among them.
            Assert.DoesNotContain(closedDes, Ids(noticeUsers, "ID"));
        }

        [Fact]
        public void DesignersOfferedFollowPostOrgAndShop()
        {
            string shop = "shop" + Uniq(), d1, wxName;
            int shopId = Row("CE_ErpShop", "ShopName", "'" + shop + "'");
            int org = Org("d", "designer");
            int d1Id = Person(out d1, "Designer", org, "pemShop='" + shopId + "',OrderDesignLimit=5");
            int wx = Person(out wxName, "wxDesigner", 0, "pemShop='" + shopId + "'");
            int otherId = Person("Designer");
            // Three trade cells for d1, with order states 4, 2 and 6 and payments 10, 5.5 and 100.
            Site.Exec(string.Format("insert into CE_ErpTradeCell(ctid_,DesignUserId,OrderState,payment) values('{0}a',{1},4,10),('{0}b',{1},2,5.5),('{0}c',{1},6,100)", Uniq(), d1Id));

            var forCustomer = Get(As("CustomerService"), "get_sel_pen_designer&shop=" + shop);
            // A customer service user sees only the wxDesigner tied to the shop, not d1, even
            // though d1 has the same pemShop. "_0/0__" reflects no limit and no cells.
            Assert.Equal(new[] { wx }, Ids(forCustomer));
            Assert.Equal(wxName + "_0/0__", (string)forCustomer[0]["bname"]);

            var forDesigner = Get(Site.Login(d1), "get_sel_pen_designer&shop=" + shop);
            // 5 is d1's OrderDesignLimit. 15.50 is 10 + 5.5, the payments of the state 4 and 2
            // cells, so the state 6 cell's 100 is not counted.
            Assert.Equal(d1 + "_1/5__15.50", (string)forDesigner.Single(r => (int)r["id"] == d1Id)["bname"]);
            Assert.DoesNotContain(otherId, Ids(forDesigner));
            // SysAdmin, with no shop filter, is offered all three designers.
            var forAdmin = Ids(Get(As("SysAdmin"), "get_sel_pen_designer"));
            Assert.True(new[] { d1Id, wx, otherId }.All(forAdmin.Contains));

            var sameOrg = Ids(Get(Site.Login(d1), "get_sel_sameorg_designer"));
            Assert.True(sameOrg.Contains(d1Id) && !sameOrg.Contains(otherId));
            // A Designerhd in org d sees otherDesigner, which d1's same-org list leaves out.
            Assert.Contains(otherId, Ids(Get(As("Designerhd", org), "get_sel_sameorg_designer")));
        }

        [Fact]
        public void ListsFollowTheUsersPermissionLists()
        {
            string u = Uniq();
            int p1 = Row("CE_ErpProduct", "ptype,PMaterial", "'a" + u + "','m'"), p2 = Row("CE_ErpProduct", "ptype,PMaterial", "'b" + u + "','m'");
            // The open supplier has IsClose 0 and the closed one has IsClose 1.
            int open = Row("CE_ErpSupplier", "ComName,bsort,IsClose", "'s" + u + "',2,0"), closed = Row("CE_ErpSupplier", "ComName,bsort,IsClose", "'t" + u + "',1,1");
            int sh1 = Row("CE_ErpShop", "ShopName", "'x" + u + "'"), sh2 = Row("CE_ErpShop", "ShopName", "'y" + u + "'");
            int link = Row("CE_ErpMailInfo", "name,cpCode", "'yt','LINK_YTO'"), pdd = Row("CE_ErpMailInfo", "name,cpCode", "'zt','PDD_ZTO'");
            Row("CE_ErpMailInfo", "name,cpCode", "'sf','SF'");
            // The pem columns are comma-separated id lists. pemExpress names the two mail rows, so
            // the 'SF' row is never permitted.
            var c = As("CustomerService", 0, string.Format("pemDesign='{0}',pemShop='{1}',pemExpress='{2},{3}'", p2, sh1, link, pdd));

            Assert.Equal(new[] { p2 }, Ids(Get(c, "get_sel_product")));
            // SysAdmin gets every product regardless of its own pemDesign.
            Assert.True(new[] { p1, p2 }.All(Ids(Get(As("SysAdmin", 0, "pemDesign='" + p2 + "'"), "get_sel_product")).Contains));
            var sups = Ids(Get(c, "get_sel_supplier"));
            Assert.True(sups.Contains(open) && !sups.Contains(closed));
            // A Supplier user sees only its pemVend supplier, even though that supplier is closed.
            Assert.Equal(new[] { closed }, Ids(Get(As("Supplier", 0, "pemVend='" + closed + "'"), "get_sel_supplier")));
            var shops = Get(c, "get_sel_pen_shop");
            Assert.Equal(new[] { sh1 }, Ids(shops));
            Assert.Equal("x" + u, Name(shops, sh1));

            var mails = Get(c, "get_sel_mail");
            // The handler's order is not relied on, so the ids are sorted before comparing.
            Assert.Equal(new[] { link, pdd }, Ids(mails).OrderBy(i => i));
            Assert.Equal("LINK_YTO", (string)mails.Single(r => (int)r["id"] == link)["cpCode"]);
            // Of the two permitted mail rows, get_sel_pddmail keeps only the PDD_ZTO one and
            // get_waybill_company only the LINK_YTO one.
            Assert.Equal(new[] { pdd }, Ids(Get(c, "get_sel_pddmail")));
            Assert.Equal(new[] { link }, Ids(Get(c, "get_waybill_company"), "ID"));
        }

        [Fact]
        public void OrganisationListsFollowTheUsersOrg()
        {
            // design orgs are limited to a fixed list of ids; orgs 1, 29, 10, 6 (and 52) see all
            Site.Exec("insert into CE_ErpOrganization(ID,Name,Code) values(133,'设计部','designer'),(97,'外协部','wx1') on conflict (ID) do nothing");
            // This org has code designer, but its id is at least 1000 through Org, so it is
            // outside the design list.
            int notListed = Org("设计x", "designer");
            string name = "客服" + Uniq();
            int cust = Org(name, "customer_a");

            var all = As("SysAdmin", 1);
            var designOrgs = Ids(Get(all, "get_sel_design_org"));
            Assert.True(designOrgs.Contains(133) && designOrgs.Contains(97) && !designOrgs.Contains(notListed));
            Assert.Contains(cust, Ids(Get(all, "get_sel_customer_org")));
            Assert.Equal(name, Name(Get(all, "get_sel_all_org"), cust));
            Assert.Equal("customer_a", (string)Get(all, "get_all_orgIds").Single(r => (int)r["id"] == cust)["code"]);

            // A customer service user in its own org sees only that org among customer orgs and no
            // design orgs.
            var own = As("CustomerService", cust);
            Assert.Equal(new[] { cust }, Ids(Get(own, "get_sel_customer_org")));
            Assert.Empty(Get(own, "get_sel_design_org"));
            Assert.Equal(new[] { 133 }, Ids(Get(As("DesignerMr", 133), "get_sel_design_org")));
            Assert.Equal(new[] { 133 }, Ids(Get(As("Designerhd", 133), "get_sel_design_org")));
            // ManageOrgIds takes precedence over the user's own org 133 for this list.
            Assert.Equal(new[] { 97 }, Ids(Get(As("Designerhd", 133, "ManageOrgIds='97'"), "get_sel_design_org")));
        }

        [Fact]
        public void ShopsAndProductsAssignedToTheOrg()
        {
            string u = Uniq(), user;
            int sh1 = Row("CE_ErpShop", "ShopName", "'x" + u + "'"), sh2 = Row("CE_ErpShop", "ShopName", "'y" + u + "'");
            int p1 = Row("CE_ErpProduct", "ptype,PMaterial", "'a" + u + "','铜版纸'");
            int org = Org("o", "customer", sh1 + "," + sh2);
            int uid = Person(out user, "CustomerService", org);
            // Three design-info rows: sh1 for org with designId 0, sh1 for org with product p1,
            // and sh2 with type 1.
            Site.Exec(string.Format("insert into Ce_ErpDesignInfo(shopId,tarId,type,designId) values({0},{1},0,0),({0},{1},0,{2}),({3},{1},1,0)", sh1, org, p1, sh2));
            var c = Site.Login(user);

            Assert.Contains(sh1, Ids(Get(c, "get_sel_shop")));
            Assert.Equal(new[] { sh1 }, Ids(Get(c, "get_sel_user_shop&userId=" + uid)));
            // userId 0 matches no user, so the list is empty rather than an error.
            Assert.Empty(Get(c, "get_sel_user_shop&userId=0"));
            var products = Get(c, "get_sel_user_design&userId=" + uid + "&shopId=" + sh1);
            Assert.Equal("铜版纸", (string)products.Single()["PMaterial"]);
            Assert.Equal("a" + u, Name(products, p1));
            // Both shops come from the org's OrgShop list.
            Assert.Equal(new[] { sh1, sh2 }, Ids(Get(c, "get_org_pen_shop")).OrderBy(i => i));
            var fixedIds = new[] { 1, 14, 29, 4, 27, 13, 22, 49, 41, 43 };
            // Counts which of the fixed ids exist in the table and compares that with how many the
            // action returns, so the test holds whatever subset is present.
            Assert.Equal(Convert.ToInt32(Site.Scalar("select count(*) from CE_ErpProduct where ID in (1,14,29,4,27,13,22,49,41,43)")),
                Ids(Get(c, "get_some_product")).Count(fixedIds.Contains));
        }

        [Fact]
        public void DictionaryLists()
        {
            string u = Uniq();
            // A random parent keeps the model list to this test's single row, which Single then
            // checks.
            int parent = new Random().Next(100000, 900000);
            int model = Row("CE_ErpPrintModel", "Code,Name,ParentID", "'c" + u + "','模板'," + parent);
            int inv = Row("CE_ErpInvoicingInfo", "ComName,CName", "'公司" + u + "','c'");
            int m1 = Row("CE_ErpMethod", "con", "'重做'"), m2 = Row("CE_ErpMethod", "con", "'补发" + u + "'");
            // pid -1 makes a root profession; child hangs under it and appears only in
            // get_small_profession.
            int root = Row("CE_ErpProfession", "name,pid", "'印刷',-1"), child = Row("CE_ErpProfession", "name,pid", "'名片'," + root);
            int product = Row("CE_ErpProduct", "ptype,PMaterial", "'h" + u + "','m'");
            Row("CE_ErpProductHour", "ProductID,kfTime", product + ",2.5");
            int mail = Row("CE_ErpMailInfo", "name,cpCode", "'m" + u + "','X'");
            var c = As("CustomerService");

            var models = Get(c, "get_waybill_model&pid=" + parent);
            Assert.Equal("c" + u, (string)models.Single()["Code"]);
            Assert.Equal("模板", Name(models, model));
            Assert.Equal("c", (string)Get(c, "get_sel_invoicing").Single(r => (int)r["id"] == inv)["CName"]);
            var methods = Get(c, "get_aftersale_method");
            // The list is newest first, so m2, inserted after m1, comes first.
            Assert.Equal(new[] { m2, m1 }, Ids(methods).Take(2));
            Assert.Equal("补发" + u, (string)methods[0]["con"]);
            var roots = Ids(Get(c, "get_erp_profession"));
            Assert.True(roots.Contains(root) && !roots.Contains(child));
            Assert.Equal(new[] { child }, Ids(Get(c, "get_small_profession&pid=" + root)));
            var hours = Get(c, "get_product_hour");
            Assert.Equal("success", (string)hours["type"]);
            Assert.Equal(2.5m, (decimal)hours["result"].Single(r => (string)r["ptype"] == "h" + u)["kfTime"]);
            Assert.Equal("m" + u, Name(Get(c, "get_all_mail"), mail));
        }

        /// <summary>
        /// Flat name/value pairs for Client.Post; an empty id adds a notice, and an existing id
        /// edits that notice.
        /// </summary>
        private static string[] NoticeForm(string title, string receiver, string id = "")
        {
            return new[] { "id", id, "title", title, "con", "内容", "noticeTime", "2024-05-01 10:00", "receiver", receiver, "receiverStr", "人员", "noticeType", "1" };
        }

        [Fact]
        public void NoticesReachTheirReceiversPagedAndRead()
        {
            string title = "通知" + Uniq(), sender, r1;
            int senderId = Person(out sender, "CustomerService"), r1Id = Person(out r1, "Designer"), r2Id = Person("Designer");
            var s = Site.Login(sender);
            // The receiver list starts with a non-numeric entry, and only the two user ids become
            // notice cells.
            Assert.Equal("添加成功", (string)Post(s, "add_erp_notice", NoticeForm(title, "o3," + r1Id + "," + r2Id))["msg"]);
            int nid = Convert.ToInt32(Site.Scalar("select ID from CE_ErpNotice where Title='" + title + "' and senderId=" + senderId + " and NoticeTime='2024-05-01 10:00'"));
            // string_agg ordered by uid gives "r1Id,r2Id" because r1 was created first.
            Assert.Equal(r1Id + "," + r2Id, Site.Scalar("select string_agg(uid::text, ',' order by uid) from CE_ErpNoticeCell where nid=" + nid));
            Post(s, "add_erp_notice", NoticeForm(title + "b", r1Id.ToString()));
            Post(s, "add_erp_notice", NoticeForm(title + "c", r1Id.ToString()));

            var r = Site.Login(r1);
            var page = Post(r, "get_erp_noticelist", "page", "1", "rows", "2", "title", title);
            // r1 receives three notices matching the title. With two rows per page, page one holds
            // the newest two (c, then b) and page two holds the first.
            Assert.Equal(3, (int)page["total"]);
            Assert.Equal(new[] { title + "c", title + "b" }, page["rows"].Select(x => (string)x["Title"]));
            Assert.Equal(title, (string)Post(r, "get_erp_noticelist", "page", "2", "rows", "2", "title", title)["rows"].Single()["Title"]);
            // date1 lies after the form's notice time, so nothing matches.
            Assert.Equal(0, (int)Post(r, "get_erp_noticelist", "title", title, "date1", "2024-05-02")["total"]);
            // The edit list shows notices by their sender: the sender and SysAdmin see all three,
            // and the receiver sees none.
            Assert.Equal(3, (int)Post(s, "get_erp_edit_noticelist", "title", title)["total"]);
            Assert.Equal(0, (int)Post(r, "get_erp_edit_noticelist", "title", title)["total"]);
            Assert.Equal(3, (int)Post(As("SysAdmin"), "get_erp_edit_noticelist", "title", title)["total"]);

            int cell = (int)page["rows"][0]["ID"];
            // The ids list is accepted with a trailing comma; the cell then has IsRead 1 and a
            // ReadTime.
            Assert.Equal("success", (string)Post(r, "set_erp_readnotice", "ids", cell + ",")["type"]);
            Assert.Equal(1, Convert.ToInt32(Site.Scalar("select count(*) from CE_ErpNoticeCell where IsRead=1 and ReadTime is not null and ID=" + cell)));
            // Without ids the action answers with that message.
            Assert.Equal("缺少必要参数", (string)Post(r, "set_erp_readnotice")["msg"]);
        }

        [Fact]
        public void EditingANoticeReplacesItsReceivers()
        {
            string title = "通知" + Uniq(), r1;
            int r1Id = Person(out r1, "Designer"), r2Id = Person("Designer");
            var s = As("CustomerService");
            Post(s, "add_erp_notice", NoticeForm(title, r1Id.ToString()));
            int nid = Convert.ToInt32(Site.Scalar("select ID from CE_ErpNotice where Title='" + title + "'"));
            Post(s, "add_erp_notice", NoticeForm(title + "2", r2Id.ToString(), nid.ToString()));

            Assert.Equal(title + "2", Site.Scalar("select Title from CE_ErpNotice where ID=" + nid));
            // Convert.ToInt32 of the aggregate succeeds only when exactly one cell, r2's, remains
            // after the edit.
            Assert.Equal(r2Id, Convert.ToInt32(Site.Scalar("select string_agg(uid::text, ',') from CE_ErpNoticeCell where nid=" + nid)));
            // r1 was dropped as a receiver, so the old title finds nothing for it.
            Assert.Equal(0, (int)Post(Site.Login(r1), "get_erp_noticelist", "title", title)["total"]);
        }

        [Fact]
        public void SiteWhitelistSavedToggledAndDeleted()
        {
            // A unique value, so the lookup below finds only this row.
            string ip = "10.0." + Uniq();
            var c = As("SysAdmin");
            Assert.Equal("操作成功", (string)Post(c, "save_site_info", "ipWiteList", ip, "remark", "r")["msg"]);
            // A new entry is saved with open_ip_white_list set to 1.
            string id = (string)Site.Scalar("select id from SiteInfo where ip_white_list='" + ip + "' and remark='r' and open_ip_white_list=1");
            Assert.NotNull(id);
            Post(c, "save_site_info", "id", id, "ipWiteList", ip + "9", "remark", "r2");
            Assert.Equal(ip + "9|r2|1", Site.Scalar("select ip_white_list||'|'||remark||'|'||open_ip_white_list from SiteInfo where id='" + id + "'"));
            // Each changeStatus flips the flag: 1 to 0, then back to 1.
            Post(c, "changeStatus", "id", id);
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select open_ip_white_list from SiteInfo where id='" + id + "'")));
            Post(c, "changeStatus", "id", id);
            Assert.Equal(1, Convert.ToInt32(Site.Scalar("select open_ip_white_list from SiteInfo where id='" + id + "'")));
            Assert.Equal("success", (string)Post(c, "del", "id", id)["type"]);
            Assert.Null(Site.Scalar("select id from SiteInfo where id='" + id + "'"));
        }

        [Fact]
        public async Task FileDownloadSetsTheHandshakeCookieAndLogs()
        {
            // UseCookies is off, so Set-Cookie stays readable in the response headers instead of
            // being stored.
            var http = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(Site.Url) };
            // A null st posts an empty form, which gets an empty body.
            Func<string, Task<HttpResponseMessage>> post = st => http.PostAsync("sync.ashx?t=file_downback", new FormUrlEncodedContent(
                st == null ? new Dictionary<string, string>() : new Dictionary<string, string> { { "st", st }, { "msg", "x" } }));
            Func<long> logs = () => (long)Site.Scalar("select count(*) from S_Log where LogContent='有处理cookie'");
            long before = logs();

            var res = await post("1");
            Assert.Equal("1", await res.Content.ReadAsStringAsync());
            var cookies = res.Headers.GetValues("Set-Cookie").ToList();
            Assert.Contains(cookies, h => h.StartsWith("fileDownload=true; path=/"));
            Assert.Contains(cookies, h => h.StartsWith("erp_db_cookie=fileDownload=true; path=/; expires="));
            // Only st=1 sets the two cookies and writes one log row; st=0 answers "1" with no
            // cookie and no log.
            Assert.Equal(before + 1, logs());

            res = await post("0");
            Assert.Equal("1", await res.Content.ReadAsStringAsync());
            Assert.False(res.Headers.Contains("Set-Cookie"));
            Assert.Equal("", await (await post(null)).Content.ReadAsStringAsync());
            Assert.Equal(before + 1, logs());
        }

        [Fact]
        public void OnlyATicketRedisHoldsLogsIn()
        {
            string name;
            Person(out name, "CustomerService");
            // Its ticket was never stored in Redis, so it is refused both before and after the
            // real login, which stores a different ticket.
            var forged = new Client("User=" + name + "&Ticket=" + Uniq());
            Assert.Equal("error", (string)Get(forged, "get_sel_user")["type"]);
            Assert.IsType<JArray>(Get(Site.Login(name), "get_sel_user"));
            Assert.Equal("error", (string)Get(forged, "get_sel_user")["type"]);
        }
    }
}
