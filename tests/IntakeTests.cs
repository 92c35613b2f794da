/*
 * Integration tests that feed trade, refund and memo messages to the site and its helper classes,
 * then read the resulting rows straight from PostgreSQL. Each test instance builds a random suffix
 * and inserts its own shop, customer-service user and product keyed by it, so every tid, nick and
 * account a test checks carries that suffix. The shop is also registered through Site.Outside
 * under '_seed/shops' with the session 'sess'+u. Messages arrive in one of two ways: rows are
 * inserted into S_TaoBaoTmc2 and polled until the site's timer has removed them (Drain), or
 * tmcHelper, refundTmcHelper and taobaoHelper methods are called directly. Results are checked as
 * whole rows (Row), counts, or the outgoing calls listed at '_calls'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using SiteCore;
using Xunit;
using static Tests.Site;

namespace Tests
{
    /// <summary>Taobao order intake (TMC queue drained by the site's timer), the refund fetch and tmcHelper's topic handlers.</summary>
    public class IntakeTests
    {
        /// <summary>
        /// Ten hex characters of a fresh GUID. xUnit builds a new instance for each test method, so
        /// each test gets its own suffix.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly string shop, kf, prod;

        public IntakeTests()
        {
            shop = "店" + u;
            kf = "kf" + u;
            prod = "名片" + u;
            // The shop gets SName 'S'+u and AppSecret 'sess'+u, and the user's Account and
            // UserName are kf. The shared 'logo' product is inserted only when no row has that
            // uuid yet, so repeated constructors leave a single one for the first test's C1 cell
            // to point at.
            Site.Exec(string.Format("insert into CE_ErpShop(ShopName,SName,AppSecret,taobao_user_id) values('{0}','S{1}','sess{1}','{1}');" +
                "insert into CE_ErpUser(UserName,Name,Account,Tb) values('{2}','{2}','{2}','旺{1}');" +
                "insert into CE_ErpProduct(uuid) values('{3}');insert into CE_ErpProduct(uuid) select 'logo' where not exists (select 1 from CE_ErpProduct where uuid='logo')",
                shop, u, kf, prod));
            // The session matches the AppSecret inserted above and the posCode in Msg. The refund
            // test later looks for 'SessionKey=sess'+u in the outgoing calls.
            Seed("shops", new { nick = shop, session = "sess" + u });
        }

        /// <summary>
        /// Returns the first row of the query as an object array in column order, or null when
        /// there is none. Callers compare it with Assert.Equal against object arrays, so the
        /// expected values must match the column types exactly: int, long for count(*), decimal for
        /// payment, short for smallint.
        /// </summary>
        private static object[] Row(string sql)
        {
            using (var c = new NpgsqlConnection(Site.Db))
            {
                c.Open();
                using (var r = new NpgsqlCommand(sql, c).ExecuteReader())
                {
                    if (!r.Read()) return null;
                    var v = new object[r.FieldCount];
                    r.GetValues(v);
                    return v;
                }
            }
        }

        /// <summary>
        /// The where clause is pasted into the SQL text as given, so callers quote their own
        /// values.
        /// </summary>
        private static int Id(string table, string where) { return Convert.ToInt32(Site.Scalar("select ID from " + table + " where " + where)); }

        /// <summary>A TMC trade message as the queue holds it: {content:{…, lines:[one line]}}.</summary>
        private string Msg(string tid, string status, string memo, string refund = "NO_REFUND", string standards = "定制款")
        {
            // Timestamps are epoch-millisecond strings, and posCode 'sess'+u ties the message to
            // this instance's shop. openBuyerNick is masked as 'b***'+u, so tests that check a
            // readable buyer nick put it in the seller memo instead. The single line always has
            // num 2 and refOlId 'O'+tid.
            return JsonConvert.SerializeObject(new { content = new {
                refOid = tid, refType = "TB", status, posCode = "sess" + u, flag = 1, totalPrice = "100.00", discountFee = "0", totalFee = "100.00", payment = "100.00",
                orderTime = "1760000000000", payTime = "1760000100000", openSellerNick = shop, openBuyerNick = "b***" + u, openBuyerId = "id" + tid,
                receiverState = "浙江省", receiverCity = "杭州市", receiverTown = "", receiverDistrict = "西湖区", buyerMemo = "", sellerMemo = memo,
                lines = new[] { new { refOlId = "O" + tid, refSkuId = "sku" + u, refSpuId = "spu" + tid, refundStatus = refund, title = "名片定制",
                    standards, picUrl = "", price = "100.00", totalFee = "100.00", num = 2 } } } });
        }

        /// <summary>Puts rows into S_TaoBaoTmc2 (topic, message, …) and waits until the site's timer has taken them.</summary>
        private static void Drain(params string[] rows)
        {
            // Rows must alternate topic and message; an odd count throws IndexOutOfRangeException
            // on the last pair.
            var ids = new List<int>();
            using (var c = new NpgsqlConnection(Site.Db))
            {
                c.Open();
                for (int i = 0; i < rows.Length; i += 2)
                {
                    var cmd = new NpgsqlCommand("insert into S_TaoBaoTmc2(Topic,message) values(@t,@m) returning id", c);
                    cmd.Parameters.AddWithValue("t", rows[i]);
                    cmd.Parameters.AddWithValue("m", rows[i + 1]);
                    // 'returning id' yields the new keys, so the wait below watches only these
                    // rows and not others the timer may be working on.
                    ids.Add(Convert.ToInt32(cmd.ExecuteScalar()));
                }
            }
            // Polls every 500 ms for at most 60 rounds, about 30 seconds, and stops as soon as
            // none of the inserted ids remains. Count takes a 'table where …' fragment.
            for (int i = 0; i < 60 && Count("S_TaoBaoTmc2 where id in (" + string.Join(",", ids) + ")") > 0; i++) Thread.Sleep(500);
            // Fails the test if the timer has not removed every row in time, whether it handled
            // the message or logged it as failed.
            Assert.Equal(0, Count("S_TaoBaoTmc2 where id in (" + string.Join(",", ids) + ")"));
        }

        private static void Seed(string kind, object data)
        {
            // Posts the data to Site.Outside under '_seed/'+kind; the kinds used here are shops,
            // refunds and trades.
            Site.Outside("_seed/" + kind, data);
        }

        private static JArray Calls(string path, string contains)
        {
            // Keeps entries whose path is equal and whose body merely contains the text. Callers
            // therefore end the key with '&' so that a longer value sharing the prefix does not
            // match.
            return new JArray(Site.Outside("_calls").Where(c => (string)c["path"] == path && ((string)c["body"]).Contains(contains)));
        }

        /// <summary>A trade with one order line and its cell (ctid = tid), as the intake leaves it.</summary>
        private string Trade(int cellState = 0)
        {
            // The tid is fixed per instance, so a test can build only one such trade.
            string tid = "T" + u;
            // Payment is 80, the single order's oid is 'O'+tid and the cell's ctid_ equals the
            // tid. The buyer nick '买家'+u is what the memo tests pass back in their messages.
            Site.Exec(string.Format("insert into CE_ErpTrade(tid,status,type,seller_nick,buyer_nick,payment,pay_time,receiver_state) values('{0}','PAID','TB','{1}','买家{2}',80,now(),'浙江省');" +
                "insert into CE_ErpTradeOrder(tid,oid,status) values('{0}','O{0}','PAID');" +
                "insert into CE_ErpTradeCell(ctid_,tid,OrderState,payment,ShopId,pay_time) values('{0}','{0}',{3},80,{4},now())",
                tid, shop, u, cellState, Id("CE_ErpShop", "ShopName='" + shop + "'")));
            return tid;
        }

        /// <summary>Runs a call as if the local clock showed the given hour (time zone changed for the call).</summary>
        private static void AtHour(int hour, Action call)
        {
            // Folds the gap between the wanted hour and the UTC hour into 0..23. Values above 14
            // are then shifted down by 24, which keeps the offset in -9..14. Example: wanted 20 at
            // UTC 3 gives 17, which becomes -7.
            int off = ((hour - DateTime.UtcNow.Hour) % 24 + 24) % 24;
            if (off > 14) off -= 24;
            string tz = Environment.GetEnvironmentVariable("TZ");
            // The sign is inverted because POSIX Etc/GMT names count west as positive: an offset
            // of +5 becomes 'Etc/GMT-5'. An offset of 0 becomes 'Etc/GMT+0'.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (off > 0 ? "-" : "+") + Math.Abs(off));
            // TimeZoneInfo.Local is cached, so the cache is cleared to make the in-process helper
            // calls read the new TZ. The finally block restores the old value, where null removes
            // the variable, and clears the cache again.
            TimeZoneInfo.ClearCachedData();
            try { call(); }
            finally { Environment.SetEnvironmentVariable("TZ", tz); TimeZoneInfo.ClearCachedData(); }
        }

        [Fact]
        public void TmcMessagesBecomeTradesAndCellsThroughTheSiteTimer()
        {
            // tid's memo holds two comma-separated items, and the stock message has no memo but a
            // line standard that starts with '现货'.
            string tid = "A" + u, stock = "B" + u;
            // Both topics are taken. The item payments 30 and 70 add up to the message's totalFee
            // of 100.
            Drain("TradeBuyerPay", Msg(tid, "PAID", "2-logo设计-x-小" + u + "-" + kf + "-30,90x54-500张-" + prod + "-铜版纸-覆膜-" + kf + "-70"),
                "create", Msg(stock, "PAID", "", standards: "现货 红色"));

            Assert.Equal(new object[] { "PAID", "小" + u, shop }, Row("select status,buyer_nick,seller_nick from CE_ErpTrade where tid='" + tid + "'"));
            Assert.Equal(1, Count("CE_ErpTradeOrder where oid='O" + tid + "'"));
            int user = Id("CE_ErpUser", "Account='" + kf + "'");
            // Each memo item becomes a cell 'C<n>_'+tid whose payment is the item's trailing
            // number. The buyer nick comes from the first item, and the second item's size, count,
            // product, material and craft fill their own columns.
            Assert.Equal(new object[] { "C1_" + tid, "logo", user, 30m, "2", 2, "C2+2", "90x54", "500张", "铜版纸", "覆膜", 70m },
                Row("select a.ctid_,(select uuid from CE_ErpProduct where ID=a.ProductId),a.CustomerUserId,a.payment,a.ProductCount,b.OrderState,b.SplitTag,b.ProductSize,b.ProductCount,b.Material,b.Craft,b.payment " +
                    "from CE_ErpTradeCell a join CE_ErpTradeCell b on b.ctid_='C2_" + tid + "' and b.ProductId=" + Id("CE_ErpProduct", "uuid='" + prod + "'") + " where a.ctid_='C1_" + tid + "'"));
            // Exactly two cells exist, so no cell keyed by the bare tid is kept once the memo
            // splits it.
            Assert.Equal(2, Count("CE_ErpTradeCell where tid='" + tid + "'"));
            Assert.Equal(tid, Site.Scalar("select lastTid from CE_ErpCustomer where buyer_nick='小" + u + "' and seller_nick='" + shop + "'"));
            Assert.Contains("spu" + tid, Site.Outside("_state")["forms"]["spu"].ToString());

            // A line standard beginning with '现货' marks the cell as stock: it goes straight to
            // OrderState 6 with the configured sample-order supplier.
            Assert.Equal(new object[] { 6, 1, Convert.ToInt32(webConfig.SampleOrderSupplier) }, Row("select OrderState,IsXianHuo,SupplierId from CE_ErpTradeCell where ctid_='" + stock + "'"));
        }

        [Fact]
        public void ATradeWithoutSellerMemoIsTaken()
        {
            string tid = "M" + u;
            Drain("TradeBuyerPay", Msg(tid, "PAID", null));
            // A null sellerMemo is stored as an empty string, and the trade still gets its single
            // cell.
            Assert.Equal(new object[] { "PAID", "" }, Row("select status,seller_memo from CE_ErpTrade where tid='" + tid + "'"));
            Assert.Equal(1, Count("CE_ErpTradeCell where tid='" + tid + "'"));
        }

        [Fact]
        public void RefundsOfYesterdayAreFetchedForEachShop()
        {
            ReloadShopKeys();
            // The trailing space lets a clock time be appended to form a full timestamp.
            string day = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd ");
            // R2 differs from R1 in status and in a modified time of now. The test expects only R1
            // to be stored.
            Seed("refunds", new[] {
                new { refund_id = "R1" + u, tid = "T" + u, oid = "O" + u, seller_nick = shop, buyer_nick = "买家", status = "SUCCESS", refund_fee = "12.50", payment = "50.00",
                    total_fee = "50.00", reason = "不想要了", desc = "拍错", created = day + "10:00:00", modified = day + "12:00:00" },
                new { refund_id = "R2" + u, tid = "T" + u, oid = "O" + u, seller_nick = shop, buyer_nick = "买家", status = "WAIT_SELLER_AGREE", refund_fee = "1", payment = "50.00",
                    total_fee = "50.00", reason = "", desc = "", created = day + "10:00:00", modified = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } });

            taobaoHelper.GetAndHandleRefunds();

            Assert.Equal(new object[] { "T" + u, "SUCCESS", "12.50", "不想要了", "拍错", shop, 1 },
                Row("select tid,status,refund_fee,reason,refundDesc,seller_nick,RefundState from CE_ErpTradeRefund where refund_id='R1" + u + "'"));
            Assert.Equal(0, Count("CE_ErpTradeRefund where refund_id='R2" + u + "'"));
            Assert.NotEmpty(Calls("/taobaoapi", "SessionKey=sess" + u + "&"));
        }

        [Fact]
        public void ARefusedRefundFetchIsLogged()
        {
            // No session is seeded for this shop's AppSecret, so the fetch for it is expected to
            // fail and log one S_Log entry that names the shop.
            Site.Exec("insert into CE_ErpShop(ShopName,AppSecret,taobao_user_id) values('拒" + u + "','gone" + u + "','x')");
            ReloadShopKeys();
            taobaoHelper.GetAndHandleRefunds();
            Assert.Equal(1, Count("S_Log where LogContent like '%拒" + u + "%'"));
        }

        [Fact]
        public void ARefundMessageWithANewStatusIsStoredOnce()
        {
            string tid = Trade();
            // Builds a refund message for the trade's single order, with refund id 'R'+tid and the
            // given status on both the refund and its line.
            Func<string, string> msg = status => JsonConvert.SerializeObject(new { content = new { refOid = tid, refAid = "R" + tid, status, refundFee = "10", totalFee = "80",
                reason = "", desc = "", lines = new[] { new { refOlId = "O" + tid, refundStatus = status } } } });
            refundTmcHelper.Api_TmcRefundMsg(msg("WAIT_SELLER_AGREE"));
            // The last two messages are identical. The refund ends at SUCCESS while only one
            // status-update log entry exists, so repeating the stored status adds none.
            refundTmcHelper.Api_TmcRefundMsg(msg("SUCCESS"));
            refundTmcHelper.Api_TmcRefundMsg(msg("SUCCESS"));
            Assert.Equal("SUCCESS", Site.Scalar("select status from CE_ErpTradeRefund where refund_id='R" + tid + "'"));
            Assert.Equal(1, Count("CE_ErpTradeLog where ctid_='" + tid + "' and Content like '更新退款状态%'"));
        }

        [Fact]
        public void BuyerPayFetchesTheTradeAndReplaysItsHeldRefund()
        {
            ReloadShopKeys();
            string tid = "P" + u, tid2 = "Q" + u;
            // The order's sku text marks it as stock and carries a pending refund status. Both
            // show up later in the cell's memo and the order row.
            var order = new { oid = "O" + tid, num = 1, price = "50.00", payment = "50.00", title = "名片", sku_id = "s1", sku_properties_name = "颜色:现货", status = "WAIT_SELLER_SEND_GOODS", refund_status = "WAIT_SELLER_AGREE" };
            Seed("trades", new[] {
                new { tid, seller_nick = shop, buyer_nick = "买家" + u, status = "WAIT_SELLER_SEND_GOODS", type = "fixed", num = 1, price = "50.00", payment = "50.00", total_fee = "50.00",
                    created = "2026-01-05 10:00:00", pay_time = "2026-01-05 10:01:00", receiver_state = "浙江省", receiver_city = "杭州市", receiver_address = "文一路", seller_memo = "",
                    orders = new { order = new[] { order } } },
                new { tid = tid2, seller_nick = shop, buyer_nick = "b***", status = "WAIT_SELLER_SEND_GOODS", type = "fixed", num = 1, price = "50.00", payment = "50.00", total_fee = "50.00",
                    created = "2026-01-05 10:00:00", pay_time = "2026-01-05 10:01:00", receiver_state = "浙江省", receiver_city = "杭州市", receiver_address = "文一路",
                    seller_memo = "90x54-500张-" + prod + "-铜版纸-覆膜-昵" + u + "-" + kf, orders = new { order = new[] { new { oid = "O" + tid2, num = 1, price = "50.00", payment = "50.00",
                        title = "名片", sku_id = "s2", sku_properties_name = "定制", status = "WAIT_SELLER_SEND_GOODS", refund_status = "NO_REFUND" } } } } });
            // Stores a refund message for tid in CE_ErpSpecialRefund, shaped like the ones
            // refundTmcHelper takes. The buyer-pay handling is expected to replay it and set
            // whethernotify to 1.
            Site.Exec("insert into CE_ErpSpecialRefund(refoid,refxml) values('" + tid + "','" + JsonConvert.SerializeObject(new { content = new {
                refOid = tid, refAid = "R" + tid, status = "WAIT_SELLER_AGREE", refundFee = "10", totalFee = "50", reason = "买错了", desc = "", lines = new[] { new { refOlId = "O" + tid, refundStatus = "WAIT_SELLER_AGREE" } } } }) + "')");

            // Only tid and seller_nick are passed, so the stored status, payment 50 and the
            // order's refund status can only come from the seeded trade.
            tmcHelper.erp_TradeBuyerPay(JsonConvert.SerializeObject(new { tid, seller_nick = shop }));

            Assert.Equal(new object[] { "WAIT_SELLER_SEND_GOODS", 50m, DBNull.Value }, Row("select status,payment,end_time from CE_ErpTrade where tid='" + tid + "'"));
            // A stock order skips the memo parsing. Its memo is built from the tid, '现货', the sku
            // properties and the shop name, and its cell waits at OrderState 5.
            Assert.Equal(new object[] { 5, "(" + tid + ")现货-颜色:现货-" + shop }, Row("select OrderState,seller_memo from CE_ErpTradeCell where ctid_='" + tid + "'"));
            Assert.Equal(new object[] { "WAIT_SELLER_AGREE" }, Row("select refund_status from CE_ErpTradeOrder where oid='O" + tid + "'"));
            Assert.Equal(1, Count("CE_ErpCustomer where buyer_nick='买家" + u + "'"));
            Assert.Equal(new object[] { "WAIT_SELLER_AGREE", "10" }, Row("select status,refund_fee from CE_ErpTradeRefund where refund_id='R" + tid + "'"));
            Assert.Equal(1, Site.Scalar("select whethernotify from CE_ErpSpecialRefund where refoid='" + tid + "'"));
            Assert.Single(Calls("/api/originalOrder/refundOrder", "orderNumber=" + tid + "&actionName=refundIng"));

            // The content carries only refOid. The seeded trade tid2 has a masked buyer nick, so
            // the stored nick '昵'+u comes from the memo, and posCode is the shop's session.
            tmcHelper.API_Tmc_TradeBuyerPay(JsonConvert.SerializeObject(new { content = new { refOid = tid2 } }));

            Assert.Equal(new object[] { "PAID", "昵" + u, "sess" + u }, Row("select status,buyer_nick,posCode from CE_ErpTrade where tid='" + tid2 + "'"));
            Assert.Equal(new object[] { Id("CE_ErpProduct", "uuid='" + prod + "'"), Id("CE_ErpUser", "Account='" + kf + "'"), "铜版纸", 2 },
                Row("select ProductId,CustomerUserId,Material,OrderState from CE_ErpTradeCell where ctid_='" + tid2 + "'"));
        }

        [Fact]
        public void MemoChangesRebuildTheCells()
        {
            string tid = Trade();
            tmcHelper.erp_TradeMemoModified(JsonConvert.SerializeObject(new { tid, seller_memo = "90x54-500张-" + prod + "-铜版纸-覆膜-" + kf, buyer_nick = "买家" + u }));
            // The rebuilt memo reads: tid in parentheses, size, count, then product, material and
            // craft run together. After that come the shop's SName, the buyer nick, the receiver
            // state and the user's Tb.
            Assert.Equal(new object[] { "(" + tid + ")-90x54-500张-" + prod + "铜版纸覆膜-S" + u + "-买家" + u + "-浙江省-旺" + u, Id("CE_ErpUser", "Account='" + kf + "'"), 2 },
                Row("select seller_memo,CustomerUserId,OrderState from CE_ErpTradeCell where ctid_='" + tid + "'"));

            tmcHelper.API_Tmc_TradeMemoModified(JsonConvert.SerializeObject(new { content = new { refOid = tid,
                sellerMemo = "90x54-500张-" + prod + "-铜版纸-覆膜-" + kf + "-60,60x90-200张-" + prod + "-铜版纸-覆膜-" + kf + "-20" } }));
            // Two memo items replace the single cell with C1_/C2_ cells whose payments 60 and 20
            // add up to the trade payment of 80.
            Assert.Equal(new object[] { 60m, 20m }, Row("select a.payment,b.payment from CE_ErpTradeCell a, CE_ErpTradeCell b where a.ctid_='C1_" + tid + "' and b.ctid_='C2_" + tid + "'"));
            Assert.Equal(0, Count("CE_ErpTradeCell where ctid_='" + tid + "'"));
        }

        [Fact]
        public void BundledMemoItemsKeepTheirOwnMaterialAndCraft()
        {
            string tid = Trade();
            tmcHelper.erp_TradeMemoModified(JsonConvert.SerializeObject(new { tid, buyer_nick = "买家" + u,
                seller_memo = "90x54-500张-" + prod + "-铜版纸-覆膜-" + kf + "-合包,60x90-200张-" + prod + "-哑粉纸-UV-" + kf + "-合包" }));
            // Items ending in '合包' stay in one cell keyed by the tid, and each field lists the
            // items' values comma-joined in memo order.
            Assert.Equal(new object[] { "90x54,60x90", "500张,200张", "铜版纸,哑粉纸", "覆膜,UV" },
                Row("select ProductSize,ProductCount,Material,Craft from CE_ErpTradeCell where ctid_='" + tid + "'"));
        }

        [Fact]
        public void SplitPricesWithTheCurrencySuffixAddUpToThePayment()
        {
            string tid = Trade();
            tmcHelper.erp_TradeMemoModified(JsonConvert.SerializeObject(new { tid, buyer_nick = "买家" + u,
                seller_memo = "2-logo设计-x-" + kf + "-10元,90x54-500张-" + prod + "-铜版纸-覆膜-" + kf + "-70" }));
            // '10元' is read as 10 (10 + 70 = 80), and neither of the two cells is left at
            // OrderState 0.
            Assert.Equal(new object[] { 10m, 2L, 0L }, Row("select sum(payment) filter (where ctid_='C1_" + tid + "'),count(*),count(*) filter (where OrderState=0) from CE_ErpTradeCell where tid='" + tid + "'"));

            tmcHelper.erp_TradeMemoModified(JsonConvert.SerializeObject(new { tid, buyer_nick = "买家" + u,
                seller_memo = "礼物-" + kf + "-5元,90x54-500张-" + prod + "-铜版纸-覆膜-" + kf + "-75" }));
            // A memo with only a name and a user still yields a priced cell; the old C1_/C2_ cells
            // are replaced, so the count stays 2.
            Assert.Equal(new object[] { 5m, 2L, 0L }, Row("select sum(payment) filter (where ctid_='C1_" + tid + "'),count(*),count(*) filter (where OrderState=0) from CE_ErpTradeCell where tid='" + tid + "'"));
        }

        [Fact]
        public void ShippedSucceededRefundedAndClosedMessagesSetTheStates()
        {
            string tid = Trade(3), oid = "O" + tid;
            // One trade, one order and one cell give a single joined row. A null cell status joins
            // as an empty string, which is the trailing '|'.
            Func<string> state = () => string.Join("|", Row("select t.status,o.status,c.OrderState,c.IsRefund,c.status from CE_ErpTrade t join CE_ErpTradeOrder o on o.tid=t.tid " +
                "join CE_ErpTradeCell c on c.tid=t.tid where t.tid='" + tid + "'"));

            tmcHelper.erp_TradeSellerShip(JsonConvert.SerializeObject(new { status = "WAIT_BUYER_CONFIRM_GOODS", tid }));
            Assert.Equal("WAIT_BUYER_CONFIRM_GOODS|WAIT_BUYER_CONFIRM_GOODS|3|0|", state());
            tmcHelper.erp_TradeSuccess(JsonConvert.SerializeObject(new { status = "TRADE_FINISHED", tid, oid }));
            Assert.Equal("TRADE_FINISHED|TRADE_FINISHED|8|0|", state());
            tmcHelper.erp_TradePartlyRefund(JsonConvert.SerializeObject(new { status = "TRADE_CLOSED", tid, oid }));
            // A partial refund that closes the trade sets the cell to state 9, flags it refunded
            // and writes one confirmation log.
            Assert.Equal("TRADE_CLOSED|TRADE_CLOSED|9|1|", state());
            Assert.Equal(1, Count("CE_ErpTradeLog where ctid_='" + tid + "' and Content='客户申请退款，已确认'"));
            tmcHelper.erp_CloseTrade(JsonConvert.SerializeObject(new { status = "TRADE_CLOSED_BY_TAOBAO", tid, oid }));
            Assert.Equal("TRADE_CLOSED_BY_TAOBAO|TRADE_CLOSED_BY_TAOBAO|9|1|", state());
        }

        [Fact]
        public void NewOrdersAreDispatchedToTheLeastLoadedDesignerInWorkingHours()
        {
            string tid = Trade(2);
            int shop2 = Site.Id("insert into CE_ErpShop(ShopName,UserID) values('店2" + u + "',241)"), product = Id("CE_ErpProduct", "uuid='" + prod + "'");
            int shop1 = Id("CE_ErpShop", "ShopName='" + shop + "'"), d1 = Site.User("设" + u + "a", "Designer"), d2 = Site.User("设" + u + "b", "Designer");
            // Both designers may handle both shops and the product. The X rows are cells already
            // in their hands, with different states and wait times. C2_ belongs to the shop of
            // user 241 and is flagged as an old customer.
            Site.Exec(string.Format("update CE_ErpUser set pemShop='{0},{1}',pemDesign='{2}' where ID in ({3},{4});" +
                "update CE_ErpTradeCell set ProductId={2} where ctid_='{5}';" +
                "insert into CE_ErpTradeCell(ctid_,tid,OrderState,ProductId,ShopId,payment,IsOldCustomer,pay_time) values('C2_{5}','{5}',2,{2},{1},10,1,now());" +
                "insert into CE_ErpTradeCell(ctid_,tid,OrderState,DesignUserId,WaitDesignTime) values('X1{5}','X',4,{3},now()-interval '2 days'),('X2{5}','X',5,{4},now())",
                shop1, shop2, product, d1, d2, tid));

            // 20:00 falls outside working hours, so both cells stay undispatched.
            AtHour(20, () => tmcHelper.autoCell(tid));
            Assert.Equal(2, Count("CE_ErpTradeCell where tid='" + tid + "' and OrderState=2 and DesignUserId=0"));

            AtHour(10, () => tmcHelper.autoCell(tid));
            // orders in hand: d1 has one, d2 none; the old-customer shop of user 241 counts today's orders: d2 had one today
            Assert.Equal(new object[] { d2, 3 }, Row("select DesignUserId,OrderState from CE_ErpTradeCell where ctid_='" + tid + "'"));
            Assert.Equal(new object[] { d1, 3 }, Row("select DesignUserId,OrderState from CE_ErpTradeCell where ctid_='C2_" + tid + "'"));
        }

        [Fact]
        public void RepeatedMessageUpdatesTheTradeAndTellsTheDesignSystem()
        {
            // Both messages carry the same two-item memo, 60 + 40 = 100, so the close message
            // updates the existing trade rather than adding cells.
            string tid = "A" + u, memo = "90x54-500张-" + prod + "-铜版纸-覆膜-小" + u + "-" + kf + "-60,60x90-200张-" + prod + "-铜版纸-覆膜-" + kf + "-40";
            Drain("TradeBuyerPay", Msg(tid, "PAID", memo));
            Drain("TradeClose", Msg(tid, "CLOSE", memo, "REFUNDED"));

            Assert.Equal(new object[] { "CLOSE", 1L }, Row("select max(status),count(*) from CE_ErpTrade where tid='" + tid + "'"));
            Assert.Equal(new object[] { "REFUNDED", 1L }, Row("select max(refund_status),count(*) from CE_ErpTradeOrder where tid='" + tid + "'"));
            // Both cells are kept, and IsRefund sums to 4, which means 2 on each cell.
            Assert.Equal(new object[] { 2L, 4L }, Row("select count(*),sum(IsRefund) from CE_ErpTradeCell where tid='" + tid + "'"));
            Assert.Equal(1, Count("CE_ErpTradeRefund where tid='" + tid + "' and status='REFUNDED'"));
            Assert.Equal(1, Count("S_BuChaJia where ctid_='" + tid + "' and dotype='updatestate_close'"));
            // The design system is told exactly once to close the design and once that the refund
            // is done.
            Assert.Single(Calls("/api/originalOrder/workCore", "orderNumber=" + tid + "&actionName=closeDesign"));
            Assert.Single(Calls("/api/originalOrder/refundOrder", "orderNumber=" + tid + "&actionName=refundEd"));
        }

        [Fact]
        public void DeletedAndUnpaidMessagesAreIgnored()
        {
            // None of these topics creates a trade, yet Drain still requires each row to be
            // consumed.
            Drain("TradeDelete", Msg("D" + u, "DELETED", ""), "TradeCreate", Msg("U" + u, "UNPAID", ""), "create", Msg("V" + u, "UNPAID", ""));
            Assert.Equal(0, Count("CE_ErpTrade where tid in ('D" + u + "','U" + u + "','V" + u + "')"));
        }

        [Fact]
        public void AFailedRowIsLoggedAndRemoved()
        {
            // The JSON is cut off after 'lines', so parsing fails. The failure is logged as the
            // raw message followed by '------', and the row is still removed.
            string broken = "{\"content\":{\"refOid\":\"F" + u + "\",\"lines\":";
            Drain("create", broken);
            Assert.Equal(1, Count("S_Log where LogContent like '" + broken + "------%'"));
            Assert.Equal(0, Count("CE_ErpTrade where tid='F" + u + "'"));
        }
    }
}
