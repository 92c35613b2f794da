/*
 * Writes JSON and cache headers to the current HTTP response and combines SQL where-fragments; it
 * needs an active HttpContext.
 */
using System;
using System.Web;
using Newtonsoft.Json;

namespace Utils
{
    /// <summary>
    /// 页面公用方法
    /// </summary>
    public static class CommonHelper
    {
        private static HttpResponse Response { get { return HttpContext.Current.Response; } }

        public static void PageExpires()
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            // An Expires of -1 minutes marks the page as already expired, in addition to the
            // no-cache header.
            Response.Expires = -1;
        }

        public static void ReturnJsonMsg(string type, string msg)
        {
            Response.Write(JsonConvert.SerializeObject(new { type = type, msg = msg }));
        }

        public static void ReturnSuccess(string json)
        {
            Response.Write(json);
        }

        public static string CombineWhere(string mainWhere, string secondWhere)
        {
            mainWhere = mainWhere ?? "";
            secondWhere = secondWhere ?? "";
            // Whitespace-only parts count as empty: ("a=1", " ") gives "a=1", while ("a=1", "b=2")
            // gives "(a=1) and (b=2)". Each side is wrapped in parentheses so an or inside one
            // cannot leak into the other.
            if (mainWhere.Trim() == "") return secondWhere;
            if (secondWhere.Trim() == "") return mainWhere;
            return "(" + mainWhere + ") and (" + secondWhere + ")";
        }

        public static void RemoveCache(string key)
        {
            HttpRuntime.Cache.Remove(key);
        }
    }
}
