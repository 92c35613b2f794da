/*
 * Base for the JSON handlers. ProcessRequest reads a method name from the t query parameter,
 * invokes that public parameterless method by reflection, and turns any exception into a logged
 * error reply. Derived methods read input through the Get helpers, which treat a missing value as
 * an empty string or 0. They reply through the return and con helpers, which set successFlag on
 * success.
 */
using System;
using System.Data;
using System.Reflection;
using System.Web;
using Newtonsoft.Json;
using Utils.Serialization;

namespace SiteCore.Handler
{
    /// <summary>
    /// 一般处理程序基类: ?t=方法名 反射分发, 请求读取, 返回 json
    /// </summary>
    public class BaseHandler
    {
        public HttpContext con;
        public bool successFlag;

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            con = context;
            // Any public method of the runtime type can be named here; an empty t finds nothing
            // and produces the error reply.
            MethodInfo method = GetType().GetMethod(GetString("t"));
            if (method == null)
            {
                conError("服务器返回错误");
                return;
            }
            // Reset before each call; only returnSuccessMsg sets it, whether called directly or
            // through conSuccess.
            successFlag = false;
            context.Response.ContentType = "application/json";
            context.Response.Headers.Set("Access-Control-Allow-Origin", "*");
            try
            {
                // No arguments are passed, so a method that takes parameters fails here and lands
                // in the catch.
                method.Invoke(this, null);
            }
            catch (Exception ex)
            {
                // Reflection wraps the method's exception, so the inner one carries the real
                // message.
                BizCom.XLog.SaveLog(0, GetString("t") + ":" + (ex.InnerException ?? ex).Message);
                // Drops any partial output so the reply holds only the error JSON.
                context.Response.ClearContent();
                conError("服务器返回错误");
            }
        }

        private static HttpRequest Request
        {
            get { return HttpContext.Current.Request; }
        }

        private HttpResponse Response
        {
            get { return (con ?? HttpContext.Current).Response; }
        }

        public WebUser CurrentUser
        {
            get { return WebUser.GetUser(); }
        }

        public static bool UrlParmsCheck(string names)
        {
            foreach (string n in names.Split(','))
                if (string.IsNullOrEmpty(Request.QueryString[n])) return false;
            return true;
        }

        public static bool UrlPostParmsCheck(string names)
        {
            foreach (string n in names.Split(','))
                if (string.IsNullOrEmpty(Request.Form[n])) return false;
            return true;
        }

        public static string GetString(string name)
        {
            return Request.QueryString[name] ?? "";
        }

        public static string GetPostString(string name)
        {
            return Request.Form[name] ?? "";
        }

        public static int GetInt(string name)
        {
            int v;
            // A missing or unparsable value leaves v at 0.
            int.TryParse(GetString(name), out v);
            return v;
        }

        public static int GetPostInt(string name)
        {
            int v;
            int.TryParse(GetPostString(name), out v);
            return v;
        }

        /// <summary>
        /// 导出的行数 (100000 为全部), 0 为不导出
        /// </summary>
        public int ex_psize
        {
            get { return GetPostInt("ex_psize"); }
        }

        /// <summary>
        /// 表格分页参数: page, rows, sort, order; ex_psize 导出
        /// </summary>
        public DataStruct GetPostStruct()
        {
            DataStruct ds = new DataStruct();
            // A page of 0 or below becomes 1, and rows of 0 or below becomes 20.
            ds.CurrentPage = Math.Max(GetPostInt("page"), 1);
            ds.PageSize = GetPostInt("rows") > 0 ? GetPostInt("rows") : 20;
            string sort = GetPostString("sort");
            // The direction must be exactly "desc": "DESC" or anything else gives asc, so sort=ID
            // with order=desc yields "ID desc".
            ds.Order = sort.Length > 0 ? sort + " " + (GetPostString("order") == "desc" ? "desc" : "asc") : "";
            // An export request replaces the page size with ex_psize and keeps CurrentPage.
            if (ex_psize > 0)
            {
                ds.isExport = true;
                ds.PageSize = ex_psize;
            }
            return ds;
        }

        public string GetDateMinuteWhere(string field, string date1, string date2)
        {
            string where = "";
            DateTime d;
            if (DateTime.TryParse(date1, out d)) where = field + ">='" + d.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            // Either bound may be missing or unparsable. With only date2, the result is just
            // field<='...' with no leading and; with neither, it is empty.
            if (DateTime.TryParse(date2, out d)) where += (where.Length > 0 ? " and " : "") + field + "<='" + d.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            return where;
        }

        public static string HttpPost(string url, string json)
        {
            // Returns the response body, or the exception message when the request fails.
            return new HttpHelper().GetHtml(new HttpItem { URL = url, Method = "POST", ContentType = "application/json", Postdata = json }).Html;
        }

        public void writeGridDataTableJson(int total, DataTable dt)
        {
            // Writes the grid shape {"total":n,"rows":[...]}; total is the count the caller
            // passes, not the number of rows in dt.
            Response.Write("{\"total\":" + total + ",\"rows\":" + JsonString.DataTable2MiniAjaxJson(dt) + "}");
        }

        public void ReturnJsonMsg(string type, string msg)
        {
            Response.Write(JsonConvert.SerializeObject(new { type = type, msg = msg }));
        }

        public void ReturnSuccess(string json)
        {
            Response.Write(json);
        }

        public void returnSuccess(string json)
        {
            Response.Write(json);
        }

        public void returnSuccessMsg(string msg)
        {
            successFlag = true;
            ReturnJsonMsg("success", msg);
        }

        public void returnErrorMsg(string msg)
        {
            ReturnJsonMsg("error", msg);
        }

        public void conSuccess(string msg)
        {
            returnSuccessMsg(msg);
        }

        public void conError(string msg)
        {
            returnErrorMsg(msg);
        }
    }
}
