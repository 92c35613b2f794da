/*
 * Wraps one lazily created, shared Redis connection; typed values are stored as JSON.
 */
using System;
using System.Configuration;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace SiteCore.Redis.erpRedis
{
    /// <summary>
    /// ERP redis (连接串 appSettings RedisConn)
    /// </summary>
    public static class RedisHelper
    {
        /// <summary>
        /// The first access opens the connection, and Lazy lets only one thread do so.
        /// </summary>
        private static readonly Lazy<ConnectionMultiplexer> conn = new Lazy<ConnectionMultiplexer>(
            () => ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["RedisConn"]));

        private static IDatabase Db
        {
            get { return conn.Value.GetDatabase(); }
        }

        public static string StringGet(string key)
        {
            // A missing key gives null. A value written through StringSet<T> comes back as JSON
            // text, with quotes around a string.
            return Db.StringGet(key);
        }

        public static T StringGet<T>(string key)
        {
            string v = Db.StringGet(key);
            // A missing key gives default(T), for example 0 for int.
            return v == null ? default(T) : JsonConvert.DeserializeObject<T>(v);
        }

        public static bool KeyDelete(string key)
        {
            return Db.KeyDelete(key);
        }

        public static bool StringSet<T>(string key, T value, TimeSpan? expiry = null)
        {
            return Db.StringSet(key, JsonConvert.SerializeObject(value), expiry);
        }
    }
}
