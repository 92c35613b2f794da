/*
 * Tests for the noti.ashx callback handler, posted anonymously as '?t=<method>' with form pairs.
 * They cover supplier delivery pushes, error reports, stop-delivery requests, product form data
 * and the monitor notification. Trade inserts a PAID trade row and registers its shop session and
 * its trade through Site.Outside, so Shipment can show whether a shipment was sent for it. Cell
 * adds cells under a trade, and results are read back through Col, Site.Scalar and the '_state'
 * that Site.Outside returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Site;

namespace Tests
{
    /// <summary>noti.ashx: supplier callbacks, product form data, the WeChat monitor message.</summary>
    public class NotiTests
    {

        /// <summary>A trade in the database and at the Taobao stand-in (waiting to be shipped), its shop authorised by posCode.</summary>
        private static string Trade(string status = "WAIT_SELLER_SEND_GOODS")
        {
            // Shop name and posCode both derive from the one Num() value, so each trade has its
            // own shop.
            string tid = Num(), shop = "店" + tid, pos = "pos" + tid;
            // The row is stored as PAID whatever status is seeded at Site.Outside; only the seeded
            // status changes how a delivery is accepted.
            Site.Exec(string.Format("insert into CE_ErpTrade(tid,status,posCode,seller_nick,buyer_nick) values('{0}','PAID','{1}','{2}','买家{0}')", tid, pos, shop));
            Site.Outside("_seed/shops", new JObject { ["nick"] = shop, ["session"] = pos }.ToString());
            Site.Outside("_seed/trades", new JObject { ["tid"] = tid, ["seller_nick"] = shop, ["status"] = status }.ToString());
            return tid;
        }

        private static string Cell(string tid, string set = "", string ctid = null)
        {
            // ctid defaults to a fresh Num(). 'set' is a raw SQL assignment list, applied by a
            // second statement only when non-empty.
            ctid = ctid ?? Num();
            Site.Exec(string.Format("insert into CE_ErpTradeCell(ctid_,tid) values('{0}','{1}')", ctid, tid));
            if (set != "") Site.Exec("update CE_ErpTradeCell set " + set + " where ctid_='" + ctid + "'");
            return ctid;
        }

        /// <summary>
        /// kv alternates form keys and values.
        /// </summary>
        private static JToken Post(string method, params string[] kv) { return Site.Anonymous().Post("noti.ashx?t=" + method, kv); }

        [Theory]
        [InlineData("LT_ERP_delivery_push", "裕恒")]
        [InlineData("LT_ERP_YY_DELIVERY_PUSH", "印艺")]
        [InlineData("LT_ERP_ZT_DELIVERY_PUSH", "智韬")]
        public void DeliveryPushShipsTheTradeAndRecordsTheExpress(string method, string supplier)
        {
            // The extra cell points at the trade through ptid and waits at OrderState 4; after the
            // push it is expected at 7.
            string tid = Trade(), bucha = Cell("B" + tid, "ptid='" + tid + "', IsSample=2, OrderState=4");
            // tbtid is padded with spaces and must still match the trade.
            var r = Post(method, "tbtid", " " + tid + " ", "outsid", "YT" + tid, "cpcode", "YTO");
            Assert.Equal("记录及同步成功", (string)r["msg"]);

            var s = Shipment(tid);
            Assert.Equal(new[] { "online", "YTO", "YT" + tid }, new[] { (string)s["type"], (string)s["company_code"], (string)s["out_sid"] });
            Assert.Equal(supplier, Site.Scalar("select printUser from CE_ErpExpressInfo where tid='" + tid + "' and out_sid='YT" + tid + "'"));
            // The push writes two S_BuChaJia rows keyed by the trade: one for the shipped state
            // and one for the delivery.
            Assert.Equal(2L, Site.Scalar("select count(*) from S_BuChaJia where ctid_='" + tid + "' and dotype in ('updatestate_shipped','delivery')"));
            Assert.Equal(7, Col("OrderState", bucha));
        }

        [Fact]
        public void DeliveryPushThatTaobaoRefusesStillRecordsTheExpress()
        {
            string tid = Trade("WAIT_BUYER_CONFIRM_GOODS");
            // The seeded trade already awaits buyer confirmation, so no shipment is sent, yet the
            // express info is stored and the reply differs.
            Assert.Equal("记录成功！", (string)Post("LT_ERP_delivery_push", "tbtid", tid, "outsid", "YT" + tid, "cpcode", "YTO")["msg"]);
            Assert.Null(Shipment(tid));
            Assert.Equal(1L, Site.Scalar("select count(*) from CE_ErpExpressInfo where tid='" + tid + "'"));
            Assert.Equal(0L, Site.Scalar("select count(*) from S_BuChaJia where ctid_='" + tid + "'"));
        }

        [Fact]
        public void ChyPushShipsTheMotherTradeOfABuchaOrder()
        {
            string mother = Trade(), bucha = "B" + mother;
            Cell(mother, "ptid='" + bucha + "'");
            // tbtid names the ptid of a cell under the mother trade. This handler replies with
            // empty text, ships the mother and logs under the ptid.
            Assert.Equal("", Site.Anonymous().Text("noti.ashx?t=LT_ERP_CHY_DELIVERY_PUSH", new Dictionary<string, string> { ["tbtid"] = bucha, ["outsid"] = "SF1", ["cpcode"] = "SF" }));
            Assert.Equal("dummy", (string)Shipment(mother)["type"]);
            Assert.Equal(1L, Site.Scalar("select count(*) from CE_ErpTradeLog where ctid_='" + bucha + "' and Content like 'chy补差价发货-%-SF1'"));
        }

        [Fact]
        public void ErrorReportMovesThePlacedCellBack()
        {
            string ctid = Cell(Num(), "OrderState=6, IsVerifyToSupplier=1");
            Assert.Equal("success", (string)Post("LT_ERP_order_err_report", "tbtid", ctid, "errdis", "文件有误")["type"]);
            // Col returns boxed values, so the expected IsVerifyToSupplier is a short to match its
            // column.
            Assert.Equal(new object[] { 5, 1, "文件有误", (short)0 }, new[] { Col("OrderState", ctid), Col("IsReturn", ctid), Col("ReturnReason", ctid), Col("IsVerifyToSupplier", ctid) });
            Assert.NotNull(Col("ReturnTime", ctid));

            // by trade number: the one cell placed with supplier 8
            string tid = Num(), other = Cell(tid, "OrderState=6, SupplierId=8");
            // With a trade number, the cell placed with supplier 8 under that trade is the one
            // moved back.
            Assert.Equal("success", (string)Post("LT_ERP_order_err_report", "tbtid", tid, "errdis", "缺货")["type"]);
            Assert.Equal(new object[] { 5, "缺货" }, new[] { Col("OrderState", other), Col("ReturnReason", other) });

            Assert.Equal("匹配不到对应的淘宝单号，请直接发给领淘", (string)Post("LT_ERP_order_err_report", "tbtid", Num())["msg"]);
        }

        [Fact]
        public void StopMarksOnlyAPlacedUnrefundedCellUnusual()
        {
            string placed = Cell(Num(), "OrderState=6, IsVerifyToSupplier=1"), refunded = Cell(Num(), "OrderState=6, IsRefund=1");
            Assert.Equal("操作成功！", (string)Post("LT_ERP_YY_STOP_DELIVERY", "tbtid", placed)["msg"]);
            // Only a cell at OrderState 6 that is not refunded is marked unusual;
            // IsVerifyToSupplier is reset as well.
            Assert.Equal(new object[] { 5, "快递停发", (short)0 }, new[] { Col("UnusualTag", placed), Col("UnusualCon", placed), Col("IsVerifyToSupplier", placed) });

            Assert.Equal("订单非下单完成状态或已退款！", (string)Post("LT_ERP_YY_STOP_DELIVERY", "tbtid", refunded)["msg"]);
            Assert.Equal(0, Col("UnusualTag", refunded));
            Assert.Equal("error", (string)Post("LT_ERP_YY_STOP_DELIVERY", "tbtid", Num())["type"]);
        }

        [Fact]
        public void FormDataIsSavedForEveryCellOfTheTradeAndMemoCellsGoToDesign()
        {
            string tid = Trade();
            int shop = Site.Id("insert into CE_ErpShop(ShopName) values('设计店" + tid + "')");
            // Two cells under one trade. Only the first has a seller memo, and both wait at
            // OrderState 2 in the same shop.
            string memo = Cell(tid, "OrderState=2, ShopId=" + shop + ", seller_memo='名片 两盒'"), plain = Cell(tid, "OrderState=2, ShopId=" + shop);

            Assert.Equal("保存成功！", (string)Post("save_product_form_data", "tid", plain, "content", "{\"tel\":\"1\"}", "userId", "77")["msg"]);
            Assert.Equal("保存成功！", (string)Post("save_product_form_data", "tid", plain, "content", "{\"tel\":\"2\"}", "userId", "78")["msg"]);
            // One row per cell of the trade. The second save replaces the content, but the rows
            // keep userId 77 from the first save, since max would otherwise be 78.
            Assert.Equal("2|{\"tel\":\"2\"}|77", Site.Scalar("select count(*) || '|' || max(content) || '|' || max(userId) from CE_ErpOrderFormData where tid in ('" + memo + "','" + plain + "')"));

            // Reading through the memo cell returns the content saved through the plain one, which
            // shows the form data is shared across the trade's cells.
            var read = Post("get_product_form_data", "tid", memo);
            Assert.Equal("{\"tel\":\"2\"}", (string)read["CeErpOrderFormData"]["content"]);
            Assert.Equal(memo, (string)read["tradeCell"]["ctid"]);

            var design = Site.Outside("_state")["designOrders"];
            Assert.Equal("名片 两盒", (string)design[memo]["data"]["sellerMemo"]);
            Assert.Equal("设计店" + tid, (string)design[memo]["data"]["shopName"]);
            Assert.Null(design[plain]);
            // Only the cell with a memo is sent to design and moved to OrderState 4 with a fixed
            // designer and DispatchSort 2.
            Assert.Equal(new object[] { 4, 3542, 2 }, new[] { Col("OrderState", memo), Col("DesignUserId", memo), Col("DispatchSort", memo) });
            Assert.Equal(2, Col("OrderState", plain));
        }

        [Fact]
        public void SendNotifyReachesWeChat()
        {
            string title = "监控" + Num();
            Assert.Equal("已发送", (string)Post("sendNotify", "title", title, "oid", "9001")["msg"]);
            // The title is unique per run, so Single finds just this message among all those
            // recorded.
            var m = Site.Outside("_state")["wxMessages"].Single(x => (string)x["message"]["data"]["first"]["value"] == title);
            Assert.Equal("9001", (string)m["message"]["data"]["keyword1"]["value"]);
            Assert.Equal("error", (string)Post("sendNotify", "oid", "9001")["type"]);
        }

        [Fact]
        public void CallbacksRefuseMissingOrUnknownOrdersAndTreatAfterSaleCellsApart()
        {
            foreach (var m in new[] { "LT_ERP_delivery_push", "LT_ERP_YY_DELIVERY_PUSH", "LT_ERP_ZT_DELIVERY_PUSH", "LT_ERP_order_err_report", "LT_ERP_YY_STOP_DELIVERY" })
                Assert.Equal("缺少必要的参数", (string)Post(m, "outsid", "1")["msg"]);
            Assert.Equal("找不到对应订单记录，核对淘宝订单号", (string)Post("LT_ERP_delivery_push", "tbtid", Num(), "outsid", "1", "cpcode", "YTO")["msg"]);
            Assert.Equal("单号查无订单", (string)Post("save_product_form_data", "tid", Num(), "content", "x")["msg"]);

            // an after-sale cell is marked shipped here, with no call to Taobao
            string tid = Trade(), after = Cell(tid, "isAfterSaleOrder=1, OrderState=6");
            // The after-sale cell is moved to 7 directly, and no shipment is sent for its trade.
            Site.Anonymous().Text("noti.ashx?t=LT_ERP_CHY_DELIVERY_PUSH", new Dictionary<string, string> { ["tbtid"] = after, ["outsid"] = "SF2", ["cpcode"] = "SF" });
            Assert.Equal(7, Col("OrderState", after));
            Assert.Null(Shipment(tid));
        }
    }
}
