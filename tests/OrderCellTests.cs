/*
 * Runs the order-cell actions of sync.ashx end to end. Each test writes trades and cells straight
 * into the database through Site and logs in users of chosen posts. It then posts to sync.ashx
 * with a t action and checks the JSON answer, the changed rows and, where Taobao or a supplier is
 * involved, the state kept by the outside service. Every test makes its own shop prefix from U,
 * and the lists are filtered by shopname, so a test's lists show only the cells that test made.
 * The cells must exist before the calls that list or change them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class OrderCellTests
    {
        /// <summary>
        /// Takes the first 10 of the 32 hex digits of a new Guid ("N" format has no hyphens). The
        /// result is a short suffix that keeps the names of shops, users and suppliers apart
        /// between tests.
        /// </summary>
        private static string U() { return Guid.NewGuid().ToString("N").Substring(0, 10); }

        /// <summary>
        /// Convert.ToString turns a null or DBNull result into an empty string. Tests join several
        /// columns with '|' in one select, so a single Equal checks them all; for example "7|0"
        /// means OrderState 7 and IsReturn 0.
        /// </summary>
        private static string Q(string sql) { return Convert.ToString(Site.Scalar(sql)); }

        /// <summary>A cell ctid = shop + n with its trade in the shop; set: more of the cell's columns ("OrderState=6, IsSF=1").</summary>
        private static string Cell(string shop, int n, string set, string type = "TB")
        {
            // For example, shop "r…" and n 1 give ctid "r…1". The trade uses the same value as its
            // tid, so trade and cell share one key, and the buyer nick is "b" plus the ctid.
            string ctid = shop + n;
            // Three statements run in one Exec: the trade, then the cell with pay_time now(), then
            // an update with the caller's set clause. Any column can therefore be preset without
            // widening the insert. set must be a non-empty assignment list, or the update is not
            // valid SQL.
            Site.Exec(string.Format("insert into CE_ErpTrade(tid,seller_nick,buyer_nick,type,status,seller_memo,receiver_name,receiver_mobile,receiver_state,receiver_city,receiver_district,receiver_address)"
                + " values('{0}','{1}','b{0}','{2}','PAID','原备注','张三','13800000000','浙江省','杭州市','西湖区','文一路1号');"
                + " insert into CE_ErpTradeCell(ctid_,tid,pay_time) values('{0}','{0}',now()); update CE_ErpTradeCell set {3} where ctid_='{0}'", ctid, shop, type, set));
            // The ctid is the key every later call and query uses for this cell.
            return ctid;
        }

        /// <summary>A logged-in user of a post; set: more of the user's columns ("pemVend='3'").</summary>
        private static Client As(string post, out int id, string set = null, int org = 0)
        {
            string name = "u" + U();
            // The new user's id goes back through the out parameter, so tests can match it against
            // UserId in log or responsibility rows.
            id = Site.User(name, post, org);
            // The extra columns are set only when given. For example, pemVend ties a Supplier user
            // to a supplier ID, and ManageOrgIds lists the orgs a director manages.
            if (set != null) Site.Exec("update CE_ErpUser set " + set + " where ID=" + id);
            return Site.Login(name);
        }

        /// <summary>
        /// Same as the overload above, but the user id is thrown away.
        /// </summary>
        private static Client As(string post, string set = null, int org = 0) { int id; return As(post, out id, set, org); }

        /// <summary>
        /// form holds alternating name and value strings. Tests that need extra query parameters,
        /// such as st or ltype, call Post directly instead.
        /// </summary>
        private static JToken Call(Client c, string t, params string[] form) { return c.Post("sync.ashx?t=" + t, form); }

        /// <summary>The list answered exactly these cells, with their number as total.</summary>
        private static void Rows(JToken list, params string[] ctids)
        {
            // Both sides are sorted, so row order does not matter, but a ctid listed twice must
            // appear twice.
            Assert.Equal(ctids.OrderBy(x => x), list["rows"].Select(r => (string)r["ctid"]).OrderBy(x => x));
            // The total is checked as well, so the count reported for paging must match the rows.
            // Called with no ctids, it expects no rows and a total of 0.
            Assert.Equal(ctids.Length, (int)list["total"]);
        }

        /// <summary>
        /// Counts log rows with exactly this content, for example the return log, whose content is
        /// '退单：' followed by the reason.
        /// </summary>
        private static int Logs(string ctid, string content) { return Convert.ToInt32(Site.Scalar("select count(*) from CE_ErpTradeLog where ctid_='" + ctid + "' and Content='" + content + "'")); }

        /// <summary>
        /// Creates a supplier with a unique ComName and returns its ID. Lists can later filter by
        /// that name, and users refer to the ID through pemVend or pemLogistics.
        /// </summary>
        private static int Supplier() { return Site.Id("insert into CE_ErpSupplier(ComName) values('供" + U() + "')"); }

        /// <summary>
        /// Sending back a placed cell (OrderState 6) moves it to state 3 with IsReturn 2 and keeps
        /// the designer. totype 1 with clearman 1 sends it to state 0 and clears the designer. The
        /// cyt variant first cancels the supplier order, then moves the cell to state 4. A
        /// ready-made cell that was sent back gets IsReturn reset to 0.
        /// </summary>
        [Fact]
        public void SendingBackMovesTheCellBackAndLogsIt()
        {
            int me;
            var admin = As("SysAdmin", out me);
            string shop = "r" + U();
            // DesignUserId 7 is set here so the check below can show that the default send-back
            // keeps the designer.
            string placed = Cell(shop, 1, "OrderState=6, MakeSupplier='a,b', DesignUserId=7");
            // Adds three cell2 rows, two with SupplierId 1 and one with SupplierId 2, plus one
            // send-order info row whose isAsync starts at 0.
            Site.Exec("insert into ce_erptradecell2(ctid_,SupplierId,payment) values('" + placed + "',1,10),('" + placed + "',1,20),('" + placed + "',2,30);"
                + " insert into CE_ErpDataSendOrderInfo(ctid_,isAsync) values('" + placed + "',0)");

            var r = Call(admin, "ins_erp_returnreason", "ctid", placed, "returnreason", "颜色不对");
            Assert.Equal("success", (string)r["type"]);
            // Expects OrderState 3, IsReturn 2, ReturnUserType 2, the reason, IsReadTag 1 and
            // DesignUserId still 7.
            Assert.Equal("3|2|2|颜色不对|1|7", Q("select OrderState||'|'||IsReturn||'|'||ReturnUserType||'|'||ReturnReason||'|'||IsReadTag||'|'||DesignUserId from CE_ErpTradeCell where ctid_='" + placed + "'"));
            // The log row carries the caller's user id and the new OrderState 3.
            Assert.Equal(me + "|3", Q("select UserId||'|'||OrderState from CE_ErpTradeLog where ctid_='" + placed + "' and Content='退单：颜色不对'"));
            // string_agg over a single row gives "5", so exactly one Sukura row exists for the
            // cell, with status 5.
            Assert.Equal("5", Q("select string_agg(status::text, ',') from CE_ErpSukuraData where ctid_='" + placed + "'"));
            // Ordered by ID, the first of the three cell2 rows ends with an empty BackState and
            // the other two are marked.
            Assert.Equal(",已打回,已打回", Q("select string_agg(BackState, ',' order by ID) from ce_erptradecell2 where ctid_='" + placed + "'"));
            // isAsync changes from 0 to 1 and the content mentions the send-back.
            Assert.Equal("1", Q("select isAsync from CE_ErpDataSendOrderInfo where ctid_='" + placed + "'"));
            Assert.Contains("打回", Q("select content from CE_ErpDataSendOrderInfo where ctid_='" + placed + "'"));

            // to unplaced, clearing the designer
            string designing = Cell(shop, 2, "OrderState=4, DesignUserId=7");
            // Expected result "0|1|0": OrderState 0, ReturnUserType 1 and DesignUserId cleared to
            // 0.
            Call(admin, "ins_erp_returnreason", "ctid", designing, "totype", "1", "clearman", "1", "returnreason", "重排");
            Assert.Equal("0|1|0", Q("select OrderState||'|'||ReturnUserType||'|'||DesignUserId from CE_ErpTradeCell where ctid_='" + designing + "'"));

            // cancelled at the supplier first, then back to designing
            string atSupplier = Cell(shop, 3, "OrderState=6");
            // Seeds a supplier order keyed by LTOrderId = ctid, with status placed, so the cancel
            // can succeed.
            Site.Outside("_seed/supplierOrders", "{LTOrderId:'" + atSupplier + "',status:'placed'}");
            Assert.Equal("success", (string)Call(admin, "cyt_erp_returnreason", "ctid", atSupplier, "returnreason", "取消")["type"]);
            Assert.Equal("cancelled", (string)Site.Outside("_state")["supplierOrders"][atSupplier]["status"]);
            // Unlike ins_erp_returnreason, which gives state 3, this path leaves the cell in state
            // 4 (designing) with IsReturn 2.
            Assert.Equal("4|2", Q("select OrderState||'|'||IsReturn from CE_ErpTradeCell where ctid_='" + atSupplier + "'"));
            Assert.Equal(1, Logs(atSupplier, "退单：取消"));

            // ready-made goods sent back return to waiting for delivery
            string xianhuo = Cell(shop, 4, "OrderState=6, IsXianHuo=1, IsReturn=1");
            // The ctid is passed as a comma-separated list ending in a comma, for example "x4,".
            Call(admin, "upd_erp_xianhuoreturntag", "ctid", xianhuo + ",");
            Assert.Equal("0", Q("select IsReturn from CE_ErpTradeCell where ctid_='" + xianhuo + "'"));
            Assert.Equal(1, Logs(xianhuo, "打回现货恢复到待发货"));
        }

        /// <summary>
        /// Each return list picks cells by IsReturn, OrderState and IsXianHuo. The sixth cell has
        /// never been returned and appears in no list.
        /// </summary>
        [Fact]
        public void ReturnListsSelectByReturnKind()
        {
            var admin = As("SysAdmin");
            // The random minute falls within about 347 days of 2001-01-01 (500000 minutes), and
            // seconds are zeroed. This test's ReturnTime is therefore unlikely to match other
            // cells, and the same string can serve as both bounds of the sum.
            string shop = "l" + U(), at = new DateTime(2001, 1, 1).AddMinutes(new Random().Next(500000)).ToString("yyyy-MM-dd HH:mm:00");
            string ret = "ReturnTime='" + at + "', ";
            string toDesign = Cell(shop, 1, ret + "OrderState=3, IsReturn=2, ReturnReason='错字'"), toMake = Cell(shop, 2, ret + "OrderState=5, IsReturn=1");
            string afterSale = Cell(shop, 3, ret + "IsReturn=3"), xianhuo = Cell(shop, 4, ret + "OrderState=6, IsXianHuo=1, IsReturn=1"), restored = Cell(shop, 5, ret + "IsReturn=0");
            Cell(shop, 6, "OrderState=6");

            // By default only cells being sent back to design (IsReturn 2) or making (IsReturn 1)
            // are listed. The after-sale, ready-made and restored cells are excluded.
            Rows(Call(admin, "get_erp_returnlist", "shopname", shop), toDesign, toMake);
            Rows(Call(admin, "get_erp_returnlist", "shopname", shop, "backtype", "1"), toMake);
            // The all-returns list also holds the after-sale cell and the restored cell (IsReturn
            // 0 with a ReturnTime), but not the ready-made one.
            Rows(Call(admin, "get_erp_allreturnlist", "shopname", shop), toDesign, toMake, afterSale, restored);
            // backreason matches part of ReturnReason, so '错' finds the cell whose reason is '错字'.
            Rows(Call(admin, "get_erp_allreturnlist", "shopname", shop, "backreason", "错"), toDesign);
            Rows(Call(admin, "get_erp_aftersalereturnlist", "shopname", shop), afterSale);
            Rows(Call(admin, "get_erp_xianhuoreturnlist", "shopname", shop), xianhuo);

            // With start equal to end at the seeded minute, all five cells with that ReturnTime
            // are counted in Item1, and Item2 is 1.
            var sum = Call(admin, "get_erp_today_sumreturn", "returnTimeS", at, "returnTimeE", at);
            Assert.Equal(5m, (decimal)sum["Item1"]);
            Assert.Equal(1m, (decimal)sum["Item2"]);
            // Without bounds, Item1 equals the count of cells returned from current_date on.
            Assert.Equal(Convert.ToInt32(Site.Scalar("select count(*) from CE_ErpTradeCell where ReturnTime >= current_date")), (int)Call(admin, "get_erp_today_sumreturn")["Item1"]);
        }

        /// <summary>
        /// The waiting-for-delivery lists cover state 6 cells split by trade type. The sample list
        /// covers state 2 cells with IsSample 3, and the refunded sample is left out. The check
        /// memo is saved locally and appended to the Taobao seller memo.
        /// </summary>
        [Fact]
        public void WaitingForDeliveryListsAndCheckMemo()
        {
            int me;
            var admin = As("SysAdmin", out me);
            string shop = "w" + U();
            string tb = Cell(shop, 1, "OrderState=6, IsSF=1"), jd = Cell(shop, 2, "OrderState=6", "JD"), pdd = Cell(shop, 3, "OrderState=6", "PDD");
            Cell(shop, 4, "OrderState=5");
            Cell(shop, 5, "OrderState=6, IsXianHuo=1, IsReturn=1");
            string sample = Cell(shop, 6, "OrderState=2, IsSample=3");
            Cell(shop, 7, "OrderState=2, IsSample=3, IsRefund=2");

            // PDD cells go to their own list. The state 5 cell and the ready-made cell that was
            // sent back are not waiting for delivery.
            Rows(Call(admin, "get_erp_waitdeliverylist", "shopname", shop), tb, jd);
            // address matches part of the receiver address, and adding ctid narrows the list to
            // that one cell.
            Rows(Call(admin, "get_erp_waitdeliverylist", "shopname", shop, "address", "文一路", "ctid", tb), tb);
            Rows(Call(admin, "get_erp_pddderiving", "shopname", shop), pdd);
            Rows(Call(admin, "get_erp_jdderiving", "shopname", shop), jd);
            Rows(Call(admin, "get_erp_demoorderlist", "shopname", shop), sample);

            // the memo goes to Taobao with the key of the trade's shop, one the site read at start
            Site.Exec("update CE_ErpTrade set seller_nick='" + Site.Shop + "' where tid='" + tb + "'");
            Site.Outside("_seed/shops", new { nick = Site.Shop, session = Site.ShopSession });
            // The seeded Taobao memo matches the local seller_memo, so the append can be checked.
            Site.Outside("_seed/trades", new { tid = tb, seller_nick = Site.Shop, seller_memo = "原备注" });
            Assert.Equal("success", (string)Call(admin, "save_erp_checkmemo", "ctid", tb, "CheckMemo", "查过")["type"]);
            Assert.Equal("查过", Q("select CheckMemo from CE_ErpTradeCell where ctid_='" + tb + "'"));
            // The Taobao memo becomes the old memo, then '-', then the check memo.
            Assert.Equal("原备注-查过", (string)Site.Outside("_state")["trades"][tb]["seller_memo"]);
            Assert.Equal(1, Logs(tb, "修改查单备注-查过"));
            // An unknown ctid answers with type error.
            Assert.Equal("error", (string)Call(admin, "save_erp_checkmemo", "ctid", "x" + shop)["type"]);
        }

        /// <summary>
        /// The place list holds cells in states 6 and 7. It leaves out state 5, IsSample 2,
        /// electronic orders and the state 8 cell paid 100 days ago, though that cell can still be
        /// found by ctid. The finance list has one row per cell2 row.
        /// </summary>
        [Fact]
        public void PlacedFinanceAndExpressLists()
        {
            int me;
            var admin = As("SysAdmin", out me);
            string shop = "p" + U();
            // The old cell has OrderState 8 and a pay_time 100 days back, which keeps it out of
            // the default list.
            string placed = Cell(shop, 1, "OrderState=6"), shipped = Cell(shop, 2, "OrderState=7"), old = Cell(shop, 3, "OrderState=8, pay_time=now()-interval '100 days'");
            Cell(shop, 4, "OrderState=5");
            Cell(shop, 5, "OrderState=6, IsSample=2");
            Cell(shop, 6, "OrderState=6, isDianziOrder=1");

            var all = Call(admin, "get_erp_allplacelist", "shopname", shop);
            Rows(all, placed, shipped);
            // The list builds receiver_address from the name, the mobile and the province, city,
            // district and street, joined by three spaces.
            Assert.Equal("张三   13800000000   浙江省杭州市西湖区文一路1号", (string)all["rows"][0]["receiver_address"]);
            Rows(Call(admin, "get_erp_allplacelist", "shopname", shop, "ctid", old), old);

            int s1 = Supplier(), s2 = Supplier();
            // Adds two cell2 rows for placed (suppliers s1 and s2) and one for shipped (s1), all
            // with FinishPlaceTime set.
            Site.Exec(string.Format("insert into ce_erptradecell2(ctid_,SupplierId,payment,FinishPlaceTime) values('{0}',{2},5,now()),('{0}',{3},6,now()),('{1}',{2},7,now())", placed, shipped, s1, s2));
            var finance = Call(admin, "get_erp_financeallplacelist", "shopname", shop);
            // placed appears twice because the finance list returns each cell2 row.
            Assert.Equal(new[] { placed, placed, shipped }, finance["rows"].Select(r => (string)r["ctid"]).OrderBy(x => x));
            Assert.Equal(3, (int)finance["total"]);
            // The supplier filter takes the company name and keeps only the s2 row.
            Rows(Call(admin, "get_erp_financeallplacelist", "shopname", shop, "supplier", Q("select ComName from CE_ErpSupplier where ID=" + s2)), placed);

            // placed gets an express row imported by the admin with a print user. shipped gets one
            // with importUserId 0 and an empty print user.
            Site.Exec(string.Format("insert into CE_ErpExpressInfo(tid,out_sid,importUserId,import_time,printUser) values('{0}','YT{0}',{2},now(),'打单员'),('{1}','YT{1}',0,now(),'')", placed, shipped, me));
            // The shop prefix goes into tid, and both express rows match it.
            var express = admin.Post("sync.ashx?t=get_erp_expresslist", "tid", shop);
            Assert.Equal(new[] { placed, shipped }, express["rows"].Select(r => (string)r["tid"]).OrderBy(x => x));
            Assert.Equal(2, (int)express["total"]);
            // ltype=1 together with the print-user substring leaves only the row the admin
            // imported. ImportUserName is resolved from CE_ErpUser.
            var imported = admin.Post("sync.ashx?t=get_erp_expresslist&ltype=1", "tid", shop, "printman", "打单");
            Assert.Equal(placed, (string)imported["rows"].Single()["tid"]);
            Assert.Equal(Q("select Name from CE_ErpUser where ID=" + me), (string)imported["rows"][0]["ImportUserName"]);
        }

        /// <summary>
        /// Cancelling after-sale moves the cell handled by the caller to state 4 with a log row,
        /// and the untouched cell to 0. The lists then split the remaining cells by AfterSaleState.
        /// </summary>
        [Fact]
        public void AfterSaleListsAndCancel()
        {
            int me;
            var admin = As("SysAdmin", out me);
            string shop = "a" + U();
            string handled = Cell(shop, 1, "AfterSaleState=1, AfterSaleUserId=" + me), untouched = Cell(shop, 2, "AfterSaleState=2");
            string waiting = Cell(shop, 3, "AfterSaleState=1"), handling = Cell(shop, 4, "AfterSaleState=2, HandleTime=now()");
            string disagreed = Cell(shop, 5, "AfterSaleState=5"), verifying = Cell(shop, 6, "AfterSaleState=3"), finished = Cell(shop, 7, "AfterSaleState=4");
            // Responsibility rows: verifying has VerifyState 0 and finished has VerifyState 1,
            // both tied to the admin.
            Site.Exec(string.Format("insert into CE_ErpTradeResponsible(ctid_,UserId,VerifyState) values('{0}',{2},0),('{1}',{2},1)", verifying, finished, me));

            Assert.Equal("success", (string)Call(admin, "cancel_erp_aftersale", "ctid", handled)["type"]);
            Call(admin, "cancel_erp_aftersale", "ctid", untouched);
            Assert.Equal("4", Q("select AfterSaleState from CE_ErpTradeCell where ctid_='" + handled + "'"));
            Assert.Equal("0", Q("select AfterSaleState from CE_ErpTradeCell where ctid_='" + untouched + "'"));
            Assert.Equal(1, Logs(handled, "取消售后移出"));

            // The handling list shows states 1 and 2. The two cancelled cells have already left
            // those states, and searchType wait narrows the list to state 1.
            Rows(Call(admin, "get_erp_handlingaftersalelist", "shopname", shop), waiting, handling);
            Rows(Call(admin, "get_erp_handlingaftersalelist", "shopname", shop, "searchType", "wait"), waiting);
            Rows(Call(admin, "get_erp_disagreeftersalelist", "shopname", shop), disagreed);
            Rows(Call(admin, "get_erp_aftersaleverifylist", "shopname", shop), verifying);
            Rows(Call(admin, "get_erp_finishaftersalelist", "shopname", shop), finished);
            // st=5 lists every cell with a nonzero AfterSaleState. The untouched cell, reset to 0,
            // is left out.
            Rows(admin.Post("sync.ashx?t=get_erp_aftersalelist&st=5", "shopname", shop), handled, waiting, handling, disagreed, verifying, finished);
        }

        /// <summary>
        /// Both send-back actions refuse a shipped cell (state 7) and leave it unchanged. The cyt
        /// variant also stops when the supplier reports its order as shipped, leaving state,
        /// IsReturn and the log untouched.
        /// </summary>
        [Fact]
        public void CellPastPlacingIsNotSentBackAndSupplierRefusalStops()
        {
            var admin = As("SysAdmin");
            string shop = "x" + U();
            string shipped = Cell(shop, 1, "OrderState=7"), refused = Cell(shop, 2, "OrderState=6");
            foreach (string t in new[] { "ins_erp_returnreason", "cyt_erp_returnreason" })
                Assert.Equal("已发货无法打回！", (string)Call(admin, t, "ctid", shipped, "returnreason", "r")["msg"]);
            Assert.Equal("7|0", Q("select OrderState||'|'||IsReturn from CE_ErpTradeCell where ctid_='" + shipped + "'"));

            // The supplier order is seeded as shipped, so the cancel is refused.
            Site.Outside("_seed/supplierOrders", "{LTOrderId:'" + refused + "',status:'shipped'}");
            var r = Call(admin, "cyt_erp_returnreason", "ctid", refused, "returnreason", "r");
            Assert.Equal("error", (string)r["type"]);
            Assert.Equal("订单已发货，无法取消", (string)r["msg"]);
            Assert.Equal("6|0", Q("select OrderState||'|'||IsReturn from CE_ErpTradeCell where ctid_='" + refused + "'"));
            Assert.Equal(0, Logs(refused, "退单：r"));
            // An unknown ctid gives the not-found message.
            Assert.Equal("找不到订单记录", (string)Call(admin, "ins_erp_returnreason", "ctid", "x" + shop)["msg"]);
        }

        /// <summary>
        /// A Supplier user whose pemVend is s1 sees only cells whose SupplierId is s1, and can send
        /// those back.
        /// </summary>
        [Fact]
        public void SuppliersSeeAndSendBackOnlyTheirCells()
        {
            int s1 = Supplier(), s2 = Supplier(), supId;
            var supplier = As("Supplier", out supId, "pemVend='" + s1 + "'");
            var admin = As("SysAdmin");
            string shop = "s" + U();
            string mine = Cell(shop, 1, "OrderState=6, SupplierId=" + s1), other = Cell(shop, 2, "OrderState=6, SupplierId=" + s2);
            Rows(Call(supplier, "get_erp_waitdeliverylist", "shopname", shop), mine);
            Rows(Call(admin, "get_erp_waitdeliverylist", "shopname", shop), mine, other);
            Rows(Call(supplier, "get_erp_allplacelist", "shopname", shop), mine);

            // Supplier after-sale verification needs IsSupNeedAfterSale 1 and AfterSaleResSupId
            // set to the supplier.
            string sup = "AfterSaleState=3, IsSupNeedAfterSale=1, AfterSaleResSupId=";
            string toVerify = Cell(shop, 3, sup + s1), othersToVerify = Cell(shop, 4, sup + s2);
            Site.Exec(string.Format("insert into CE_ErpTradeResponsible(ctid_,IsSup,VerifyState) values('{0}',1,0),('{1}',1,0)", toVerify, othersToVerify));
            Rows(Call(supplier, "get_erp_aftersaleverifylist", "shopname", shop), toVerify);
            // The admin gets neither supplier verification cell, so the expected list is empty
            // with total 0.
            Rows(Call(admin, "get_erp_aftersaleverifylist", "shopname", shop));

            // a supplier sends the cell back to making
            Call(supplier, "ins_erp_returnreason", "ctid", mine, "returnreason", "缺料");
            // A supplier's send-back gives state 5 with IsReturn 1, where the admin's gives 3 and
            // 2. The log row carries the supplier's user id.
            Assert.Equal("5|1", Q("select OrderState||'|'||IsReturn from CE_ErpTradeCell where ctid_='" + mine + "'"));
            Assert.Equal("1", Q("select count(*) from CE_ErpTradeLog where ctid_='" + mine + "' and UserId=" + supId));
        }

        /// <summary>
        /// Which after-sale verification rows each post sees depends on the responsibility rows.
        /// Logistics sees flow rows for its carrier, a director sees rows for the own org, and a
        /// director with ManageOrgIds sees the managed orgs. Customer service sees its own rows
        /// only when disputed (VerifyState 3), but sees both of them once finished.
        /// </summary>
        [Fact]
        public void AfterSaleVerifyListFollowsRoles()
        {
            // org is random so the org IDs do not meet other tests' rows. carrier is a supplier ID
            // that the logistics user refers to through pemLogistics.
            int org = new Random().Next(100000, 900000), carrier = Supplier(), me, boss;
            var logistics = As("logistics", "pemLogistics='" + carrier + "'");
            var director = As("Director", out boss, null, org);
            var manager = As("Director", "ManageOrgIds='" + (org + 1) + "," + (org + 2) + "'", org);
            var staff = As("CustomerService", out me);
            string shop = "v" + U();
            string flow = Cell(shop, 1, "AfterSaleState=3"), inOrg = Cell(shop, 2, "AfterSaleState=3"), inManaged = Cell(shop, 3, "AfterSaleState=3");
            string mineDisputed = Cell(shop, 4, "AfterSaleState=3"), mineOpen = Cell(shop, 5, "AfterSaleState=3");
            // flow is tied to the carrier with IsFlow 1. inOrg has OrgID org and inManaged has
            // org+2. Both of the staff member's rows have UserId me, with VerifyState 3 and 0.
            Site.Exec(string.Format("insert into CE_ErpTradeResponsible(ctid_,UserId,OrgID,IsFlow,VerifyState) values('{0}',{5},0,1,0),('{1}',1,{6},0,0),('{2}',1,{7},0,0),('{3}',{8},0,0,3),('{4}',{8},0,0,0)",
                flow, inOrg, inManaged, mineDisputed, mineOpen, carrier, org, org + 2, me));

            Rows(Call(logistics, "get_erp_aftersaleverifylist", "shopname", shop), flow);
            Rows(Call(director, "get_erp_aftersaleverifylist", "shopname", shop), inOrg);
            Site.Exec("update CE_ErpTradeCell set AfterSaleSupplierMemo='已回复' where ctid_='" + inOrg + "'");
            Rows(Call(director, "get_erp_aftersaleverifylist", "shopname", shop, "reasonState", "2"), inOrg);
            // The manager, although in org, sees only the row of managed org org+2.
            Rows(Call(manager, "get_erp_aftersaleverifylist", "shopname", shop), inManaged);
            Rows(Call(staff, "get_erp_aftersaleverifylist", "shopname", shop), mineDisputed);
            // Moving every cell of the shop to state 4 lets the finished list be checked with the
            // same responsibility rows.
            Site.Exec("update CE_ErpTradeCell set AfterSaleState=4 where ctid_ like '" + shop + "%'");
            Rows(Call(staff, "get_erp_finishaftersalelist", "shopname", shop), mineDisputed, mineOpen);
            Rows(Call(logistics, "get_erp_finishaftersalelist", "shopname", shop), flow);
        }

        /// <summary>
        /// st=5 scopes the after-sale list by post. The AfterSale user sees the cells of the shop
        /// named in pemShop, DesignerMr sees cells whose designer is in the same org, and customer
        /// service sees cells whose ResponsibleUserId holds its id. st=3 finds a cell by ctid.
        /// </summary>
        [Fact]
        public void AfterSaleListScopesPostsForSt5AndFindsATradeForSt3()
        {
            int org = new Random().Next(100000, 900000), cs, designer;
            string shop = "t" + U();
            // The shop row's ID is used both in pemShop and as the cells' ShopId.
            int shopId = Site.Id("insert into CE_ErpShop(ShopName) values('" + shop + "')");
            var admin = As("SysAdmin");
            var afterSale = As("AfterSale", "pemShop='" + shopId + "'");
            var designerMr = As("DesignerMr", null, org);
            var service = As("CustomerService", out cs);
            As("Designer", out designer, null, org);
            // ResponsibleUserId holds comma-separated entries such as "<id>_k". The service user's
            // id appears there.
            string byService = Cell(shop, 1, "AfterSaleState=1, ShopId=" + shopId + ", ResponsibleUserId='3_s," + cs + "_k'");
            // BackNum 2 makes this the only cell matched by moreBack, and DesignUserId links it to
            // the designer in org.
            string byDesign = Cell(shop, 2, "AfterSaleState=1, ShopId=" + shopId + ", AfterSaleResponsible='设计', BackNum=2, DesignUserId=" + designer);
            // This cell has no ShopId, so the AfterSale user does not see it.
            string otherShop = Cell(shop, 3, "AfterSaleState=2");

            Func<Client, string, JToken> list = (c, searchType) => c.Post("sync.ashx?t=get_erp_aftersalelist&st=5", "shopname", shop, "searchType", searchType);
            Rows(list(admin, ""), byService, byDesign, otherShop);
            Rows(list(admin, "moreBack"), byDesign);
            Rows(list(afterSale, ""), byService, byDesign);
            Rows(list(designerMr, ""), byDesign);
            Rows(list(service, ""), byService);
            Rows(admin.Post("sync.ashx?t=get_erp_aftersalelist&st=3", "ctid", byService), byService);
        }
    }
}
