/*
 * Reads and writes this site's HTTP cookies through HttpContext.Current, so every method needs a
 * live request. CookieLogin creates the login cookie, named by webConfig.CookieName and scoped to
 * webConfig.SiteDomain. CookieLogout expires that cookie with the same path and domain. A separate
 * one-day browsing cookie holds many key/value pairs, while SetCookie, GetCookie and DelCookie
 * handle one plain value per cookie name.
 */
using System;
using System.Web;

namespace SiteCore
{
    public class WebCookie
    {
        /// <summary>
        /// 浏览记录cookie
        /// </summary>
        private const string ViewCookieName = "ViewCookie";
        /// <summary>
        /// Cookie登陆
        /// </summary>
        public static void CookieLogin(string username, string ticket, int expiresDay)
        {
            CookieLogin(username, ticket, 0, expiresDay);
        }
        /// <summary>
        /// Cookie登陆
        /// </summary>
        public static void CookieLogin(string username, string ticket, int type, int expiresDay)
        {
            HttpCookie webCookie = new HttpCookie(webConfig.CookieName);
            webCookie.Values.Clear();
            webCookie.Values.Add("User", username);
            webCookie.Values.Add("Ticket", ticket);
            webCookie.Values.Add("ST", type.ToString()); //登录目标 0 所有系统 1 打理系统
            webCookie.Path = "/";
            webCookie.Domain = webConfig.SiteDomain;
            // With zero or a negative day count no Expires is set, so it becomes a session cookie
            // that the browser drops when it closes; 7 gives now plus seven days.
            if (expiresDay > 0)
                webCookie.Expires = DateTime.Now.AddDays(expiresDay);
            HttpContext.Current.Response.Cookies.Add(webCookie);
            WebUser.RemoveUserCache(username);
        }

        //Cookie客户端退出
        public static void CookieLogout()
        {
            HttpCookie webCookie = HttpContext.Current.Request.Cookies[webConfig.CookieName];
            if (webCookie == null)
                return;
            // The incoming cookie carries only its name and values, not its scope. Domain and path
            // must be set again to match what CookieLogin used, or the browser will not replace
            // its stored login cookie.
            webCookie.Domain = webConfig.SiteDomain;
            webCookie.Path = "/";
            webCookie.Expires = DateTime.Now.AddDays(-1);
            HttpContext.Current.Response.Cookies.Add(webCookie);
        }
        /// <summary>
        /// 获取cookie
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetViewCookies(string key)
        {
            // A missing cookie gives an empty string, but when the cookie exists without this key
            // the Values indexer gives null, so callers can get either.
            HttpCookie cookie = HttpContext.Current.Request.Cookies[ViewCookieName];
            if (cookie != null)
                return cookie.Values[key];
            else
                return "";
        }
        /// <summary>
        /// 设置cookie
        /// </summary>
        /// <param name="key">如果存在则修改，不存在则创建</param>
        /// <param name="value"></param>
        public static void SetViewCookies(string key, string value)
        {
            // Starting from the incoming cookie keeps the keys already stored, so writing one key
            // does not drop the others.
            HttpCookie cookie = HttpContext.Current.Request.Cookies[ViewCookieName];
            if (cookie == null)
            {
                cookie = new HttpCookie(ViewCookieName);
            }
            // Expiry moves to one day from now on every write, so the cookie lives on as long as
            // it is written at least daily.
            cookie.Expires = DateTime.Now.AddDays(1);

            if (cookie.Values[key] != null)
            {
                cookie.Values[key] = value;
            }
            else
            {
                cookie.Values.Add(key, value);
            }

            HttpContext.Current.Response.Cookies.Set(cookie);
        }

        /// <summary>
        /// 设置cookie
        /// </summary>
        /// <param name="key">如果存在则修改，不存在则创建</param>
        /// <param name="value"></param>
        public static void SetCookie(string key, string value)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[key];
            if (cookie == null)
                cookie = new HttpCookie(key);
            // No Expires, Path or Domain is set, so this makes a session cookie with default
            // scope.
            cookie.Value = value;
            HttpContext.Current.Response.Cookies.Set(cookie);
        }
        /// <summary>
        /// 获取cookie
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetCookie(string key)
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[key];
            if (cookie != null)
                return cookie.Value;
            else
                return "";
        }
        /// <summary>
        /// 删除cookie
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static void DelCookie(string key)
        {
            // An empty key is skipped; a null key is not caught here.
            if (key == "")
                return;
            HttpCookie MyCookie = new HttpCookie(key);
            MyCookie.Expires = DateTime.Now.AddDays(-1d);
            HttpContext.Current.Response.Cookies.Add(MyCookie);
        }
    }
}
