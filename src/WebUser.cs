/*
 * Resolves the logged-in user on each request. The cookie's user name and ticket must match the
 * ticket stored in Redis; only then is the user taken from cache or loaded with its post. Because
 * the Redis check runs before the cache lookup, replacing or deleting the stored ticket logs the
 * user out at once, even while a cached entry remains.
 */
using System;
using System.Collections;
using System.Web;
using BizCom;

namespace SiteCore
{
    /// <summary>
    /// 当前登录用户: 登录 cookie (User, Ticket) 与 redis dl_用户名 中的票据一致时有效
    /// </summary>
    public class WebUser
    {
        private const string CachePrefix = "webuser_";

        public int UserID { get; set; }
        public string UserName { get; set; }
        public CeErpUser User { get; set; }
        public CeErpUserPost UserPost { get; set; }

        public static WebUser GetUser()
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[webConfig.CookieName];
            if (cookie == null) return null;
            string userName = HttpUtility.UrlDecode(cookie["User"] ?? "");
            string ticket = cookie["Ticket"];
            if (userName == "" || string.IsNullOrEmpty(ticket)) return null;
            // The values are compared as raw strings, so the stored value must be the bare ticket.
            if (SiteCore.Redis.erpRedis.RedisHelper.StringGet("dl_" + userName) != ticket) return null;
            WebUser user = HttpRuntime.Cache[CachePrefix + userName] as WebUser;
            if (user != null) return user;
            CeErpUser u = CeErpUser.GetByUserName(userName);
            if (u == null) return null;
            user = new WebUser { UserID = u.ID, UserName = u.UserName, User = u, UserPost = CeErpUserPost.GetByUserId(u.ID) };
            // Cached for a fixed 30 minutes; changes to the user or post appear after that unless
            // RemoveUserCache is called.
            HttpRuntime.Cache.Insert(CachePrefix + userName, user, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration);
            return user;
        }

        public static void RemoveUserCache(string userName)
        {
            HttpRuntime.Cache.Remove(CachePrefix + userName);
        }

        /// <summary>
        /// 权限变更后清除已缓存的用户(含其权限列表)
        /// </summary>
        public static void RemovePermissionCache(string id)
        {
            // Removes every cached user, not only one, so each is reloaded on its next request.
            foreach (DictionaryEntry e in HttpRuntime.Cache)
                if (e.Key.ToString().StartsWith(CachePrefix)) HttpRuntime.Cache.Remove(e.Key.ToString());
        }
    }
}
