/*
 * Integration tests for the sync2.ashx production dashboard on the ERP database. Each test inserts
 * its own sites, production tasks and truck GPS points under random ids, calls one method
 * anonymously, and checks the JSON and any state rows written. Sites and GPS points share the
 * plant's longitude and differ only in latitude, so distance from the plant follows from the
 * latitude offset alone. get_fastprod is checked for progress, arrival and return writes, and for
 * sites without a customer record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>sync2.ashx: the production GPS dashboard on the ERP database.</summary>
    public class GpsTests
    {
        /// <summary>
        /// Every coordinate below is an offset added to these values; 0.09 degrees of latitude is
        /// about 10 km, since one degree is about 111 km.
        /// </summary>
        private const double PlantLat = 25.135471, Lng = 117.07548; // the plant sync2 measures from; sites and trucks here lie due north of it

        private static string Uid() { return Guid.NewGuid().ToString("N").Substring(0, 10); }
        /// <summary>
        /// Runs a statement on the ERP database and returns its first value, which is how the
        /// inserts get their ids back through returning.
        /// </summary>
        private static object Q(string sql) { return Site.Scalar(sql, Site.ErpDb); }
        /// <summary>
        /// Posts without a login; form may be null for methods that take no parameters.
        /// </summary>
        private static JToken Call(string method, Dictionary<string, string> form = null) { return Site.Anonymous().Json("sync2.ashx?t=" + method, form); }

        /// <summary>
        /// Inserts a customer site at the plant's longitude, north degrees up, with mileage fixed
        /// at 10; FormattableString.Invariant keeps the decimal point a dot whatever the machine's
        /// culture.
        /// </summary>
        private static int SiteAt(string name, string customer, double north, int siteid = 0)
        {
            return Convert.ToInt32(Q(FormattableString.Invariant($"insert into c_cust(siteid,sitename,customername,sitemileage,lng,lat) values({siteid},'{name}','{customer}',10,'{Lng}','{PlantLat + north}') returning id")));
        }

        /// <summary>A truck's task at the site, finished doneAgo minutes ago, and its GPS points: (degrees north of the plant, minutes ago) pairs.</summary>
        private static int Truck(string site, string code, int doneAgo, params double[] points)
        {
            // The task is dated now and completed doneAgo minutes ago; its truck code ties it to
            // the GPS rows below.
            int id = Convert.ToInt32(Q($"insert into c_prod(sitename,project,cgrade,truckcode,total,pdate,completetime) values('{site}','一期','C30','{code}',30,now(),now()-interval '{doneAgo} minutes') returning autoid"));
            // points is read in pairs of offset and minutes ago, so it needs an even length; the
            // plate number is the truck code with 号 appended.
            for (int i = 0; i < points.Length; i += 2)
                Q(FormattableString.Invariant($"insert into c_cargps(PlateNum,Latitude,Longitude,gpstime) values('{code}号',{PlantLat + points[i]},{Lng},now()-interval '{points[i + 1]} minutes')"));
            return id;
        }

        [Fact]
        public void ProdAnswersTheCachedJson()
        {
            // The cached row is overwritten, or inserted when the table is empty, so the test does
            // not depend on what earlier runs left there.
            Q("update c_json set con='{\"site\":\"一号§工地\"}', uptime='2024-05-01 08:09:10'; insert into c_json(con,uptime) select '{\"site\":\"一号§工地\"}','2024-05-01 08:09:10' where not exists (select 1 from c_json)");
            var r = Call("get_prod");
            // The § stored in the cached text comes back as an apostrophe.
            Assert.Equal("一号'工地", (string)r["result"][0]["site"]);
            // The update time comes back with a two-digit year.
            Assert.Equal("24-05-01 08:09:10", (string)r["date"]);
        }

        [Fact]
        public void FastProdComputesProgressAndWritesArrivalAndReturn()
        {
            string site = "工地" + Uid(), c = Uid();
            SiteAt(site, "客户", 0.09); // about 10 km north of the plant, mileage 10 km
            // Half of 0.09 degrees puts the truck about 5 km into the 10 km trip, which shows as
            // progress 5.
            Truck(site, c + "1", 10, 0.045, 0);                      // half way out
            int near = Truck(site, c + "2", 10, 0.088, 0);           // within 500 m of the site's mileage: arrives
            int known = Truck(site, c + "3", 10, 0.088, 0);          // the same, with a state row not yet arrived
            int back = Truck(site, c + "4", 120, 0.09, 90, 0.0, 50); // at the site 90 minutes ago, back at the plant 50 minutes ago
            // A state row with isarrive 0 already exists for this task, so the call has to update
            // it rather than only insert.
            Q("insert into c_prodstate(prodid,isarrive) values(" + known + ",0)");

            // cnum carries the truck code, so dropping its first ten characters, the Uid, leaves
            // the suffix digit as the key; each value joins pg and to.
            Func<Dictionary<string, string>> trucks = () => Call("get_fastprod")["result"].Single(x => (string)x["sitename"] == site)["data"]
                .ToDictionary(d => ((string)d["cnum"]).Substring(10), d => (string)d["pg"] + "/" + (string)d["to"]);
            // Truck 4, which got back 50 minutes ago, is not listed among the site's trucks.
            Assert.Equal(new Dictionary<string, string> { ["1"] = "5/1", ["2"] = "10/1", ["3"] = "10/1" }, trucks());
            // After the first call, both the newly written state row and the existing one hold
            // isarrive 1.
            Assert.Equal("1,1", Q("select string_agg(isarrive::text, ',' order by prodid) from c_prodstate where prodid in (" + near + "," + known + ")"));
            // The arrival and return times come from the GPS timestamps and are checked to within
            // a minute of 90 and 50 minutes ago.
            Assert.Equal(1L, Q("select count(*) from c_prodstate where prodid=" + back + " and isarrive=1 and isback=1"
                + " and arrivetime between now()-interval '91 minutes' and now()-interval '89 minutes' and backtime between now()-interval '51 minutes' and now()-interval '49 minutes'"));

            // once arrived, progress counts back from the site
            Assert.Equal("0/0", trucks()["2"]);
        }

        [Fact]
        public void FastProdGivesASiteWithoutCustomerRecordNoOtherSitesData()
        {
            string c = Uid();
            // Each round adds a recorded site with one truck, plus a truck for a same-numbered
            // site that has no customer record.
            for (int i = 0; i < 4; i++)
            {
                SiteAt("有档" + c + i, "客户", 0.09);
                Truck("有档" + c + i, c + "A" + i, 10);
                Truck("无档" + c + i, c + "B" + i, 10);
            }
            var bare = Call("get_fastprod")["result"].Where(x => ((string)x["sitename"]).StartsWith("无档" + c));
            // Each site without a record gets mileage 0 and an empty position and id, rather than
            // values from a recorded site.
            Assert.Equal(new[] { "0||", "0||", "0||", "0||" }, bare.Select(x => (string)x["sitemileage"] + "|" + (string)x["lnglat"] + "|" + (string)x["id"]));
        }

        [Fact]
        public void FastProdKeepsQuotesAndBackslashesInSiteNameAndAddress()
        {
            // The double quotes in the name, and the single backslash in the address below, must
            // reach the JSON unchanged.
            string site = "工地\"" + Uid() + "\"";
            Q("update c_cust set siteaddress='路\\1号' where id=" + SiteAt(site, "客户", 0.09));
            Truck(site, Uid(), 10);
            Assert.Equal("路\\1号", (string)Call("get_fastprod")["result"].Single(x => (string)x["sitename"] == site)["address"]);
        }

        [Fact]
        public void CustPagesTheSitesMatchingTheKey()
        {
            string key = Uid();
            // The key matches the first site's customer exactly, the second's customer as a suffix
            // and the third's site name as a prefix; the fourth site matches nothing.
            SiteAt("甲", key, 0.01, 101); SiteAt("乙", "客户" + key, 0.01, 103); SiteAt(key + "工地", "丙", 0.01, 102); SiteAt("丁", "其他", 0.01, 104);
            var r = Call("get_cust", new Dictionary<string, string> { ["key"] = key, ["rows"] = "2", ["page"] = "1" });
            Assert.Equal(3, (int)r["total"]);
            // With a page size of 2, page one holds siteids 103 and 102, so the matches come back
            // in descending siteid order and 101 falls to page two.
            Assert.Equal(new[] { 103, 102 }, r["rows"].Select(x => (int)x["siteid"]));
        }

        [Fact]
        public void SavedSitePositionIsConvertedToBaidu()
        {
            int id = SiteAt("工地" + Uid(), "客户", 0);
            // lnglat is sent as 0,0 while tenlnglat carries the real point, and the stored lng and
            // lat come from converting tenlnglat.
            var form = new Dictionary<string, string> { ["cid"] = id.ToString(), ["lnglat"] = "0,0", ["tenlnglat"] = "116.404,39.915", ["address"] = "北京东城", ["mileage"] = "12.5" };
            Assert.Equal("success", (string)Call("save_siteposition", form)["type"]);
            var row = ((string)Q("select lng || ',' || lat || ',' || tenlng || ',' || tenlat || ',' || siteaddress || ',' || sitemileage from c_cust where id=" + id)).Split(',');
            // The converted values are compared to nine decimal places, while tenlng and tenlat
            // keep the submitted text and the mileage is stored as 12.50.
            Assert.Equal(116.41036949371029, double.Parse(row[0], CultureInfo.InvariantCulture), 9);
            Assert.Equal(39.92133699351022, double.Parse(row[1], CultureInfo.InvariantCulture), 9);
            Assert.Equal(new[] { "116.404", "39.915", "北京东城", "12.50" }, row.Skip(2));
        }
    }
}
