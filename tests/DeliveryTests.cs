using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Site;

namespace Tests
{
    /// <summary>Delivery (sync.5: shipping cells at Taobao, the delivered lists) and e-waybill printing (sync.6), checked in the database and at the outside stand-in.</summary>
    public class DeliveryTests
    {
        /// <summary>
        /// The "dv" prefix plus ten hex digits of a new Guid give each test instance its own user
        /// name. The supplier's ComName and the printUser and supplierUserName checks are built
        /// from this name.
        /// </summary>
        private readonly string name = "dv" + Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly Client user;
        private readonly int supplier;

        public DeliveryTests()
        {
            // The user is created before logging in, since the login needs the account. The
            // supplier id is then used by every Cell insert.
            Site.User(name, "Delivery");
            user = Site.Login(name);
            supplier = Site.Id("insert into CE_ErpSupplier(ComName) values('印厂" + name + "')");
        }

        /// <summary>A trade of an authorised shop (its session the trade's posCode), here and at Taobao in taobaoStatus;
        /// a shop of its own unless it is to be printed (the site knows the shops it read at start).</summary>
        private static string Trade(string taobaoStatus = "WAIT_SELLER_SEND_GOODS", string type = "", bool print = false)
        {
            // A printed trade reuses the site's own shop and session, because the site knows only
            // the shops it read at start. Any other trade gets a fresh nick and posCode built from
            // the tid: tid 123 gives 店123 and pos123.
            string tid = Num(), nick = print ? Site.Shop : "店" + tid, pos = print ? Site.ShopSession : "pos" + tid;
            // The shop row is inserted only for a fresh shop; the site's own shop already exists.
            if (!print) Site.Exec(string.Format("insert into CE_ErpShop(ShopName,AppSecret,taobao_user_id) values('{0}','{1}','1')", nick, pos));
            Site.Exec(string.Format("insert into CE_ErpTrade(tid,status,type,posCode,seller_nick,buyer_nick,receiver_name,receiver_mobile,receiver_state,receiver_city,receiver_district,receiver_address) " +
                "values('{0}','WAIT_SELLER_SEND_GOODS','{1}','{2}','{3}','买家{0}','王五','13900000000','浙江省','杭州市','西湖区','文三路1号')", tid, type, pos, nick));
            Site.Outside("_seed/shops", new { nick, session = pos });
            Site.Outside("_seed/trades", new { tid, seller_nick = nick, status = taobaoStatus });
            return tid;
        }

        /// <summary>An order cell of the trade, placed with the supplier (state 6), then set.</summary>
        private string Cell(string tid, string ctid, string set = "")
        {
            // A cell starts at OrderState 6 with a payment, pay time and finish-place time, so by
            // default it can be shipped. The set argument is an SQL assignment list applied
            // afterwards, for example "OrderState=5" or "IsSample=2,OrderState=4".
            Site.Exec(string.Format("insert into CE_ErpTradeCell(ctid_,tid,SupplierId,OrderState,payment,pay_time,FinishPlaceTime) values('{0}','{1}',{2},6,30,now(),now())", ctid, tid, supplier));
            if (set != "") Site.Exec("update CE_ErpTradeCell set " + set + " where ctid_='" + ctid + "'");
            return ctid;
        }

        private JToken Post(string method, params string[] kv) { return user.Post("sync.ashx?t=" + method, kv); }

        /// <summary>
        /// Ships with the fixed courier YTO and a memo built from the ctid, so tests can find the
        /// express row by its delivery_memo.
        /// </summary>
        private JToken Ship(string ctid, string outSid) { return Post("set_erp_orderdelivery", "ctid", ctid, "comName", "圆通速递", "comCode", "YTO", "outSid", outSid, "deliveryType", "手动", "deliveryMemo", "备注" + ctid); }
        /// <summary>
        /// Reads the rows array that a list handler returns when filtered by one ctid.
        /// </summary>
        private JArray Rows(string method, string ctid) { return (JArray)Post(method, "ctid", ctid)["rows"]; }

        [Fact]
        public void OrderDeliveryShipsAtTaobaoThenTheCellItsExpressRowAndRelations()
        {
            // The price-difference cell has its own trade B+tid, points back at tid through ptid
            // and sits in state 4. Shipping the main cell must carry it along.
            string tid = Trade(), ctid = Cell(tid, tid + "01", "MemoOpt=2"), bucha = Cell("B" + tid, "B" + tid, "ptid='" + tid + "',IsSample=2,OrderState=4");
            // The spaces around the waybill number check that it is trimmed: out_sid is expected
            // as YT+tid.
            var r = Ship(ctid, " YT" + tid + " ");
            Assert.Equal("发货操作成功！", (string)r["msg"]);
            var s = Shipment(tid);
            Assert.Equal(new[] { "online", "YTO", "YT" + tid }, new[] { (string)s["type"], (string)s["company_code"], (string)s["out_sid"] });
            // Shipping sets the cell to 7, stores the trimmed OutSid and clears MemoOpt from 2 to
            // 0.
            Assert.Equal(new object[] { 7, "YT" + tid, 0 }, new[] { Col("OrderState", ctid), Col("OutSid", ctid), Col("MemoOpt", ctid) });
            Assert.Equal(1, Count(string.Format("CE_ErpExpressInfo where tid='{0}' and out_sid='YT{1}' and company_code='YTO' and company_name='圆通速递' and supplierUserName='印厂{2}' and delivery_memo='备注{0}'", ctid, tid, name)));
            Assert.Equal(new object[] { 7, "YT" + tid }, new[] { Col("OrderState", bucha), Col("OutSid", bucha) });
            // The price-difference queue row is keyed by the trade id, and its posCode is the
            // session pos+tid that Trade created.
            Assert.Equal(1, Count(string.Format("S_BuChaJia where ctid_='{0}' and dotype='delivery' and cpCode='YTO' and outSid='YT{0}' and posCode='pos{0}'", tid)));
            Assert.Equal(1, Count("CE_ErpSukuraData where status=4 and ctid_='" + ctid + "'"));
            Assert.Equal(1, Count("CE_ErpTradeLog where ctid_='" + ctid + "' and Content='发货-圆通速递-YT" + tid + "'"));

            // the delivered list returns it, the address written out
            var row = Rows("get_erp_deliveryedlist", ctid).Single();
            // The receiver's name, mobile and joined address are separated by three spaces each.
            Assert.Equal("王五   13900000000   浙江省杭州市西湖区文三路1号", (string)row["receiver_address"]);
            // A second shipment of the same cell is refused with the already-shipped message.
            Assert.Equal("此单已发货，无需重复发货", (string)Ship(ctid, "YT2")["msg"]);
        }

        [Fact]
        public void ARefusedShipmentLeavesTheCellAsItWas()
        {
            string tid = Trade("WAIT_BUYER_CONFIRM_GOODS"), ctid = Cell(tid, tid + "01");
            var r = Ship(ctid, "YT" + tid);
            Assert.Equal("error", (string)r["type"]);
            Assert.StartsWith("淘宝发货失败!", (string)r["msg"]);
            // The refusal leaves OrderState at 6 and OutSid empty, and writes no express or
            // price-difference row.
            Assert.Equal(new object[] { 6, "" }, new[] { Col("OrderState", ctid), Col("OutSid", ctid) });
            Assert.Equal(0, Count("CE_ErpExpressInfo where tid='" + ctid + "'"));
            Assert.Equal(0, Count("S_BuChaJia where ctid_='" + tid + "'"));
            // a cell not yet placed is not shipped
            Assert.Equal("此单状态为非【下单完成】，无法发货", (string)Ship(Cell(tid, tid + "02", "OrderState=5"), "YT1")["msg"]);
            // A ctid with no cell row gives the not-found message.
            Assert.Equal("找不到订单记录", (string)Ship("no" + tid, "YT1")["msg"]);
        }

        [Theory]
        [InlineData("N")]
        [InlineData("S")]
        public void NAndSCellsSkipTaobao(string kind)
        {
            // N and S cells are made on the site's own shop (print: true) because the second half
            // of the test prints a waybill.
            string tid = Trade(print: true), ctid = Cell(tid, kind + tid);
            Assert.Equal("发货操作成功！", (string)Ship(ctid, "YT" + tid)["msg"]);
            Assert.Null(Shipment(tid));
            Assert.Equal(7, Col("OrderState", ctid));
            Assert.Equal(1, Count("CE_ErpExpressInfo where tid='" + ctid + "'"));
            // a printed waybill ships at Taobao unless the ctid has an N
            string printed = Cell(tid, kind + tid + "2");
            Assert.Equal(1, (int)Print(printed)["success"]);
            Assert.Equal(7, Col("OrderState", printed));
            Assert.Equal(kind == "S", Shipment(tid) != null);
        }
        [Fact]
        public void MultiDeliveryShipsTheImportedExpressRows()
        {
            string tid = Trade(), ok = Cell(tid, tid + "01"), shipped = Cell(tid, tid + "02", "OrderState=7"), early = Cell(tid, tid + "03", "OrderState=5");
            string refusedTid = Trade("TRADE_CLOSED"), refused = Cell(refusedTid, refusedTid + "01"), n = Cell(tid, "N" + tid);
            foreach (string c in new[] { ok, shipped, early, refused, n })
                Site.Exec(string.Format("insert into CE_ErpExpressInfo(tid,out_sid,company_code,company_name) values('{0}','ZT{0}','ZTO','中通快递')", c));
            // The tids list also holds an empty entry and an unknown ctid, yet the handler reports
            // 操作完成 overall. The outcome for each cell is read from its express row.
            Assert.Equal("操作完成", (string)Post("set_erp_multidelivery", "tids", string.Join(",", ok, shipped, early, "", refused, n, "no" + tid))["msg"]);
            // Reads the state and delivery_memo of one cell's express row.
            Func<string, string[]> row = c => new[] { (string)Site.Scalar("select state from CE_ErpExpressInfo where tid='" + c + "'"),
                (string)Site.Scalar("select delivery_memo from CE_ErpExpressInfo where tid='" + c + "'") };
            Assert.Equal(new[] { "发货成功", "发货成功" }, row(ok));
            Assert.Equal(new[] { "ZTO", "ZT" + ok }, new[] { (string)Shipment(tid)["company_code"], (string)Shipment(tid)["out_sid"] });
            Assert.Equal(1, Count(string.Format("S_BuChaJia where ctid_='{0}' and dotype='delivery' and outSid='ZT{1}'", tid, ok)));
            Assert.Equal(1, Count("CE_ErpSukuraData where status=4 and ctid_='" + ok + "'"));
            Assert.Equal(new[] { "异常", "此单状态为【已发货】,无需重复发货" }, row(shipped));
            Assert.Equal(new[] { "异常", "此单状态为非【下单完成】，无法发货" }, row(early));
            Assert.Equal("异常", row(refused)[0]);
            Assert.Contains("---物流编码:ZTO", row(refused)[1]);
            Assert.Null(Shipment(refusedTid));
            // an N cell goes to the 补差价 queue instead of Taobao
            Assert.Equal(new[] { "发货成功", "发货成功" }, row(n));
            Assert.Equal(1, Count(string.Format("S_BuChaJia where ctid_='{0}' and dotype='updatestate_shipped' and orderState=7", tid)));
        }

        [Fact]
        public void PriceDifferenceCellsAreMarkedShippedAndMemoMarksConfirmed()
        {
            // IsSample=2 marks the price-difference cell; plain carries MemoOpt=3 for the memo
            // reset that follows.
            string tid = Trade(), bucha = Cell(tid, tid + "01", "IsSample=2"), plain = Cell(tid, tid + "02", "MemoOpt=3");
            Assert.Equal("操作成功！", (string)Post("set_erp_buchaorderdelivery", "ctid", bucha)["msg"]);
            Assert.Equal(7, Col("OrderState", bucha));
            // The log row keeps OrderState 6, the state the cell had before it was marked.
            Assert.Equal(1, Count("CE_ErpTradeLog where ctid_='" + bucha + "' and Content='标记为已发货' and OrderState=6"));
            // A cell without IsSample=2 is refused and stays at 6.
            Assert.Equal("补差价单才能标记为已发货", (string)Post("set_erp_buchaorderdelivery", "ctid", plain)["msg"]);
            Assert.Equal(6, Col("OrderState", plain));

            Assert.Equal("操作成功！", (string)Post("reset_erp_memoopt", "ctid", plain)["msg"]);
            Assert.Equal(0, Col("MemoOpt", plain));
            // Resetting MemoOpt to 0 writes a Sukura row with status 3 and a confirmation log
            // entry.
            Assert.Equal(1, Count("CE_ErpSukuraData where status=3 and ctid_='" + plain + "'"));
            Assert.Equal(1, Count("CE_ErpTradeLog where ctid_='" + plain + "' and Content='已确认：“完成查货”'"));
            Assert.Equal("找不到记录", (string)Post("reset_erp_memoopt", "ctid", "no" + tid)["msg"]);
        }

        [Fact]
        public void DeliveredAndUnusualListsKeepToTheirOrders()
        {
            // These are three trades: Taobao (empty type), PDD and JD. Each list handler must
            // return only the cells of its own type.
            string tb = Trade(), pdd = Trade(type: "PDD"), jd = Trade(type: "JD");
            Cell(tb, tb + "01", "OrderState=7");
            Cell(tb, tb + "02", "OrderState=8");
            Cell(tb, tb + "03", "OrderState=7,IsRefund=2");
            Cell(tb, tb + "04", "UnusualTag=5,UnusualCon='地址不全'");
            Cell(tb, tb + "05", "UnusualTag=5,OrderState=7");
            Cell(pdd, pdd + "01", "OrderState=7");
            Cell(jd, jd + "01", "OrderState=8");
            Func<string, string, string[]> ctids = (m, c) => Rows(m, c).Select(x => (string)x["ctid"]).OrderBy(x => x).ToArray();
            // The delivered list takes states 7 and 8 but leaves out the refunded cell 03 and the
            // unusual cell 04 still at 6. The unusual cell 05 at state 7 is still listed.
            Assert.Equal(new[] { tb + "01", tb + "02", tb + "05" }, ctids("get_erp_deliveryedlist", tb));
            // The unusual list returns only the unusual cell that has not been shipped.
            Assert.Equal(new[] { tb + "04" }, ctids("get_erp_deliveryunusual", tb));
            Assert.Equal(new[] { pdd + "01" }, ctids("get_erp_pdddeliveryed", pdd));
            // Filtering the PDD list by a Taobao cell gives nothing, as the JD list does for a PDD
            // cell.
            Assert.Empty(ctids("get_erp_pdddeliveryed", tb));
            Assert.Equal(new[] { jd + "01" }, ctids("get_erp_jddeliveryed", jd));
            Assert.Empty(ctids("get_erp_jddeliveryed", pdd));
            // without a ctid, buyer or pay date the list keeps to the last three months
            Site.Exec("update CE_ErpTradeCell set pay_time=now()-interval '100 days' where ctid_='" + tb + "02'");
            var rows = (JArray)Post("get_erp_deliveryedlist", "shopname", "店" + tb)["rows"];
            Assert.Equal(new[] { tb + "01", tb + "05" }, rows.Select(x => (string)x["ctid"]).OrderBy(x => x));
        }
        private JToken Print(string ctid, string cp = "YTO", string together = "0")
        {
            // A courier account for cp, with a large quantity and branch B1, is seeded before
            // every print, so repeated prints do not run out.
            Site.Outside("_seed/accounts", new { cp_code = cp, quantity = 1000000, branch_code = "B1" });
            return Post("set_erp_printwaybill", "ctid", ctid, "cpcode", cp, "cpname", "圆通速递", "together", together);
        }
        private static string[] Waybills(string tid) { return State("waybills").Children<JProperty>().Where(w => (string)w.Value["trade_order_list"]?[0] == tid).Select(w => w.Name).ToArray(); }

        [Fact]
        public void PrintedWaybillIsIssuedShippedAndRecordedWithTheOrdersOfTheSameSupplier()
        {
            // ctid is urgent; same shares its supplier; other has SupplierId 0 and must be left
            // out of the together print.
            string tid = Trade(print: true), ctid = Cell(tid, tid + "01", "IsUrgency=1"), same = Cell(tid, tid + "02"), other = Cell(tid, tid + "03", "SupplierId=0");
            // With together=1, one waybill is printed for the cells of the trade that share the
            // supplier.
            var r = Print(ctid, together: "1");
            Assert.Equal(1, (int)r["success"]);
            // The message field is itself a JSON string that holds the waybill code.
            var print = JObject.Parse((string)r["message"]);
            string code = (string)print["waybillCode"];
            Assert.Equal(new[] { code }, Waybills(tid));
            var w = State("waybills")[code];
            Assert.Equal("issued", (string)w["status"]);
            Assert.NotNull(w["shipped"]);
            Assert.Equal(new[] { "YTO", code }, new[] { (string)Shipment(tid)["company_code"], (string)Shipment(tid)["out_sid"] });

            // The printed cell is shipped with the code as its OutSid. Its LastBillWaybillCode is
            // cleared to an empty string, and IsUrgency, read back as a short, goes from 1 to 0.
            Assert.Equal(new object[] { 7, code, "", (short)0 }, new[] { Col("OrderState", ctid), Col("OutSid", ctid), Col("LastBillWaybillCode", ctid), Col("IsUrgency", ctid) });
            Assert.NotNull(Col("FinishDeliveryTime", ctid));
            Assert.Equal(1, Count(string.Format("CE_ErpExpressInfo where tid='{0}' and out_sid='{1}' and company_code='YTO' and printUser='{2}' and print_time is not null", ctid, code, name)));
            Assert.Equal(1, Count(string.Format("S_BuChaJia where ctid_='{0}' and dotype='delivery' and outSid='{1}'", tid, code)));
            Assert.Equal(1, Count("CE_ErpTradeLog where ctid_='" + ctid + "' and Content='待发货打单-YTO-" + code + "'"));
            Assert.Equal(new object[] { 7, code }, new[] { Col("OrderState", same), Col("OutSid", same) });
            Assert.Equal(6, Col("OrderState", other));

            // a 丰桥 (SFFQ-LY) waybill ships as SF
            string sfTid = Trade(print: true), sf = Cell(sfTid, sfTid + "01");
            Assert.Equal(1, (int)Print(sf, "SFFQ-LY")["success"]);
            Assert.Equal(new object[] { "SF", 7 }, new[] { (string)Shipment(sfTid)["company_code"], Col("OrderState", sf) });

            // The standard templates that get_stdtemplates returns must include one for YTO.
            Assert.Contains("YTO", JObject.Parse(user.Text("sync.ashx?t=get_stdtemplates")).SelectTokens("$..standard_template_result[*].cp_code").Select(t => (string)t));
        }

        [Fact]
        public void AWaybillWhoseShipmentTaobaoRefusesIsKeptForTheNextPrintAndCanBeCancelled()
        {
            string tid = Trade("WAIT_BUYER_CONFIRM_GOODS", print: true), ctid = Cell(tid, tid + "01");
            Assert.Equal("打单后发货失败", (string)Print(ctid)["message"]);
            string code = Waybills(tid).Single();
            // The cell stays at 6 with an empty OutSid, but keeps the courier and waybill code for
            // the next print.
            Assert.Equal(new object[] { 6, "YTO", code, "" }, new[] { Col("OrderState", ctid), Col("LastBillCpCode", ctid), Col("LastBillWaybillCode", ctid), Col("OutSid", ctid) });
            Assert.Equal(0, Count("CE_ErpExpressInfo where tid='" + ctid + "'"));
            // printed again: the same waybill, no new code
            Assert.Equal("打单后发货失败", (string)Print(ctid)["message"]);
            Assert.Equal(new[] { code }, Waybills(tid));

            user.Text("sync.ashx?t=cancel_print_order", new Dictionary<string, string> { { "ctid", ctid } });
            Assert.Equal("cancelled", (string)State("waybills")[code]["status"]);
        }

        [Fact]
        public void AKeptWaybillPrintedAgainWhenItsTradeIsGoneIsNotShipped()
        {
            string tid = Trade("WAIT_BUYER_CONFIRM_GOODS", print: true), ctid = Cell(tid, tid + "01");
            Assert.Equal("打单后发货失败", (string)Print(ctid)["message"]);
            // With the trade row deleted, the reprint has no trade to ship.
            Site.Exec("delete from CE_ErpTrade where tid='" + tid + "'");
            Assert.Equal("打单后发货失败", (string)Print(ctid)["message"]);
            // The cell is neither shipped nor given an OutSid.
            Assert.Equal(new object[] { 6, "" }, new[] { Col("OrderState", ctid), Col("OutSid", ctid) });
        }

        [Fact]
        public void AnSfOnlyOrderRefusesAnotherCourier()
        {
            // IsSF=1 restricts the cell to SF, so a YTO print is refused before any waybill is
            // issued and the cell stays at 6.
            string tid = Trade(), ctid = Cell(tid, tid + "01", "IsSF=1");
            var r = Print(ctid);
            Assert.Equal("此单标记使用顺丰发货，不能使用其他快递", (string)r["msg"]);
            Assert.Empty(Waybills(tid));
            Assert.Equal(6, Col("OrderState", ctid));
        }

        [Fact]
        public void CainiaoLinkWaybillShipsTheCell()
        {
            // The courier code C+tid is unique to this test, and its account holds five waybills.
            string tid = Trade(), ctid = Cell(tid, tid + "01"), cp = "C" + tid;
            Site.Outside("_seed/accounts", new { cp_code = cp, quantity = 5 });
            Func<string, JToken> print = c => Post("set_erp_printwaybill_cn", "ctid", ctid, "cpcode", c, "cpname", "链路快递", "tempurl", "http://tpl/" + c);
            var r = print(cp);
            Assert.Equal(1, (int)r["success"]);
            string code = (string)JObject.Parse((string)r["message"]).SelectToken("waybillCloudPrintResponseList[0].waybillCode");
            Assert.Equal(new[] { "link", "http://tpl/" + cp }, new[] { (string)State("waybills")[code]["via"], (string)State("waybills")[code]["template_url"] });
            // OutSid is written with a comma before the code.
            Assert.Equal(new object[] { 7, "," + code }, new[] { Col("OrderState", ctid), Col("OutSid", ctid) });
            Assert.Equal(1, Count(string.Format("CE_ErpExpressInfo where tid='{0}' and out_sid='{1}' and company_code='{2}' and printUser='{3}'", ctid, code, cp, name)));

            // A courier code with no seeded account fails with success 0.
            r = print("X" + cp);
            Assert.Equal(0, (int)r["success"]);
        }
    }
}
