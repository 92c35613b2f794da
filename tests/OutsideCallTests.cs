/*
 * Calls taobaoHelper and designHelper directly in the test process, which uses the same settings
 * as the site. Results are checked in the state and calls recorded by the outside service
 * (Outside, State) and in the database (Count). Shop registers a shop both locally and at Taobao
 * and reloads the cached shop keys, so it must run before calls that look up a shop's session.
 * Trade seeds a Taobao trade. Cell writes a local trade and one cell and reads the cell back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BizCom;
using Newtonsoft.Json.Linq;
using SiteCore;
using SiteCore.Handler;
using SiteCore.Redis.erpRedis;
using SiteCore.taoObj.work_core_vo;
using Xunit;
using static Tests.Site;

namespace Tests
{
    /// <summary>Taobao, e-invoice and design-system calls made from the test process with the site's settings (Web.config),
    /// checked at the outside stand-in (/_state, /_calls) and in the database.</summary>
    public class OutsideCallTests
    {
        /// <summary>
        /// Short unique suffix, the first 10 hex digits of a new Guid.
        /// </summary>
        private static string U() { return Guid.NewGuid().ToString("N").Substring(0, 10); }

        /// <summary>An authorised shop (CE_ErpShop with its session key as AppSecret, and at Taobao); returns the session key.</summary>
        private static string Shop(string nick)
        {
            // Inserts only if no shop of that name exists. A repeated call with the same nick
            // reuses the row and its AppSecret.
            Site.Exec(string.Format("insert into CE_ErpShop(ShopName,AppSecret,taobao_user_id,taobao_user_nick) select '{0}','s{1}','1','{0}' " +
                "where not exists (select 1 from CE_ErpShop where ShopName='{0}')", nick, U()));
            // Reads back the key actually stored, whether it is new or already existed.
            string session = (string)Site.Scalar("select AppSecret from CE_ErpShop where ShopName='" + nick + "'");
            Site.Outside("_seed/shops", new { nick, session });
            // Without the reload, the cached shop keys would not contain the new shop.
            ReloadShopKeys();
            return session;
        }

        /// <summary>A trade at Taobao, waiting to be shipped.</summary>
        private static string Trade(string nick)
        {
            string tid = Num();
            // The trade has one order whose oid is the tid followed by "1", both waiting for the
            // seller to ship.
            Site.Outside("_seed/trades", new { tid, seller_nick = nick, buyer_nick = "买家" + tid, status = "WAIT_SELLER_SEND_GOODS", payment = "12.00",
                created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), orders = new { order = new[] { new { oid = tid + "1", status = "WAIT_SELLER_SEND_GOODS" } } } });
            return tid;
        }

        /// <summary>A local trade of the shop with one order cell (with the customer's form data unless form is false).</summary>
        private static CeErpTradeCell Cell(string nick, bool form = true, int isSample = 0)
        {
            // The cell's ctid is the tid with "-1" appended.
            string tid = Num(), ctid = tid + "-1";
            // Reuses the shop's ID by name, and inserts a bare shop only when the lookup returns
            // null.
            int shop = Convert.ToInt32(Site.Scalar("select ID from CE_ErpShop where ShopName='" + nick + "'") ?? Site.Id("insert into CE_ErpShop(ShopName) values('" + nick + "')"));
            Site.Exec(string.Format("insert into CE_ErpTrade(tid,seller_nick,buyer_nick,receiver_name,receiver_mobile,receiver_state,receiver_city,receiver_address) " +
                "values('{0}','{1}','买家{0}','王五','13900000000','浙江省','杭州市','西湖区文三路1号')", tid, nick));
            Site.Exec(string.Format("insert into CE_ErpTradeCell(ctid_,tid,ShopId,ProductId,seller_memo,payment,IsSample) values('{0}','{1}',{2},5,'名片 90x54 两百张',30,{3})", ctid, tid, shop, isSample));
            // The form data row is keyed by the ctid, stored in its tid column. Without it,
            // designHelper refuses to create the design order.
            if (form) Site.Exec("insert into CE_ErpOrderFormData(tid,content) values('" + ctid + "','微信 wx123')");
            return CeErpTradeCell.GetByCtid(ctid);
        }

        [Fact]
        public void TradeRefundAndTemplateQueriesAnswerFromTaobao()
        {
            string nick = "店" + U(), session = Shop(nick), tid = Trade(nick);
            var full = JObject.Parse(taobaoHelper.TradeFullinfoGet(session, tid));
            Assert.Equal(nick, (string)full.SelectToken("trade_fullinfo_get_response.trade.seller_nick"));
            // The last recorded call for the method shows the session key in the form and the tid
            // in the decoded parameters.
            var call = Site.Outside("_calls").Last(c => (string)c["form"]["methodName"] == "taobao.trade.fullinfo.get");
            Assert.Equal(session, (string)call["form"]["SessionKey"]);
            Assert.Equal(tid, (string)call["decoded"]["tid"]);

            // The sold-trades query returns exactly the one seeded trade.
            Assert.Equal(new[] { tid }, JObject.Parse(taobaoHelper.TradesSoldGet(session)).SelectTokens("$..trade[*].tid").Select(t => (string)t));

            DateTime day = DateTime.Today.AddDays(-1);
            Func<string, DateTime, object> refund = (id, at) => new { refund_id = id, tid, oid = tid + "1", seller_nick = nick, buyer_nick = "买家", status = "WAIT_SELLER_AGREE",
                refund_fee = "12.00", payment = "12.00", desc = "不想要了", has_good_return = false, created = at.ToString("yyyy-MM-dd HH:mm:ss"), modified = at.ToString("yyyy-MM-dd HH:mm:ss") };
            // One refund is at 10:00 yesterday, inside the range. The other is three days back,
            // outside it.
            Site.Outside("_seed/refunds", new[] { refund("r" + tid, day.AddHours(10)), refund("q" + tid, day.AddDays(-2)) });
            var refunds = Newtonsoft.Json.JsonConvert.DeserializeObject<SiteCore.taoObj.Refunds_receive_get_response_Obj>(
                taobaoHelper.RefundsReceiveGet(session, day, day.AddDays(1).AddSeconds(-1))).refunds_receive_get_response.refunds.refund;
            Assert.Equal("r" + tid, refunds.Single().refund_id);
            Assert.Equal("不想要了", refunds.Single().desc);

            Assert.Contains("YTO", JObject.Parse(taobaoHelper.LogisticsCompaniesGet()).SelectTokens("$..logistics_company[*].code").Select(t => (string)t));
            Assert.Contains("YTO", JObject.Parse(taobaoHelper.cainiao_test(session)).SelectTokens("$..standard_template_result[*].cp_code").Select(t => (string)t));
            Assert.Contains("SF", JObject.Parse(taobaoHelper.CainiaoCloudprintStdtemplatesGet(nick)).SelectTokens("$..standard_template_result[*].cp_code").Select(t => (string)t));
        }

        /// <summary>
        /// openTmc returns true, and sets istmc for the shop, only when Taobao accepts the session.
        /// Accepted shops are subscribed to topics that include trade creation.
        /// </summary>
        [Fact]
        public void OpenTmcMarksTheShopOnlyWhenTaobaoAccepts()
        {
            string nick = "店" + U(), session = Shop(nick), other = "店" + U();
            Shop(other);
            Assert.True(taobaoHelper.openTmc(session, nick));
            Assert.Equal(1, Count("CE_ErpShop where istmc=1 and ShopName='" + nick + "'"));
            var tmc = State("tmc").Last(t => (string)t["nick"] == nick);
            Assert.Contains("taobao_trade_TradeCreate", tmc["topics"].Select(t => (string)t));

            // A wrong session returns false, and the other shop keeps istmc unset.
            Assert.False(taobaoHelper.openTmc("wrong", other));
            Assert.Equal(0, Count("CE_ErpShop where istmc=1 and ShopName='" + other + "'"));
        }

        /// <summary>
        /// ShopKeyDics holds shops registered with Taobao user columns. A shop with only AppSecret
        /// is absent. Redis key erp_shpkey holds the same dictionary and is read ahead of the table
        /// after a reload.
        /// </summary>
        [Fact]
        public void ShopKeysComeFromRedisOrTheShopsTable()
        {
            string nick = "店" + U(), session = Shop(nick), unauthorised = "店" + U();
            Site.Exec("insert into CE_ErpShop(ShopName,AppSecret) values('" + unauthorised + "','x')");
            Assert.Equal(session, taobaoHelper.ShopKeyDics[nick]);
            Assert.False(taobaoHelper.ShopKeyDics.ContainsKey(unauthorised));
            Assert.Equal(session, RedisHelper.StringGet<Dictionary<string, string>>("erp_shpkey")[nick]);

            ReloadShopKeys();
            RedisHelper.StringSet("erp_shpkey", new Dictionary<string, string> { { nick, "from-redis" } });
            // After a reload, writing Redis directly is enough to change the key the helper
            // returns.
            Assert.Equal("from-redis", taobaoHelper.ShopKeyDics[nick]);
            // Reloading again drops the overridden key, so later tests get the table's value.
            ReloadShopKeys();
        }

        /// <summary>
        /// Shipping online moves the Taobao trade to WAIT_BUYER_CONFIRM_GOODS and records the
        /// shipment. A memo with '&amp;' arrives intact, and a later call with an empty memo
        /// changes only seller_flag.
        /// </summary>
        [Fact]
        public void ShippingAndMemosChangeTheTrade()
        {
            string nick = "店" + U(), session = Shop(nick), tid = Trade(nick);
            var sent = JObject.Parse(taobaoHelper.LogisticsOnlineSend(session, tid, "YTO", "YT123"));
            Assert.True((bool)sent.SelectToken("logistics_online_send_response.shipping.is_success"));
            Assert.Equal("WAIT_BUYER_CONFIRM_GOODS", (string)State("trades")[tid]["status"]);
            Assert.Contains(State("shipments"), s => (string)s["tid"] == tid && (string)s["out_sid"] == "YT123" && (string)s["company_code"] == "YTO");

            var memo = JObject.Parse(taobaoHelper.TradeMemoUpdate(tid, nick, 3, "加急 & 改成红色"));
            Assert.Equal(tid, (string)memo.SelectToken("trade_memo_update_response.trade.tid"));
            Assert.Equal("加急 & 改成红色", (string)State("trades")[tid]["seller_memo"]);
            taobaoHelper.TradeMemoUpdate(tid, nick, 1, "");
            Assert.Equal("加急 & 改成红色", (string)State("trades")[tid]["seller_memo"]);
            Assert.Equal(1, (int)State("trades")[tid]["seller_flag"]);
        }

        [Fact]
        public void WaybillsAreIssuedFromTheAccountAndPrinted()
        {
            string nick = "店" + U(), cp = "C" + U().ToUpper();
            Shop(nick);
            // A second, fixed shop name is registered as well, and calling Shop again with it
            // reuses its row.
            Shop("芳儒旗舰店");
            // The waybill account has cp_code cp, quantity 2 and branch B1.
            Site.Outside("_seed/accounts", new { cp_code = cp, quantity = 2, branch_code = "B1" });
            var cell = Cell(nick);
            Assert.Contains(cp, JObject.Parse(taobaoHelper.TaobaoWlbWaybillISearch()).SelectTokens("$..waybill_apply_subscription_info[*].cp_code").Select(t => (string)t));

            // The waybill is issued for the cell's ctid and template URL. The first cloud print
            // response carries its code.
            var got = JObject.Parse(taobaoHelper.CainiaoWaybillIiGet(cp, "http://tpl/1", cell.ctid)).SelectToken("$..waybill_cloud_print_response[0]");
            string code = (string)got["waybill_code"];
            var issued = State("waybills")[code];
            Assert.Equal(cell.tid, (string)issued["trade_order_list"][0]);
            Assert.Equal("西湖区文三路1号", (string)issued["recipient"]["address"]["detail"]);
            // For a ctid with no cell, the helper returns an empty string.
            Assert.Equal("", taobaoHelper.CainiaoWaybillIiGet(cp, "http://tpl/1", "no-" + cell.ctid));
        }

        private static int Bill(int com, decimal price, int num, string product = "不干胶")
        {
            // Inserts an electronic plain invoice bill for the company with product, price, num
            // and unit, and returns its ID.
            return Site.Id(string.Format("insert into CE_ErpBill(comId,title,tax,email,type,sendType,ProductName,price,num,unit) " +
                "values({0},'买方公司','91330100X','a@b.cn','普通发票','电子发票','{1}',{2},{3},'张')", com, product, price, num));
        }

        /// <summary>
        /// An invoice is issued, then queried by number. The stored codes let a red invoice of -300
        /// be issued and the original be voided. A second void reports that it is already voided,
        /// and bill "0" gives plain "error".
        /// </summary>
        [Fact]
        public void InvoicesAreIssuedQueriedReversedAndVoided()
        {
            string identity = "K" + U(), no = "B" + U();
            int com = Site.Id(string.Format("insert into CE_ErpInvoicingInfo(ComName,BillKey,Tax,Address,Phone,Bank,BankAcc,legal,taxrate,LimitPrice) " +
                "values('印务{0}','{0}','91330000Y','杭州','0571-1','工行','6222','张三',0.13,5000)", identity));
            int bill = Bill(com, 300, 3);
            // The last two arguments are part 0 of 1. Amount 300 equals price, not price times num
            // (900).
            Assert.Equal("0000", (string)JObject.Parse(taobaoHelper.invoicing(bill.ToString(), com, "李四", no, 0, 1))["status"]);
            var inv = State("invoices")[no];
            Assert.Equal(identity, (string)inv["identity"]);
            Assert.Equal(300m, (decimal)inv["amount"]);
            // The goods name sent is the bill's product name with a suffix added.
            Assert.Equal("不干胶贴纸", (string)inv["order"]["detail"][0]["goodsname"]);
            Assert.Equal("p", (string)inv["invoiceLine"]);

            var item = JObject.Parse(taobaoHelper.get_invoicing(bill.ToString(), no))["list"][0];
            Assert.Equal((string)inv["fphm"], (string)item["c_fphm"]);
            Assert.Equal("failure", (string)JObject.Parse(taobaoHelper.get_invoicing(bill.ToString(), "N" + no))["result"]);
            // The invoice code, number and serial from the query are written to the bill, where
            // the red invoice and the void read them.
            Site.Exec(string.Format("update CE_ErpBill set fpdm='{0}',fphm='{1}',fplsh='{2}' where ID={3}", item["c_fpdm"], item["c_fphm"], item["c_fpqqlsh"], bill));

            Assert.Equal("0000", (string)JObject.Parse(taobaoHelper.invoicing_red(bill, "李四", no + "R", (string)item["c_fpdm"], (string)item["c_fphm"], 0, 1))["status"]);
            Assert.Equal(-300m, (decimal)State("invoices")[no + "R"]["amount"]);
            Assert.Equal("作废成功", (string)JObject.Parse(taobaoHelper.cancel_invoicing(bill))["message"]);
            Assert.Equal("voided", (string)State("invoices")[no]["status"]);
            Assert.Equal("发票已作废", (string)JObject.Parse(taobaoHelper.cancel_invoicing(bill))["message"]);
            Assert.Equal("error", taobaoHelper.invoicing("0", com, "李四", "N" + no, 0, 1));
        }

        /// <summary>
        /// With LimitPrice 5000 a 12000 bill splits into three parts. Part 0 is 5000, and its tax
        /// at rate 0.13 is 5000 - 5000/1.13 = 575.22. Part 2 is the rest, 12000 - 2 × 5000 = 2000.
        /// </summary>
        [Fact]
        public void InvoicesAreSplitByTheCompanysLimit()
        {
            string identity = "K" + U(), no = "B" + U();
            int com = Site.Id(string.Format("insert into CE_ErpInvoicingInfo(BillKey,taxrate,LimitPrice) values('{0}',0.13,5000)", identity));
            int bill = Bill(com, 12000, 0);
            taobaoHelper.invoicing(bill.ToString(), com, "李四", no + "-0", 0, 3);
            taobaoHelper.invoicing(bill.ToString(), com, "李四", no + "-2", 2, 3);
            Assert.Equal(5000m, (decimal)State("invoices")[no + "-0"]["amount"]);
            Assert.Equal("575.22", (string)State("invoices")[no + "-0"]["order"]["detail"][0]["tax"]);
            Assert.Equal(2000m, (decimal)State("invoices")[no + "-2"]["amount"]);
        }

        /// <summary>
        /// A design-fee bill with num 0 gets the service goods code shown in its detail line.
        /// </summary>
        [Fact]
        public void DesignFeeInvoicesWithoutACountCarryTheServiceCode()
        {
            string identity = "K" + U(), no = "B" + U();
            int com = Site.Id(string.Format("insert into CE_ErpInvoicingInfo(BillKey,taxrate,LimitPrice) values('{0}',0.06,5000)", identity));
            taobaoHelper.invoicing(Bill(com, 300, 0, "设计费").ToString(), com, "李四", no, 0, 1);
            Assert.Equal("304030199", (string)State("invoices")[no]["order"]["detail"][0]["spbm"]);
        }

        /// <summary>
        /// Null when the design system has no order for the ctid.
        /// </summary>
        private static JToken DesignOrder(string ctid) { return State("designOrders")[ctid]; }
        /// <summary>
        /// The data of the last request recorded in the design order's history.
        /// </summary>
        private static JToken LastSent(string ctid) { return DesignOrder(ctid)["history"].Last["data"]; }

        /// <summary>
        /// Creation succeeds once. A repeat says the order exists and adds no Sukura row. Each
        /// later action sets the design order's state, and update also copies seller_memo into
        /// remarks. Every successful create or update adds one status 2 Sukura row.
        /// </summary>
        [Fact]
        public void DesignOrdersAreCreatedAndMovedInTheDesignSystem()
        {
            string nick = "店" + U();
            var cell = Cell(nick);
            string ctid = cell.ctid, sukura = "CE_ErpSukuraData where status=2 and ctid_='" + ctid + "'";
            Assert.Equal("设计共创：成功", designHelper.API_GetPrintData_CreateOrder(cell).msg);
            Assert.Equal(nick, (string)DesignOrder(ctid)["data"]["shopName"]);
            Assert.Equal(cell.tid, (string)DesignOrder(ctid)["data"]["tid"]);
            Assert.Equal(1, Count(sukura));
            Assert.Equal("设计共创：失败-订单已存在", designHelper.API_GetPrintData_CreateOrder(cell).msg);
            Assert.Equal(1, Count(sukura));

            Assert.Equal("设计共创：成功", designHelper.API_update_order(cell).msg);
            Assert.Equal("orderRemarks", (string)DesignOrder(ctid)["state"]);
            Assert.Equal(cell.seller_memo, (string)DesignOrder(ctid)["remarks"]);
            Assert.Equal(2, Count(sukura));

            // The positional overload sends packageSign "1" and no reasonRemarks.
            designHelper.API_WorkCore(ctid, "designFinish", "改好了", 2, "", "1");
            Assert.Equal("designFinish", (string)DesignOrder(ctid)["state"]);
            Assert.Equal("1", (string)LastSent(ctid)["packageSign"]);
            Assert.Null(LastSent(ctid)["reasonRemarks"]);
            // The ApiVo overload sends payment 12.5 as "12.5" and leaves designFree out.
            designHelper.API_WorkCore(new ApiVo { orderNumber = ctid, actionName = "afterSale", isDesign = 1, payment = 12.5, afterFiles = "a.png" });
            Assert.Equal("afterSale", (string)DesignOrder(ctid)["state"]);
            Assert.Equal("12.5", (string)LastSent(ctid)["payment"]);
            Assert.Null(LastSent(ctid)["designFree"]);
            designHelper.api_approveDesign(ctid);
            Assert.Equal("approveDesign", (string)DesignOrder(ctid)["state"]);
            designHelper.API_refundOrder(ctid, "refund", "退款");
            Assert.Equal("refundOrder:refund", (string)DesignOrder(ctid)["state"]);
            Assert.Equal("退款", (string)DesignOrder(ctid)["remarks"]);

            // Modify and refund answer code 200 and set the states amendment and refund.
            Assert.Equal(200, (int)JObject.Parse(designHelper.API_GetPrintData_ModifyOrder(ctid, "改颜色", true, false))["code"]);
            Assert.Equal("amendment", (string)DesignOrder(ctid)["state"]);
            Assert.Equal("改颜色", (string)DesignOrder(ctid)["remarks"]);
            Assert.Equal(200, (int)JObject.Parse(designHelper.API_GetPrintData_Refund(cell))["code"]);
            Assert.Equal("refund", (string)DesignOrder(ctid)["state"]);
        }

        /// <summary>
        /// Without form data, creation fails with code -1 and a message asking for a phone or
        /// WeChat number, and nothing reaches the design system. IsSample 2 cells are refused, and
        /// the SysAdmin post skips the form check. Updating or modifying an order the design system
        /// never received fails, and no Sukura row is written.
        /// </summary>
        [Fact]
        public void DesignOrdersNeedFormDataAndAnOrderKnownToTheDesignSystem()
        {
            string nick = "店" + U();
            var noForm = Cell(nick, false);
            var result = designHelper.API_GetPrintData_CreateOrder(noForm);
            Assert.Equal(-1, result.code);
            Assert.Contains("手机号或者微信号", result.msg);
            Assert.Null(DesignOrder(noForm.ctid));
            Assert.Equal("补差价订单不需要过设计系统", designHelper.API_GetPrintData_CreateOrder(Cell(nick, true, 2)).msg);
            // administrators hand orders on without the form data
            Assert.Equal("设计共创：成功", designHelper.API_GetPrintData_CreateOrder(noForm, "SysAdmin").msg);

            var unknown = Cell(nick);
            Assert.Equal("设计共创：失败-订单不存在", designHelper.API_update_order(unknown).msg);
            Assert.Equal(0, Count("CE_ErpSukuraData where ctid_='" + unknown.ctid + "'"));
            Assert.Equal(500, (int)JObject.Parse(designHelper.API_GetPrintData_ModifyOrder(unknown.ctid, "x", false, true, "客户要求"))["code"]);
        }

        [Fact]
        public void DesignOrdersThatDoNotReachTheDesignSystemAreNotShownAsSent()
        {
            // designHelper keeps its base URL in a non-public static field pUrl, read and written
            // here through reflection.
            var pUrl = typeof(designHelper).GetField("pUrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            string url = (string)pUrl.GetValue(null);
            var cell = Cell("店" + U());
            // Pointing the path at /api/none/ makes the design system answer without success.
            pUrl.SetValue(null, url.Replace("/api/originalOrder/", "/api/none/"));
            try
            {
                var created = designHelper.API_GetPrintData_CreateOrder(cell);
                Assert.NotEqual(200, created.code);
                Assert.StartsWith("设计共创：失败-", created.msg);
                Assert.NotEqual(200, designHelper.API_update_order(cell).code);
            }
            finally { pUrl.SetValue(null, url); }
            // Neither failed create nor failed update left a design order.
            Assert.Null(DesignOrder(cell.ctid));
        }
    }
}
