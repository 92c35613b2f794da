/*
 * Sends WeChat template messages using a cached access token. GetToken fetches a token when
 * forced, missing or expired. SendTemplate retries once with a forced refresh when the reply
 * reports a token error. The token and its expiry are static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SiteCore.TimerHandler
{
    /// <summary>
    /// 微信模板消息推送
    /// </summary>
    public class WxPush
    {
        private static string appid = "YOUR_WX_APPID";
        private static string secret = "YOUR_WX_SECRET";
        private static string monitor_template = "YOUR_MONITOR_TEMPLATE_ID";
        private static string monitor_user = "YOUR_MONITOR_OPENID";
        private static string access_token = null;
        private static DateTime token_time = DateTime.MinValue;
        private static HttpHelper wx_http = new HttpHelper();

        static string GetToken(bool refresh)
        {
            if (refresh || access_token == null || token_time < DateTime.Now)
            {
                HttpItem item = new HttpItem()
                {
                    URL = webConfig.WxApiUrl + "/cgi-bin/token?grant_type=client_credential&appid=" + appid + "&secret=" + secret
                };
                JObject res = JObject.Parse(wx_http.GetHtml(item).Html);
                access_token = (string)res["access_token"];
                // Expiry is set five minutes early: an expires_in of 7200 seconds makes the token
                // valid for 115 minutes. A reply without expires_in leaves it already expired, so
                // the next call fetches a new one.
                token_time = DateTime.Now.AddSeconds((int?)res["expires_in"] ?? 0).AddMinutes(-5);
            }
            return access_token;
        }

        /// <summary>
        /// 发送模板消息，token失效时重新获取一次
        /// </summary>
        static string SendTemplate(TemplateData msg)
        {
            string result = "";
            // At most two sends: the first with the cached token, the second after a forced
            // refresh.
            for (int i = 0; i < 2; i++)
            {
                HttpItem item = new HttpItem()
                {
                    URL = webConfig.WxApiUrl + "/cgi-bin/message/template/send?access_token=" + GetToken(i > 0),
                    Method = "POST",
                    ContentType = "application/json",
                    Postdata = JsonConvert.SerializeObject(msg)
                };
                result = wx_http.GetHtml(item).Html;
                // Any reply without either token error code, success or another error alike, ends
                // the loop.
                if (result.IndexOf("\"errcode\":40001") == -1 && result.IndexOf("\"errcode\":42001") == -1)
                    break;
            }
            return result;
        }

        /// <summary>
        /// 监控提醒，返回微信接口的应答
        /// </summary>
        public static string sendMonitorMsg(string title, string oid)
        {
            TemplateData msg = new TemplateData()
            {
                touser = monitor_user,
                template_id = monitor_template,
                data = new Dictionary<string, TemplateItem>()
                {
                    { "first", new TemplateItem(title) },
                    { "keyword1", new TemplateItem(oid) },
                    { "keyword2", new TemplateItem(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) }
                }
            };
            // Returns the last reply text, or an exception message from HttpHelper.
            return SendTemplate(msg);
        }
    }
}
