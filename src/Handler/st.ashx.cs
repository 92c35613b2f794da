/*
 * Replies to any request with the current server time as yyyy-MM-dd HH:mm:ss text, after calling
 * CommonHelper.PageExpires.
 */
using System;
using Utils;
using System.Web;
namespace SiteCore.Handler
{
    /// <summary>
    /// st 的摘要说明
    /// </summary>
    public class st : BaseHandler,IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            CommonHelper.PageExpires();
            context.Response.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
