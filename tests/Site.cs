using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using StackExchange.Redis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The running site, its database and Redis, as the start script serves them.</summary>
    public static class Site
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/";
        public static readonly string OutsideUrl = Environment.GetEnvironmentVariable("OUTSIDE_URL") ?? "http://127.0.0.1:8090/";
        private static readonly string pgPort = Environment.GetEnvironmentVariable("PG_PORT") ?? "55432";
        public static readonly string Db = "Host=127.0.0.1;Port=" + pgPort + ";Database=erp_main;Username=postgres";
        public static readonly string ErpDb = "Host=127.0.0.1;Port=" + pgPort + ";Database=erp_gps;Username=postgres";
        private static readonly Lazy<ConnectionMultiplexer> redis = new Lazy<ConnectionMultiplexer>(() =>
            ConnectionMultiplexer.Connect("127.0.0.1:" + (Environment.GetEnvironmentVariable("REDIS_PORT") ?? "56379")));
        private static readonly HttpClient outside = new HttpClient { BaseAddress = new Uri(OutsideUrl) };

        public static IDatabase Redis { get { return redis.Value.GetDatabase(); } }

        /// <summary>The authorised shop of tests/shops.sql, in place before the site starts: the site reads the shop keys once.</summary>
        public const string Shop = "测试店", ShopSession = "sess-test";

        /// <summary>This process's cache of shop keys emptied, and Redis erp_shpkey: its next use reads the shops table.</summary>
        public static void ReloadShopKeys()
        {
            Redis.KeyDelete("erp_shpkey");
            typeof(SiteCore.taobaoHelper).GetField("_shopKeyDics", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        private static long seq = DateTime.Now.Ticks / 10000 % 1000000000000;

        /// <summary>A number not used before (trade and order numbers).</summary>
        public static string Num() { return (++seq).ToString(); }

        public static JToken State(string kind) { return Outside("_state")[kind]; }

        /// <summary>The last shipment of the trade at the Taobao stand-in.</summary>
        public static JToken Shipment(string tid) { return State("shipments").LastOrDefault(s => (string)s["tid"] == tid); }

        /// <summary>A column of the order cell.</summary>
        public static object Col(string col, string ctid) { return Scalar("select " + col + " from CE_ErpTradeCell where ctid_='" + ctid + "'"); }

        /// <summary>The number of rows of "table where …".</summary>
        public static long Count(string from) { return Convert.ToInt64(Scalar("select count(*) from " + from)); }

        /// <summary>The outside stand-in: GET path, or POST body (JSON text or an object) to it.</summary>
        public static JToken Outside(string path, object body = null)
        {
            string json = body as string ?? (body == null ? null : JToken.FromObject(body).ToString());
            var r = json == null ? outside.GetAsync(path).Result : outside.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return JToken.Parse(r.Content.ReadAsStringAsync().Result);
        }

        static Site()
        {
            // Under Mono the first use of System.Web (HttpUtility, …) swaps in its web configuration system, which outside a web host
            // finds no Web.config: the site's code called in this process keeps reading this process's own (web/Web.config, see Tests.csproj).
            object own = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            System.Web.HttpUtility.UrlEncode("站");
            if (own != null) typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { own });
        }

        public static object Scalar(string sql, string conn = null)
        {
            using (var c = new NpgsqlConnection(conn ?? Db))
            {
                c.Open();
                using (var cmd = new NpgsqlCommand(sql, c)) return cmd.ExecuteScalar();
            }
        }

        public static int Exec(string sql, string conn = null)
        {
            using (var c = new NpgsqlConnection(conn ?? Db))
            {
                c.Open();
                using (var cmd = new NpgsqlCommand(sql, c)) return cmd.ExecuteNonQuery();
            }
        }

        public static int Id(string sql) { return Convert.ToInt32(Scalar(sql + " returning ID")); }

        /// <summary>A user with a post (code) in an org; returns the user's id.</summary>
        public static int User(string userName, string postCode, int orgId = 0)
        {
            int post = Id(string.Format("insert into CE_ErpPost(Name,Code,OrgID) values('{0}','{0}',{1})", postCode, orgId));
            int user = Id(string.Format("insert into CE_ErpUser(UserName,Name) values('{0}','{0}')", userName));
            Exec(string.Format("insert into CE_ErpUserPost(UserID,PostID,OrgID) values({0},{1},{2})", user, post, orgId));
            return user;
        }

        /// <summary>A client logged in as userName: the ticket in Redis dl_user and the login cookie.</summary>
        public static Client Login(string userName)
        {
            string ticket = Guid.NewGuid().ToString("N");
            Redis.StringSet("dl_" + userName, ticket);
            return new Client("User=" + Uri.EscapeDataString(userName) + "&Ticket=" + ticket);
        }

        public static Client Anonymous() { return new Client(null); }
    }

    public class Client
    {
        private readonly HttpClient http;

        public Client(string loginCookie)
        {
            var cookies = new CookieContainer();
            if (loginCookie != null) cookies.Add(new Uri(Site.Url), new Cookie("erp_user", loginCookie));
            http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(Site.Url) };
        }

        public HttpResponseMessage Send(string path, IDictionary<string, string> form = null)
        {
            var task = form == null ? http.GetAsync(path) : http.PostAsync(path, new FormUrlEncodedContent(form));
            return task.Result;
        }

        public string Text(string path, IDictionary<string, string> form = null)
        {
            return Send(path, form).Content.ReadAsStringAsync().Result;
        }

        public JToken Json(string path, IDictionary<string, string> form = null)
        {
            return JToken.Parse(Text(path, form));
        }

        /// <summary>POST of the form kv (name, value, name, value, …), answered in JSON.</summary>
        public JToken Post(string path, params string[] kv)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2) form[kv[i]] = kv[i + 1];
            return Json(path, form);
        }
    }
}
