/*
 * Integration tests for designer performance figures. Seed builds an organization with two
 * designers, inserts trade cells on past days and today, and writes the snapshot rows a past daily
 * job would have left. Each test then calls sync.ashx and compares the returned or stored figures
 * with hand-counted values. The new_Designer_Rate job has to run before a gather over today,
 * because today's month and week rates read its snapshot. Cells takes its ids from one shared
 * static counter, so every inserted cell gets a fresh tid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Designer performance: the daily snapshot (new_Designer_Rate) and the gather rates, on cells of two designers over a few days.</summary>
    public class DesignerRateTests
    {
        /// <summary>
        /// Seeded from the clock modulo 100000000 so tids from separate runs are unlikely to
        /// collide; every Cells call advances it, and all tests in the class share it.
        /// </summary>
        private static int seq = (int)(DateTime.Now.Ticks % 100000000);
        // past days: Sat 2025-03-01 (the week before), Tue 03-04 and Wed 03-05 (week 03-03..03-09)
        private static readonly DateTime D0 = new DateTime(2025, 3, 1), D1 = new DateTime(2025, 3, 4), D2 = new DateTime(2025, 3, 5), T = DateTime.Today;

        /// <summary>
        /// Ids of the organization and its two designers A and B, and their random names, which the
        /// asserts match against the row names.
        /// </summary>
        private class Team { public int Org, A, B; public string NameA, NameB; }

        /// <summary>
        /// Renders a nullable time as a quoted SQL timestamp literal, or as the bare word null so
        /// an unfinished cell gets a null FinishDesignTime.
        /// </summary>
        private static string Q(DateTime? d) { return d == null ? "null" : "'" + d.Value.ToString("yyyy-MM-dd HH:mm:ss") + "'"; }

        /// <summary>count cells of one designer entering design at wait, in state (the first 'finished' of them in state 5), ctid kind+tid; returns the last tid</summary>
        private static string Cells(int did, string kind, DateTime wait, int state, int pay, DateTime? finish = null, int isRefund = 0, int count = 1, int finished = 0, int isSample = 0)
        {
            // The cells take tids first+1 through first+count; for example seq 500 and count 3
            // give tids 501 to 503 and leave seq at 503.
            int first = seq;
            seq += count;
            // generate_series makes all count rows in one statement; rows with g up to finished
            // get OrderState 5 and the rest keep state, and RefundFee copies the payment only when
            // isRefund is above zero.
            Site.Exec(string.Format("insert into CE_ErpTradeCell(ctid_,tid,DesignUserId,payment,RefundFee,OrderState,IsRefund,IsSample,WaitDesignTime,FinishDesignTime) " +
                "select '{0}'||({1}+g),({1}+g)::text,{2},{3},{4},case when g<={10} then 5 else {5} end,{6},{7},{8},{9} from generate_series(1,{11}) g",
                kind, first, did, pay, isRefund > 0 ? pay : 0, state, isRefund, isSample, Q(wait), Q(finish), finished, count));
            return seq.ToString();
        }

        /// <summary>a snapshot row as new_Designer_Rate writes it at the end of that day</summary>
        private static void Snap(int did, string name, int org, DateTime day, string amount, int all, int fr, int refund, int csplit, string onFr, string onRefund)
        {
            // Every value is written verbatim from the arguments, with Amount and the two on-rates
            // inserted as text.
            Site.Exec(string.Format("insert into Ce_ErpDesignerFinishRateNew(did,name,orgid,ctime,Amount,AllOrder,FinalizationRate,refund,csplitum,onFinalizationRate,onRefund) " +
                "values({0},'{1}',{2},{3},'{4}',{5},{6},{7},{8},'{9}','{10}')", did, name, org, Q(day), amount, all, fr, refund, csplit, onFr, onRefund));
        }

        /// <summary>
        /// Creates an empty organization and returns its new id, so each test works inside its own
        /// org.
        /// </summary>
        private static int Org() { return Site.Id("insert into CE_ErpOrganization(Name) values('perf')"); }

        private static Team Seed()
        {
            // An eight-character random suffix keeps designer names unique across tests, since
            // snapshot and gather rows are matched by name.
            string s = Guid.NewGuid().ToString("N").Substring(0, 8);
            var t = new Team { Org = Org(), NameA = "pa" + s, NameB = "pb" + s };
            // Both designers belong to the new org, which is what the org filter of the gather
            // endpoints selects.
            t.A = Site.User(t.NameA, "Designer", t.Org);
            t.B = Site.User(t.NameB, "Designer", t.Org);
            // past days, with the snapshot rows the job wrote then
            Cells(t.A, "T", D0.AddHours(9), 5, 30, D0.AddHours(10));
            Cells(t.A, "T", D1.AddHours(9), 5, 100, D1.AddHours(11));
            // A single refunded cell, so the returned last tid is that cell's own tid, and the
            // refund record below is keyed on it.
            string refunded = Cells(t.A, "T", D1.AddHours(10), 3, 60, null, 2);
            Site.Exec("insert into CE_ErpTradeRefund(tid,created) values('" + refunded + "'," + Q(D1.AddHours(12)) + ")");
            Cells(t.A, "T", D1.AddHours(10), 5, 20, D1.AddHours(15));
            // A split cell of kind C that waits on D1 and finishes only on the next day, D2.
            Cells(t.A, "C", D1.AddHours(10), 5, 40, D2.AddHours(9));
            Cells(t.A, "T", D2.AddHours(9), 4, 50);
            Cells(t.B, "T", D1.AddHours(9), 5, 80, D1.AddHours(15));
            Snap(t.A, t.NameA, t.Org, D0, "30.00", 1, 1, 0, 0, "1", "0");
            // A's D1 row sums the payments 100, 60, 20 and 40 to 220.00, while AllOrder 3 leaves
            // out the C cell, which csplit counts as 1.
            Snap(t.A, t.NameA, t.Org, D1, "220.00", 3, 2, 1, 1, "0.5", "0.25");
            Snap(t.A, t.NameA, t.Org, D2, "50.00", 1, 0, 0, 0, "0", "0");
            Snap(t.B, t.NameB, t.Org, D1, "80.00", 1, 1, 0, 0, "1", "0");
            // today: A has a finished, a designing, a refunded waiting order, a split order finished today, an after-sale cell
            // and a price-difference cell (IsSample 2, never counted); B one waiting order
            Cells(t.A, "T", T.AddHours(9), 5, 100, T.AddHours(10));
            Cells(t.A, "T", T.AddHours(9), 4, 50);
            // Refunded and still waiting, like the D1 refunded cell, but with no refund record.
            Cells(t.A, "T", T.AddHours(9), 3, 30, null, 2);
            Cells(t.A, "C", T.AddHours(10), 5, 20, T.AddHours(11));
            Cells(t.A, "S_", T.AddHours(10), 4, 10);
            // The 999 payment is absent from A's expected 210.00 for today, which is
            // 100+50+30+20+10.
            Cells(t.A, "T", T.AddHours(10), 5, 999, T.AddHours(11), 0, 1, 0, 2);
            Cells(t.B, "T", T.AddHours(9), 3, 80);
            return t;
        }

        /// <summary>
        /// Posts a form of alternating name and value strings to sync.ashx with the method in t,
        /// and returns the parsed JSON.
        /// </summary>
        private static JToken Sync(Client c, string t, params string[] form) { return c.Post("sync.ashx?t=" + t, form); }

        /// <summary>
        /// The gather_rate calls run as a fresh SysAdmin of the org under test; new_Designer_Rate
        /// and gather_rate2 are called anonymously.
        /// </summary>
        private static Client Login(int org)
        {
            string name = "pl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Site.User(name, "SysAdmin", org);
            return Site.Login(name);
        }

        private static readonly string[] GatherCols = { "DesignerName", "Amount", "AllOrder", "WaitDesign", "Designing", "DesignFinish", "FinalizationRate", "PayPrice", "AvgRate", "AvgWeekRate" };
        /// <summary>
        /// Reads each column as text, so the asserts compare formatted values such as 66.66% and
        /// 210.00 rather than numbers.
        /// </summary>
        private static string[] Gather(JToken row) { return GatherCols.Select(k => (string)row[k]).ToArray(); }

        private static readonly string[] Rate2Cols = { "AllOrder", "FinalizationRate", "onFinalizationRateSum", "toRefundDesign", "refund", "Amount", "sumPlyAmount",
            "WaitDesign", "Designing", "DesignFinish", "designPayment", "refundPayment", "sumNum", "waitSum", "designTime", "onAvgWeekRate", "onAvgRate" };
        /// <summary>
        /// Casts each column to double, so the gather_rate2 figures are compared numerically.
        /// </summary>
        private static double[] Rate2(JToken row) { return Rate2Cols.Select(k => (double)row[k]).ToArray(); }

        private static string Day(DateTime d) { return d.ToString("yyyy-MM-dd"); }

        [Fact]
        public void SnapshotWritesTodaysRowsWithTheirRates()
        {
            var t = Seed();
            Snap(t.A, t.NameA, t.Org, T, "1", 9, 9, 9, 9, "9", "9"); // a stale row of today
            // The job reports success in the type field; the stale all-nines row written just
            // before has to be replaced, not kept beside the new one.
            Assert.Equal("success", (string)Sync(Site.Anonymous(), "new_Designer_Rate")["type"]);

            // Joins each designer's columns with commas and the designers with | in name order, so
            // one assert checks all of today's rows together.
            string row = (string)Site.Scalar(string.Format("select string_agg(concat_ws(',',name,orgid,Amount,AllOrder,FinalizationRate,refund,splitSum,csplitum,afterSaleSum,resolutionSum," +
                "FinalizationRate2,onFinalizationRate,onRefund),'|' order by name) from Ce_ErpDesignerFinishRateNew where did in ({0},{1}) and ctime='{2}'", t.A, t.B, Day(T)));
            // A: 3 orders (1 finished the same day) + 1 split order finished today, 1 refunded: (1+1)/(3+1), 1/(3+1)
            Assert.Equal(string.Join("|", t.NameA + "," + t.Org + ",210.00,3,1,1,1,1,1,1,1,0.5,0.25", t.NameB + "," + t.Org + ",80.00,1,0,0,0,0,0,0,0,0,0"), row);
            Assert.Equal(4L, Site.Scalar("select count(*) from Ce_ErpDesignerFinishRateNew where did=" + t.A)); // the past days kept, the stale row gone
        }

        [Fact]
        public void TodaysGatherComesFromTheProcedure()
        {
            var t = Seed();
            Sync(Site.Anonymous(), "new_Designer_Rate"); // today's snapshot feeds the month and week rates
            // date1 and date2 are both today, so the figures come from the live cells and from the
            // snapshot just written.
            var rows = Sync(Login(t.Org), "get_erp_designer_gather_rate", "org", t.Org.ToString(), "date1", Day(T), "date2", Day(T))["rows"];
            // Percentages are cut to two decimals, not rounded: A's 2 finished of 3 gives 66.66%,
            // and the totals' 2 of 4 gives 50%.
            Assert.Equal(new[] {
                new[] { t.NameA, "210.00", "3", "1", "2", "2", "66.66%", "0", "66.66%", "66.66%" },
                new[] { t.NameB, "80.00", "1", "1", "0", "0", "0%", "0", "0%", "0%" },
                new[] { "合计", "290.00", "4", "2", "2", "2", "50%", "0", "66.66%", "66.66%" } }, rows.Select(Gather));
        }

        [Fact]
        public void PastDaysComeFromTheSnapshotWithMonthAndWeekRates()
        {
            var t = Seed();
            var c = Login(t.Org);
            // The server's row order is not relied on. The rows are sorted with the totals last
            // and A's two days ordered by AllOrder text: 50.00 is D2 and 220.00 is D1. The totals'
            // AvgRate of 86.66% is the mean of the rows' 80, 80 and 100, and 83.33% is the mean of
            // 75, 75 and 100.
            var rows = Sync(c, "get_erp_designer_gather_rate", "org", t.Org.ToString(), "date1", Day(D1), "date2", Day(D2))["rows"];
            // A's month: 4 of 5 finished (D0, D1, D2); week: 3 of 4 (D1, D2)
            Assert.Equal(new[] {
                new[] { t.NameA, "50.00", "1", "0", "1", "0", "0%", "0", "80%", "75%" },
                new[] { t.NameA, "220.00", "3", "1", "0", "3", "100%", "0", "80%", "75%" },
                new[] { t.NameB, "80.00", "1", "0", "0", "1", "100%", "0", "100%", "100%" },
                new[] { "合计", "350.00", "5", "1", "1", "4", "80%", "0", "86.66%", "83.33%" } },
                rows.Select(Gather).OrderBy(r => r[0] == "合计").ThenBy(r => r[0]).ThenBy(r => r[2]));
            // a designer within the org filter
            rows = Sync(c, "get_erp_designer_gather_rate", "org", t.Org.ToString(), "designer", t.NameB, "date1", Day(D1), "date2", Day(D2))["rows"];
            // With the designer filter, only B's row and the totals row come back, although the
            // org also holds A.
            Assert.Equal(new[] { t.NameB, "合计" }, rows.Select(r => (string)r["DesignerName"]));
        }

        [Fact]
        public void Rate2GivesOrgAndDesignerRowsWithTotals()
        {
            var t = Seed();
            var c = Site.Anonymous();
            var rows = Sync(c, "get_erp_designer_gather_rate2", "org", t.Org.ToString(), "date1", Day(D1), "date2", Day(D2))["rows"];
            // Without a designer filter there is one row per designer covering both days, plus the
            // totals row; A's AllOrder of 5 is 4 on D1 plus 1 on D2.
            Assert.Equal(3, rows.Count());
            // the totals' onAvgRate sums the daily rates as they are (A 0.5 and 0, B 1) over the 3 days with orders
            Assert.Equal(new[] {
                new double[] { 5, 2, 40, 12.5, 1, 270, 270, 1, 1, 3, 160, 60, 5, 5, 3, 60, 25 },
                new double[] { 1, 1, 100, 0, 0, 80, 80, 0, 0, 1, 80, 0, 1, 1, 1, 100, 100 },
                new double[] { 6, 3, 50, 6.25, 1, 350, 350, 1, 1, 4, 240, 60, 6, 6, 4, 66.67, 50 } },
                new[] { rows.Single(r => (string)r["name"] == t.NameA), rows.Single(r => (string)r["name"] == t.NameB), rows.Last() }.Select(Rate2));

            // With a designer filter the rows split by day instead: A's D1 row has 4 orders and
            // 220, its D2 row has 1 order and 50, and the totals' onAvgRate of 12.5 is the mean of
            // the two rows' 25 and 0.
            rows = Sync(c, "get_erp_designer_gather_rate2", "org", t.Org.ToString(), "designer", t.NameA, "date1", Day(D1), "date2", Day(D2))["rows"];
            Assert.Equal(new[] {
                new double[] { 4, 2, 50, 25, 1, 220, 220, 1, 0, 3, 160, 60, 4, 4, 2, 75, 25 },
                new double[] { 1, 0, 0, 0, 0, 50, 50, 0, 1, 0, 0, 0, 1, 1, 1, 0, 0 },
                new double[] { 5, 2, 40, 12.5, 1, 270, 270, 1, 1, 3, 160, 60, 5, 5, 3, 60, 12.5 } }, rows.Select(Rate2));
        }

        [Fact]
        public void BonusNeedsBothTheRateAndTheOrderCount()
        {
            int org = Org();
            string s = Guid.NewGuid().ToString("N").Substring(0, 8);
            // orders, finished: 80% of 45; 81.8% of 44 (one order short of 45); 68.6% of 35 (short of 70%); 100% of 24 (short of 25)
            foreach (var d in new[] { new[] { 45, 36 }, new[] { 44, 36 }, new[] { 35, 24 }, new[] { 24, 24 } })
                Cells(Site.User("pr" + d[0] + s, "Designer", org), "T", T.AddHours(9), 3, d[0], null, 0, d[0], d[1]);
            // No date range is posted, and all four designers' cells wait today; each designer
            // gets d[0] cells with the first d[1] of them finished.
            var rows = Sync(Login(org), "get_erp_designer_gather_rate", "org", org.ToString())["rows"];
            // Rates are cut to two decimals: 36 of 44 is 81.818 and shows as 81.81%, 24 of 35
            // shows as 68.57%, and the totals' 120 of 148 shows as 81.08%.
            Assert.Equal(new[] { "80%", "81.81%", "68.57%", "100%", "81.08%" }, rows.Select(r => (string)r["FinalizationRate"]));
            // 80% of 45 orders pays 30, 44 orders at 81.81% pays 20, 68.57% of 35 pays 10, and 24
            // orders pays 0 despite its 100%; the totals row sums these to 60.
            Assert.Equal(new[] { "30", "20", "10", "0", "60" }, rows.Select(r => (string)r["PayPrice"]));
        }

        [Fact]
        public void AnEmptyOrgGivesOnlyTheTotalsRow()
        {
            int org = Org();
            var c = Login(org);
            // An empty org value gives an empty msg rather than an error text.
            Assert.Equal("", (string)Sync(c, "get_erp_designer_gather_rate", "org", "")["msg"]);
            // For an org with no designers, both today and a past day return only a zeroed totals
            // row.
            foreach (string day in new[] { Day(T), Day(D1) })
                Assert.Equal(new[] { new[] { "合计", "0", "0", "0", "0", "0", "0%", "0", "0%", "0%" } },
                    Sync(c, "get_erp_designer_gather_rate", "org", org.ToString(), "date1", day, "date2", day)["rows"].Select(Gather));
            // Single() fails the test unless gather_rate2 returns exactly one row, the totals.
            var total = Sync(c, "get_erp_designer_gather_rate2", "org", org.ToString(), "date1", Day(D1), "date2", Day(D2))["rows"].Single();
            Assert.Equal(new double[] { 0, 0, 0, 0 }, new[] { "AllOrder", "sumPlyAmount", "DesignFinish", "refund" }.Select(k => (double)total[k]));
        }
    }
}
