using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Reflection;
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

        /// <summary>Code called in this process reads web/Web.config (the test assembly's configuration). Mono's System.Web, first
        /// used (e.g. by HttpUtility), puts its own configuration system in place, which does not read it: let it do so now and put ours back.</summary>
        static Site()
        {
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object own = ConfigurationManager.AppSettings == null ? null : system.GetValue(null);
            System.Web.HttpUtility.UrlEncode(" ");
            system.SetValue(null, own);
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
            redis.Value.GetDatabase().StringSet("dl_" + userName, ticket);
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
    }
}
