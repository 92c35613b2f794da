/*
 * Sends one HTTP request described by an HttpItem and returns the body as text; the handlers and
 * WxPush use it for JSON calls. A body is written only for non-GET methods with non-empty
 * Postdata, encoded with PostEncoding. It never throws: an error status still yields its body, and
 * any other failure puts the exception message in Html, so callers must read the text to tell
 * failure from success.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SiteCore
{
    /// <summary>
    /// Http请求参数
    /// </summary>
    public class HttpItem
    {
        public string URL { get; set; }
        /// <summary>
        /// 请求方式，默认GET
        /// </summary>
        public string Method { get; set; } = "GET";
        public string ContentType { get; set; } = "text/html";
        public string Postdata { get; set; }
        /// <summary>
        /// Post数据编码，默认UTF-8
        /// </summary>
        public Encoding PostEncoding { get; set; } = Encoding.UTF8;
        /// <summary>
        /// 返回数据编码，默认UTF-8
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    /// <summary>
    /// Http返回结果
    /// </summary>
    public class HttpResult
    {
        public string Html { get; set; }
    }

    /// <summary>
    /// Http请求（HttpWebRequest）；出错的状态码照样返回内容和状态
    /// </summary>
    public class HttpHelper
    {
        public HttpResult GetHtml(HttpItem item)
        {
            HttpResult result = new HttpResult();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.URL.Trim());
                request.Method = item.Method;
                request.ContentType = item.ContentType;
                // The method check ignores case, so "get" also skips the body.
                if (!string.IsNullOrEmpty(item.Postdata) && item.Method.ToUpper() != "GET")
                {
                    byte[] data = (item.PostEncoding ?? Encoding.UTF8).GetBytes(item.Postdata);
                    // The length is the encoded byte count, not the character count; most Chinese
                    // characters take three bytes each in UTF-8.
                    request.ContentLength = data.Length;
                    using (Stream s = request.GetRequestStream())
                        s.Write(data, 0, data.Length);
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // A 4xx or 5xx reply arrives as a WebException, and its response is then read
                    // like a normal one.
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), item.Encoding ?? Encoding.UTF8))
                {
                    result.Html = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                result.Html = ex.Message;
            }
            return result;
        }
    }
}
