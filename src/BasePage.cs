/*
 * Base class for the site's Web Forms pages, plus small helper types. Before each page loads, the
 * ticket in the session cookie is compared with the one held in Redis under the user's name, and a
 * mismatch sends the browser to the login page. Request parameters read through GetString and its
 * relatives pass through cleanHtml before the page sees them. The date helpers turn day strings
 * into start and end times, using per-day overrides from the Redis hash "distime" or the
 * dis_stime/dis_etime defaults, and build SQL fragments that callers add to their WHERE clauses.
 * DecryptHelper wraps Rijndael CBC encryption with Base64 text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Utils;
using SiteCore.Redis.redis;
using System.Web.UI;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using Newtonsoft.Json.Linq;
using System.Text;
using Castle.ActiveRecord;
using Newtonsoft.Json;
using SiteCore.Redis.erpRedis;
using System.Security.Cryptography;

namespace SiteCore
{
    public class BasePage : System.Web.UI.Page
    {
        /// <summary>
        /// Format string for a toolbar button: {0} is used both as the icon suffix and as the
        /// script function prefix, {1} is the label. For example, Format(_btnStr, "add", "Add")
        /// gives iconCls "icon-add" and href "javascript:add_0".
        /// </summary>
        public static readonly string _btnStr = "<a class=\"mini-button\" iconCls=\"icon-{0}\" plain=\"true\" href=\"javascript:{0}_0\" >{1}</a>";
        /// <summary>
        /// Static readonly, so these are read from webConfig once, when the type is initialized,
        /// and stay fixed for the life of the process.
        /// </summary>
        public static readonly string SiteVer = webConfig.SiteVer;
        public static readonly string SiteName = webConfig.SiteName;
        public static readonly string SiteDomain = webConfig.SiteDomain;
        public static readonly string CookieName = webConfig.CookieName;
        public static readonly string SiteUrl = webConfig.SiteUrl;

        public DateTime _filterDate;
        public string _t = "";
        public bool _checkRight = true;
        public int _pageSize = 30;
        public bool _addVisible = false;
        public int _selfAddVisible = 0;
        public bool _refreshVisible = true;
        public bool _choiceVisible = false;
        public bool _selfCheckPermission = false;


        public string _searchFilter = "";
        public string _searchDate = "";
        public string _filterItem = "";
        public bool _filterDateBtn = true;
        public string _b_sDate = "";
        public string _b_eDate = "";
        public bool _b_HavingTime = false;
        public bool _hasExport = false;
        public string gcTag = "";
        public string _repTitle = "";
        public SearchDateEnum _searchDateEnum = SearchDateEnum.Empty;
        public bool _noneDefaultTime = false;//控制前端日期为空
        public bool onlyEndTime = false;//只显示结束时间
        public bool _keyFilterVisible = false;//详细条件是否关键词检索

        /// <summary>
        /// When false, CheckRights returns true without looking at the current user.
        /// </summary>
        public bool _isCheckLogin = true;        //是否需要检查登录
        public List<string> _permissions = new List<string>();


        //默认取货时间
        public string dis_stime = "00:00:00";
        /// <summary>
        /// If dis_etime contains '-', getTormTime and getTTime remove every '-' and put the end
        /// time on the following day instead of the same day.
        /// </summary>
        public string dis_etime = "23:59:59";

        /// <summary>
        /// Builds the format string "F" plus n, so n = 2 gives "F2" and 3.14159 becomes the text
        /// "3.14".
        /// </summary>
        public string Round(double d, int n = 2)
        {
            return d.ToString("F" + n.ToString());
        }
        public string Round(decimal d, int n = 2)
        {
            return d.ToString("F" + n.ToString());
        }
        /// <summary>
        /// Formats to text and parses it back, so the decimal comes out rounded to n places; both
        /// steps use the current culture.
        /// </summary>
        public decimal RoundDecimal(Decimal d, int n = 2)
        {
            return Convert.ToDecimal(this.Round(d, n));
        }
        public double RoundDouble(double d, int n = 2)
        {
            return Convert.ToDouble(this.Round(d, n));
        }
 
        /// <summary>
        ///获得当前绑定客户端用户对象
        /// </summary>
        private WebUser _currentUser = null;
        /// <summary>
        /// Loaded lazily from WebUser.GetUser and cached for this page instance. A null result is
        /// not cached, so GetUser runs again on every access until it returns a user.
        /// </summary>
        public WebUser CurrentUser
        {
            get
            {
                if (_currentUser == null)
                {
                    _currentUser = WebUser.GetUser();
                }
                return _currentUser;
            }
        }
        /// <summary>
        /// Returns 0 when no user is bound, so callers can't tell "no user" apart from a user whose
        /// ID is 0.
        /// </summary>
        public int UserID
        {
            get
            {
                if (CurrentUser == null)
                    return 0;
                else
                    return Convert.ToInt32(this.CurrentUser.UserID);
            }
        }
        /// <summary>
        /// Returns "" with no user, "admin" when the user's State equals 5, and otherwise the
        /// user's post ID as text.
        /// </summary>
        public string PKey
        {
            get
            {
                if (CurrentUser == null)
                    return "";
                else if (CurrentUser.User.State == 5)
                    return "admin";
                else
                    return CurrentUser.UserPost.PostID.ToString();
            }
        }

        public string PmTag="";
        /// <summary>
        /// Collects script text added through AppendScript for the page to write out.
        /// </summary>
        public StringBuilder _script = new StringBuilder();
        /// <summary>
        /// Runs before Page_Load. On a failed login check it writes an alert plus a redirect of
        /// window.top, so the whole browser window goes to Login.aspx rather than one frame. It
        /// then ends the response, so base.OnPreLoad and the later page events don't run for that
        /// request.
        /// </summary>
        protected override void OnPreLoad(EventArgs e)
        {
            if (isLoginOut())
            {
                string pre = Utils.CommonHelper.GetPrePath();
                Response.Write("<script type=\"text/javascript\">alert('会话超时过期，请重新登录。');window.top.location='"+pre+"Login.aspx';</script>");
                Response.End();
            }
            else
                base.OnPreLoad(e);
        }

        /// <summary>
        /// 检查用户COOKIE 或redis是否退出
        /// </summary>
        /// <returns></returns>
        public bool isLoginOut()
        {
            // The cookie must carry both a "User" and a "Ticket" value; a missing cookie or an
            // empty value counts as logged out.
            HttpCookie ck = HttpContext.Current.Request.Cookies[webConfig.CookieName];
            if (ck == null)
            {
                return true;
            }
            string usr = ck.Values["User"];
            string tick = ck.Values["Ticket"];
            if (usr == null || tick == null || usr == "" || tick == "")
            {
                return true;
            }
            // The user name is URL-decoded before the Redis key "dl_" plus name is built, so that
            // it matches the key for the plain name.
            usr = HttpUtility.UrlDecode(usr);
            string redisTick = SiteCore.Redis.erpRedis.RedisHelper.StringGet("dl_" + usr);
            // Any mismatch counts as logged out, including a Redis key that is missing and so
            // returns no ticket.
            if (tick != redisTick)
            {
                return true;
            }
            return false;
        }

        public bool CheckRights()
        {
            if (!_isCheckLogin)
                return true;
            // Writes a redirect to the login page and ends the response when no user can be
            // resolved.
            if (CurrentUser == null)
            {
                string pre = Utils.CommonHelper.GetPrePath();
                Response.Write("<script type=\"text/javascript\">window.top.location='"+pre+"Login.aspx';</script>");
                Response.End();
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Same redirect as CheckRights, but the check is made on the session entry "cur_user"
        /// instead of CurrentUser.
        /// </summary>
        public bool CheckRightSession()
        {
            if (Session["cur_user"] == null)
            {
                string pre = Utils.CommonHelper.GetPrePath();
                Response.Write("<script type=\"text/javascript\">window.top.location='" + pre + "Login.aspx';</script>");
                Response.End();
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// pName must not be null, because ToString is called on it; otherwise its text is returned
        /// as is.
        /// </summary>
        public string GetPersonName(object pName)
        {
            if (pName.ToString() == "")
                return "";
            else
                return pName.ToString();
        }

        public void AppendScript(string str)
        {
            _script.Append(str);
        }

        /// <summary>
        /// Loads the "BizCom" assembly and creates "BizCom." plus className through its
        /// parameterless constructor. Reflection's CreateInstance returns null when no such type
        /// exists.
        /// </summary>
        public object GetReflectionObject(string className)
        {
            if (string.IsNullOrEmpty(className))
                return null;
            else
            {
                string classPaty = "BizCom." + className;
                return System.Reflection.Assembly.Load("BizCom").CreateInstance(classPaty);
            }
        }

        //错误信息
        public void ShowErrorPage()
        {

            // Redirect with endResponse true stops the rest of the page from running.
            Response.Redirect(Utils.CommonHelper.GetPrePath() + "ErrorPage.htm", true);
        }

        public void ShowErrorHtml(string url)
        {
            Response.Write("你访问的页面错误啦!<a href='" + url + "'>点击这里返回</a>");
            Response.End();
        }

        public void ShowErrorHtml(string txt, string url)
        {
            Response.Write(txt + "!<a href='" + url + "'>点击这里返回</a>");
            Response.End();
        }

        public void ShowError(string txt)
        {
            Response.Write(txt);
            Response.End();
        }

        /// <summary>
        /// Reads the parameter through GetString, so it has passed cleanHtml. An empty value gives
        /// 0 without calling the decoder.
        /// </summary>
        public int GetDecodeInt(string param)
        {

            string tmp = GetString(param);
            if (tmp.Length < 1)
                return 0;
            return Utils.CommonHelper.DecodeInt(tmp);
        }

        public string GetDecodeString(string param)
        {

            string tmp = GetString(param);
            if (tmp.Length < 1)
                return "";
            return Utils.CommonHelper.DecodeString(tmp);
        }

        #region 设置ddl或RadioBoxlist中选中项
        /// <summary>
        /// Clears the current selection first, so if no item has the value, nothing is left
        /// selected.
        /// </summary>
        public void SelItemSelected(DropDownList ddl, object value)
        {
            ddl.ClearSelection();
            ListItem selItem = ddl.Items.FindByValue(value.ToString());
            if (selItem != null)
                selItem.Selected = true;
        }

        public void SelRadioItemSelected(RadioButtonList rbl, object value)
        {
            rbl.ClearSelection();
            ListItem selItem = rbl.Items.FindByValue(value.ToString());
            if (selItem != null)
                selItem.Selected = true;
        }
        #endregion
        #region 通用转换函数
        #region 获得日期 时间
        /// <summary>
        /// 获到默认起始时间
        /// </summary>
        public string GDis_STime
        {
            get
            {
                // Formats the current year and month as yyyyMM and compares the number with a
                // fixed threshold. From that month on, the configurable dis_stime is used, before
                // it the fixed midnight start.
                string sdate = DateTime.Now.ToString("yyyyMM");
                if (Convert.ToInt32(sdate) >= 202009) 
                    return dis_stime;
                else
                    return "00:00:00";
            }
         }
        /// <summary>
        /// 获到默认结束时间
        /// </summary>
        public string GDis_ETime
        {
            get
            {
                string sdate = DateTime.Now.ToString("yyyyMM");
                if (Convert.ToInt32(sdate) >= 202009)
                    return dis_etime;
                else
                    return "23:59:59";
            }
        }

        public string getTodTime(DateTime sTime)
        {
            return this.getTodTime(sTime.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Looks up the day string, for example in "yyyy-MM-dd" form, as a field of the Redis hash
        /// "distime". A stored non-empty stime is returned as is, a full date-time. Otherwise the
        /// result is the day plus the default start, for example "yyyy-MM-dd 00:00:00".
        /// </summary>
        public string getTodTime(string stime)
        {
            DisTime disTime = SiteCore.Redis.redis.RedisHelper.HashGet<DisTime>("distime", stime);
            if (disTime != null && disTime.stime != "")
                return disTime.stime;
            else
                return stime + " " + GDis_STime;
        }

        public string getTormTime(DateTime eTime)
        {
            return this.getTormTime(eTime.ToString("yyyy-MM-dd"));
        }

        //灵活找到明天时间
        public string getTormTime(string etime)
        {
            // Uses the stored end time for this day when it is present and non-empty; otherwise it
            // falls back to the dis_etime rule below.
            DisTime disTime = SiteCore.Redis.redis.RedisHelper.HashGet<DisTime>("distime", etime);
            if (disTime == null || disTime.etime == "")
            {
                // With dis_etime set to "-07:00:00", the '-' is removed and a day is added, so for
                // etime D the result is "D+1 07:00:00". This branch reads dis_etime directly and
                // does not go through GDis_ETime.
                if (dis_etime.IndexOf("-") != -1)// 如23:00:00-07:00:00  23:00:00( n-1 ,n 日)-07:00:00(n日)
                {
                    string m_etime = dis_etime.Replace("-", "");
                    return Convert.ToDateTime(etime).AddDays(1).ToString("yyyy-MM-dd") + " " + m_etime;
                }
                else
                    return etime + " " + GDis_ETime;
            }
            else
                return disTime.etime;
        }

        /// <summary>
        /// Works out both window bounds in one call. Each bound prefers its day's entry in the
        /// "distime" hash and falls back to the same defaults as getTodTime and getTormTime.
        /// </summary>
        public void getTTime(string stime, string etime, out string tstime, out string tetime)
        {
            DisTime st = null;
            DisTime ed = null; ;
            // When start and end are the same day, one Redis lookup serves both bounds.
            if (stime == etime)
            {
                st = SiteCore.Redis.redis.RedisHelper.HashGet<DisTime>("distime", etime);
                ed = st;
            }
            else
            {
                st = SiteCore.Redis.redis.RedisHelper.HashGet<DisTime>("distime", stime);
                ed = SiteCore.Redis.redis.RedisHelper.HashGet<DisTime>("distime", etime);
            }

            if (st == null)
            {
                tstime = stime + " " + GDis_STime;
            }
            else
            {
                // An entry that exists but has an empty stime still falls back to the default
                // start.
                if (st.stime != "")
                    tstime = st.stime;
                else
                    tstime = stime + " " + GDis_STime;
            }
            if (ed == null)
            {
                if (dis_etime.IndexOf("-") != -1)
                {
                    string m_etime = dis_etime.Replace("-", "");
                    DateTime dt = Convert.ToDateTime(etime);
                    tetime = dt.AddDays(1).ToString("yyyy-MM-dd") + " " + m_etime;

                }
                else
                {
                    tetime = etime + " " + GDis_ETime;
                }
            }
            else
            {
                // An end entry with a null or empty etime is treated like a missing entry and goes
                // through the same next-day rule.
                if (string.IsNullOrEmpty(ed.etime))
                {
                    if (dis_etime.IndexOf("-") != -1)
                    {
                        string m_etime = dis_etime.Replace("-", "");
                        DateTime dt = Convert.ToDateTime(etime);
                        tetime = dt.AddDays(1).ToString("yyyy-MM-dd") + " " + m_etime;

                    }
                    else
                    {
                        tetime = etime + " " + GDis_ETime;
                    }
                }
                else
                    tetime = ed.etime;
            }
        }

        /// <summary>
        /// With only edate, the window covers that single day; with both dates, it runs from
        /// sdate's start to edate's end. With only sdate, or with neither, the result is "" and no
        /// condition is added.
        /// </summary>
        public string getDefDateWhere(string sdate, string edate)
        {
            string tstime = "";
            string tetime = "";
            if (sdate == "" && edate != "")
            {
                this.getTTime(edate, edate, out tstime, out tetime);
                // The two seconds-level datediff tests bound createtime to the range from tstime
                // to tetime, both ends included. The day-level test never excludes a row that the
                // seconds test keeps.
                return "(datediff(d,'" + tstime + "',createtime)>=0 and datediff(s,'" + tstime + "',createtime)>=0 and  datediff(s,'" + tetime + "',createtime)<=0)";
            }

            if (sdate != "" && edate != "")
            {
                this.getTTime(sdate, edate, out tstime, out tetime);
                return "(datediff(d,'" + tstime + "',createtime)>=0 and datediff(s,'" + tstime + "',createtime)>=0 and  datediff(s,'" + tetime + "',createtime)<=0)";
            }
            return "";
        }

        /// <summary>
        /// Builds the same createtime window as getDefDateWhere.
        /// </summary>
        public string getDispatchDateWhere(string sdate, string edate)
        {
            string tstime = "";
            string tetime = "";
            if (sdate == "" && edate != "")
            {
                this.getTTime(edate, edate, out tstime, out tetime);
                return "(datediff(d,'" + tstime + "',createtime)>=0 and datediff(s,'" + tstime + "',createtime)>=0 and  datediff(s,'" + tetime + "',createtime)<=0)";
            }

            if (sdate != "" && edate != "")
            {
                this.getTTime(sdate, edate, out tstime, out tetime);
                return "(datediff(d,'" + tstime + "',createtime)>=0 and datediff(s,'" + tstime + "',createtime)>=0 and  datediff(s,'" + tetime + "',createtime)<=0)";
            }
            return "";
        }

        /// <summary>
        /// Same window as the overload above, but on the column named by field instead of
        /// createtime.
        /// </summary>
        public string getDispatchDateWhere(string field, string sdate, string edate)
        {
            string tstime = "";
            string tetime = "";
            if (sdate == "" && edate != "")
            {
                this.getTTime(edate, edate, out tstime, out tetime);
                return "(datediff(d,'" + tstime + "'," + field + ")>=0 and datediff(s,'" + tstime + "'," + field + ")>=0 and  datediff(s,'" + tetime + "'," + field + ")<=0)";
            }

            if (sdate != "" && edate != "")
            {
                this.getTTime(sdate, edate, out tstime, out tetime);
                return "(datediff(d,'" + tstime + "'," + field + ")>=0 and datediff(s,'" + tstime + "'," + field + ")>=0 and  datediff(s,'" + tetime + "'," + field + ")<=0)";
            }
            return "";
        }

        public string getDispatchDateWhere(DateTime etime)
        {
            //如果不到今天的零点，则属于前一天的数据
            if (Convert.ToInt32(etime.ToString("HHmmss")) < 60000)
            {
                etime = etime.AddDays(-1);
            }
            string tstime = this.getTodTime(etime.ToString("yyyy-MM-dd"));
            string tetime = this.getTormTime(etime.ToString("yyyy-MM-dd"));
            return " datediff(d,'" + tstime + "',createtime)>=0 and datediff(s,'" + tstime + "',createtime)>=0 and  datediff(s,'" + tetime + "',createtime)<=0";
        }
        /// <summary>
        /// Unlike the overload above, there is no early-morning shift; the window is always for
        /// etime's own day.
        /// </summary>
        public string getDispatchDateNoTimeWhere(DateTime etime)
        {
            string tstime = this.getTodTime(etime);
            string tetime = this.getTormTime(etime);
            return " datediff(d,'" + tstime + "',createtime)>=0 and datediff(s,'" + tstime + "',createtime)>=0 and  datediff(s,'" + tetime + "',createtime)<=0";
        }

        public string getProductionTaskWhere(string stime, string etime)
        {

            // Selects production tasks that have at least one dispatch task with ispatch = 0
            // inside the date window.
            return "productiontaskid in (select distinct productiontaskid from ce_erpdispatchtask where " + this.getSaleDispatchDateWhere(stime, etime) + " and ispatch=0 )";
        }

        public string getSaleDispatchDateWhere(string stime, string etime)
        {
            return this.getDispatchDateWhere(stime, etime);
        }
        #endregion
        public static bool CheckIsExpire(object endTime)
        {
            // TimeSpan.Days counts whole days only, so an end time earlier today is not yet
            // expired; it becomes expired once a full day has passed.
            return DateTime.Now.Subtract(Convert.ToDateTime(endTime)).Days > 0;
        }


        public string GetBoolenString(object result, string tStr, string fStr)
        {

            // A DBNull value gives "" rather than either label.
            if (result.Equals(System.DBNull.Value))
                return "";
            else
                return Convert.ToBoolean(result) ? tStr : fStr;
        }

        public string GetImgString(object imgUrl)
        {
            return this.GetImgString(imgUrl, "");
        }

        /// <summary>
        /// A non-empty URL has "images/" rewritten to "images/i2/"; an empty one uses noImg.gif, or
        /// images/ plus noPic. For example, "images/a.jpg" becomes src "../../images/i2/a.jpg".
        /// </summary>
        public string GetImgString(object imgUrl, string noPic)
        {
            string imgCode = "<img alt='' class=\"g_img\" align=\"absmiddle\"  src=\"{0}\" />";
            string cimg = noPic == "" ? "images/noImg.gif" : "images/" + noPic;
            if (imgUrl.ToString() != "")
                cimg = imgUrl.ToString().Replace("images/", "images/i2/");

            return string.Format(imgCode, "../../" + cimg);
        }

        /// <summary>
        /// Non-empty URLs are placed under "Documents/" and are not rewritten.
        /// </summary>
        public string GetMerchantImgString(object imgUrl, string noPic)
        {
            string imgCode = "<img alt='' class=\"g_img\" align=\"absmiddle\"  src=\"{0}\" />";
            string cimg = noPic == "" ? "images/noImg.gif" : "images/" + noPic;
            if (imgUrl.ToString() != "")
                cimg = "Documents/" + imgUrl;

            return string.Format(imgCode, "../../" + cimg);
        }

        /// <summary>
        /// An empty imgUrl leaves src as "../../" with no placeholder image.
        /// </summary>
        public string GetSiteImgString(object imgUrl, object title)
        {
            string imgCode = "<img alt=\"{1}\" title=\"{1}\" class=\"g_img\" align=\"absmiddle\"  src=\"{0}\" />";
            string cimg = "";
            if (imgUrl.ToString() != "")
                cimg = "Documents/" + imgUrl;

            return string.Format(imgCode, "../../" + cimg, title);
        }

        /// <summary>
        /// Returns the relative path only, with no "../../" prefix and no img tag.
        /// </summary>
        public string GetCurrentImgString(object imgUrl, string noPic)
        {
            string cimg = noPic == "" ? "images/noImg.gif" : "images/" + noPic;
            if (imgUrl.ToString() != "")
                cimg = "Documents/" + imgUrl;
            return cimg;
        }

        public string GetFormatDate(object date)
        {
            return this.GetFormatDate(date, "无");
        }


        public string GetFormatDate(object date, string def)
        {
            // A null or empty date gives def; any other text must parse as a date, or Convert
            // throws.
            if (date == null)
                return def;
            return date.ToString() == "" ? def : Convert.ToDateTime(date).ToString("yyyy-MM-dd");
        }

        public string GetFormatExpireDate(object sDate, object eDate)
        {
            return this.GetFormatExpireDate(sDate, eDate, "无");
        }

        public string GetFormatExpireDate(object sDate, object eDate, string defaultTxt)
        {
            // The default text is shown only when both ends are empty; if only one is empty, that
            // side shows "无" inside the range.
            if (sDate.ToString() == "" && eDate.ToString() == "")
            {
                return defaultTxt;
            }
            else
                return "<span style=\"color:green\">" + GetFormatDate(sDate) + "</span> 至 " + "<span style=\"color:blue\">" + this.GetFormatDate(eDate) + "</span>";
        }

        public string GetFormatDateTime(object date)
        {
            if (date == null || date.Equals(System.DBNull.Value))
                return "";

            return date.ToString() == "" ? "" : Convert.ToDateTime(date).ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Turns a timestamp into relative text. Every test uses strict greater-than, so one that
        /// is exactly 1 hour old fails the hour test and gives "60分钟前". Three hours and twenty
        /// minutes gives TotalHours 3.33, floored to "3小时前". Anything over five days is shown as a
        /// full date and time.
        /// </summary>
        public string GetCurrentDateTime(object date)
        {

            ;
            {
                if (date.Equals(System.DBNull.Value) || date.ToString() == "")
                    return "";
                DateTime now = DateTime.Now;
                DateTime dtTemp2 = Convert.ToDateTime(date);
                TimeSpan ts = now.Subtract(dtTemp2);
                if (ts.TotalDays > 5)
                {
                    return dtTemp2.ToString("yyyy-MM-dd HH:mm");
                }
                else if (ts.TotalDays > 1)
                {
                    return string.Format("{0}天前", Math.Floor(ts.TotalDays));
                }
                else if (ts.TotalHours > 1)
                {
                    return string.Format("{0}小时前", Math.Floor(ts.TotalHours));
                }
                else if (ts.TotalMinutes > 1)
                {
                    return string.Format("{0}分钟前", (int)Math.Floor(ts.TotalMinutes));
                }
                else if (ts.TotalSeconds >= 1)
                {
                    return string.Format("{0}秒前", (int)Math.Floor(ts.TotalSeconds));
                }
                else
                {
                    return "刚刚";
                }
            }
        }

        /// <summary>
        /// Times are integers of the form HMM or HHMM: 930 gives "09:30" and 1430 gives "14:30". An
        /// empty or "-1" start means all day, whatever the end is.
        /// </summary>
        public string GetFormatTime(object sTime, object eTime)
        {
            string tm = sTime.ToString();
            string minFrom = "";
            string minTo = "";
            if (tm == "" || tm == "-1")
                return "全天";
            // "0" is handled apart from the others because a one-character value can't be split
            // into hours and a last two digits.
            if (tm == "0")
                minFrom = "00:00";
            else if (tm == "30")
                minFrom = "00:30";
            else
                minFrom = tm.Substring(0, tm.Length - 2).PadLeft(2, '0') + ":" + tm.Substring(tm.Length - 2);

            tm = eTime.ToString();

            if (tm == "0")
                minTo = "00:00";
            else if (tm == "30")
                minTo = "00:30";
            else
                minTo = tm.Substring(0, tm.Length - 2).PadLeft(2, '0') + ":" + tm.Substring(tm.Length - 2);
            return minFrom + " ~ " + minTo;
        }

        /// <summary>
        /// Both dates give an inclusive day range; only start gives field &gt;= start; only end
        /// matches that single day. With neither, nothing is added to the list.
        /// </summary>
        public void SetDateWhere(string field, string start, string end, IList<string> where)
        {
            if (start != "" || end != "")
            {
                if (start != "" && end != "")
                    where.Add(string.Format(" (DATEDIFF(d,'{0}',{2})>=0 and DATEDIFF(d,'{1}',{2})<=0 )", start, end, field));
                else if (start != "")
                    where.Add(string.Format(" {1}>='{0}'", start, field));
                else
                    where.Add(string.Format(" dateDiff(d,{1},'{0}')=0 ", end, field));
            }
        }

        /// <summary>
        /// Like SetDateWhere, but a range with different ends is compared to the second, so start
        /// and end should carry times. Equal start and end fall back to a whole-day match.
        /// </summary>
        public void SetDateWhereB(string field, string start, string end, IList<string> where)
        {
            if (start != "" || end != "")
            {

                if (start != "" && end != "")
                {
                    if (start == end)
                        where.Add(string.Format(" dateDiff(d,{1},'{0}')=0 ", end, field)); //开始与结束为同一天时按天比较
                    else
                        where.Add(string.Format(" (DATEDIFF(s,'{0}',{2})>=0 and DATEDIFF(s,'{1}',{2})<=0 )", start, end, field));
                }
                else if (start != "")
                    where.Add(string.Format(" {1}>='{0}'", start, field));
                else
                    where.Add(string.Format(" dateDiff(d,{1},'{0}')=0 ", end, field));
            }
        }

        /// <summary>
        /// Same conditions as SetDateWhere, returned as a string; "" when both ends are empty.
        /// </summary>
        public string GetDateWhere(string field, string start, string end)
        {
            if (start != "" || end != "")
            {
                if (start != "" && end != "")
                    return string.Format(" (DATEDIFF(d,'{0}',{2})>=0 and DATEDIFF(d,'{1}',{2})<=0 )", start, end, field);
                else if (start != "")
                    return string.Format(" {1}>='{0}'", start, field);
                else
                    return string.Format(" dateDiff(d,{1},'{0}')=0 ", end, field);
            }
            else
                return "";
        }

        public string GetDoubleString(object value)
        {
            // Formats with two decimals and removes ".00", so 3 gives "3" while 3.5 stays "3.50".
            if (string.IsNullOrEmpty(value.ToString()))
                return "";
            string doubleStr = Convert.ToDouble(value).ToString("F2");
            return doubleStr.Replace(".00", "");
        }

        public string GetDoubleString(object value, int num)
        {
            if (string.IsNullOrEmpty(value.ToString()))
                return "0";
            // The "N" format adds group separators, so 1234.5 with num 2 gives "1,234.50" under an
            // invariant-style culture. An empty value gives "0".
            return Convert.ToDouble(value).ToString("N" + num.ToString());
        }

        public string GetDoubleString(object value, string txt)
        {
            if (string.IsNullOrEmpty(value.ToString()))
                return txt;
            // Values below 1, including zero and negatives, give txt instead of a number.
            if (Convert.ToDouble(value) < 1)                return txt;
            return GetDoubleString(value);
        }

        public string GetDayByDate(object date)
        {
            DateTime now = DateTime.Now;
            if (date.ToString() == "")
                return "己过期";
            DateTime dtTemp2 = Convert.ToDateTime(date);
            // TimeSpan.Days truncates toward zero, so any date less than 24 hours away, whether
            // before or after now, gives 0 and shows "今天".
            TimeSpan temp = dtTemp2 - now;
            if (temp.Days < 0)
                return "己过期";
            else if (temp.Days == 0)
                return "今天";
            else
                return temp.Days.ToString() + "天";
        }

        public string GetWithEmptyString(object result, string nullStr)
        {
            if (result == null)
                return nullStr;
            return result.ToString().Length > 0 ? result.ToString() : nullStr;
        }

        /// <summary>
        /// Returns a boxed int; if either side is empty, the result is 0.
        /// </summary>
        public object GetMinuteNum(object aNum, object num)
        {
            if (aNum.ToString() == "" || num.ToString() == "")
                return 0;
            return Convert.ToInt32(aNum) - Convert.ToInt32(num);
        }

        public double GetDoubleMinuteNum(object aNum, object num)
        {
            // Both values must convert to double; empty text throws here, unlike GetMinuteNum.
            return Convert.ToDouble(aNum) - Convert.ToDouble(num);
        }

        public string GetDoubleMinuteString(object aNum, object num)
        {
            return this.GetDoubleString(Convert.ToDouble(aNum) - Convert.ToDouble(num));
        }

        #endregion

        /// <summary>
        /// An expiry time already in the past plus no-cache headers keep browsers and proxies from
        /// reusing the page.
        /// </summary>
        public void SetPageExpires()
        {
            Response.Buffer = true;
            Response.ExpiresAbsolute = DateTime.Now.AddSeconds(-1);
            Response.Expires = 0;
            Response.AddHeader("pragma", "no-cache");
            Response.AddHeader("cache-control", "private");
            Response.CacheControl = "no-cache";
        }


        /// <summary>
        /// 获取当前链接加上某个参数然后在组合(不包含页码参数)
        /// </summary>
        /// <param name="parm">要加在参数名</param>
        /// <returns>返回当前链接+参数组合</returns>
        public string GetCurrentUrl(string url, string parm, string nshow)
        {
            // Rebuilds the current query string, drops the parameter whose name matches parm's
            // name and the one named nshow, then adds parm at the end. With query "?a=1&p=2&b=3",
            // parm "p=5" and nshow "b", the result is "?a=1&p=5".
            string cparm = HttpContext.Current.Request.Url.Query;
            StringBuilder s = new StringBuilder();
            s.Append(url + "?");
            if (cparm != "")
            {
                // Removes the leading '?' that Request.Url.Query includes.
                cparm = cparm.Substring(1);
                string tmps = parm.Split('=')[0];
                string[] parms = cparm.Split('&');
                for (int i = 0; i < parms.Length; i++)
                {
                    if (parms[i].Split('=')[0] != tmps && parms[i].Split('=')[0] != nshow)
                        s.Append(parms[i] + "&");
                }
            }
            s.Append(parm);
            return s.ToString();
        }

        /// <summary>
        /// 获取当前链接加上某个参数然后在组合(不包含页码参数)
        /// </summary>
        /// <param name="parm">要加在参数名</param>
        /// <param name="nshow">去掉的参数名</param>
        /// <returns>返回当前链接+参数组合</returns>
        public string GetCurrentUrl(string parm, string nshow)
        {
            return this.GetCurrentUrl("", parm, nshow);
        }

        public string GetCurrentUrl(string parm)
        {
            return this.GetCurrentUrl("", parm, "");
        }

        public bool UrlParmsCheck(string parms)
        {

            return Utils.CommonHelper.UrlParmsCheck(parms);
        }

        public bool UrlPostParmsCheck(string parms)
        {
            return Utils.CommonHelper.UrlPostParmsCheck(parms);
        }

        /// <summary>
        /// 获取GET参数值为int类型
        /// </summary>
        /// <param name="parm">get参数名</param>
        /// <returns>返回int类型结果</returns>
        public int GetInt(string parm)
        {
            return Utils.CommonHelper.GetInt(parm);
        }

        /// <summary>
        /// 获取POST参数值为int类型
        /// </summary>
        /// <param name="parm">post参数名</param>
        /// <returns>返回int类型结果</returns>
        public int GetPostInt(string param)
        {
            return Utils.CommonHelper.GetPostInt(param);
        }

        public double GetDouble(string param)
        {
            // An empty value gives 0.0; other text must parse as a double, or Convert throws.
            string tmp = GetString(param);
            if (tmp == "")
                return 0.0;
            else
                return Convert.ToDouble(tmp);
        }

        public double GetPostDouble(string param)
        {
            string tmp = GetPostString(param);
            if (tmp == "")
                return 0.0;
            else
                return Convert.ToDouble(tmp);
        }

        /// <summary>
        /// 清除文本中的脚本、样式等危险内容
        /// </summary>
        /// <param name="htmlText">要清理的文本</param>
        /// <returns></returns>
        public static string cleanHtml(string htmlText)
        {
            // Null stays null, and whitespace-only input becomes "" after Trim.
            if (htmlText == null) return null;
            htmlText = htmlText.Trim();
            if (htmlText.Length == 0) return htmlText;
            // Case-insensitive patterns removed in order: whole script and style blocks go before
            // the bare "<script" and "<!--" patterns, so a complete block is removed as one piece.
            string[] forbiddenRegexList = {"expression\\((.*?)\\)", //js expression
                        "eval\\((.*?)\\)",//js eval()
                        "<script[^>]*?>[\\s\\S]*?</script>",//js script
                        "<style[^>]*?>[\\s\\S]*?</style>",
                        "<!--.*?-->",
                        "<script[^>]*?>",
                        "<!--",
                        "javascript:",
                        "vbscript:",
                        "onload(.*?)="};
            for (int i = 0; i < forbiddenRegexList.Length; i++)
                htmlText = System.Text.RegularExpressions.Regex.Replace(htmlText, forbiddenRegexList[i], "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            htmlText = htmlText.Replace("--", "- -").Replace("'", "＇").Replace("/*", "/ *"); ;
            return htmlText;
        }

        public string GetString(string param)
        {
            // Every GET string read through the page passes cleanHtml; the numeric readers get
            // their text through this method as well.
            string str = Utils.CommonHelper.GetString(param);
            str = cleanHtml(str);
            return str;
        }

        /// <summary>
        /// 获取Post参数值为string类型
        /// </summary>
        /// <param name="parm">post参数名</param>
        /// <returns></returns>
        public string GetPostString(string param)
        {
            // Trimmed before cleaning, so leading or trailing spaces in the posted value never
            // reach the page.
            string str = Utils.CommonHelper.GetPostString(param).Trim();
            str = cleanHtml(str);
            return str;
        }

        public string GetDeepString(params string[] parms)
        {
            string str = Utils.CommonHelper.GetDeepString(parms);
            str = cleanHtml(str);
            return str;
        }

        public string GetHttpDecodeString(string parm)
        {
            // Cleaned both before and after URL decoding, because decoding can produce text that
            // was encoded the first time.
            string str = HttpUtility.UrlDecode(this.GetString(parm));
            str = cleanHtml(str);
            return str;
        }

        public string GetHttpDecodeString(string parm, System.Text.Encoding coding)
        {
            string str = HttpUtility.UrlDecode(this.GetString(parm), coding);
            str = cleanHtml(str);
            return str;
        }

        public int GetDeepIndex(params string[] parms)
        {
            return Utils.CommonHelper.GetDeepIndex(parms);
        }

        #region 页面图层处理
        public void ShowScript(string script)
        {
            // Always registered under the key "alt"; RegisterStartupScript ignores a second script
            // with the same type and key in one request.
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), "alt", "<script>" + script + "</script>");
        }
        /// <summary>
        /// 显示提示对话框
        /// </summary>
        /// <param name="msg"></param>
        public void ShowMsg(string msg)
        {
            this.ShowMsg("提示", msg);
        }

        public void ShowMsg(string title, string msg)
        {
            this.ShowMsg(title, msg, "");
        }

        public void ShowMsg(string title, string msg, string func)
        {
            // The message is escaped for a JavaScript string, but func is added after the alert as
            // script text. The title is the registration key, so two messages with the same title
            // in one request show only the first.
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), title, "<script>alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');" + func + "</script>");
        }

        //在右上角显示一个消息，具有动画显示效果

        public void ShowResult(string msg)
        {
            this.ShowResult(msg, "");
        }

        public void ShowResult(string msg, string func)
        {
            // Single quotes in func become double quotes because func is placed inside a
            // single-quoted argument of resultShow.
            func = func.Replace("'", "\"");
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), "result", "<script>$(document).ready( function(){ resultShow('" + msg + "','" + func + "');});</script>");
        }
        #endregion
    }

    /// <summary>
    /// Per-day start and end date-times, read from the Redis hash "distime" with the day string as
    /// the field. The values are used directly as the window bounds in the SQL fragments.
    /// </summary>
    public class DisTime
    {
        public DisTime(string _stime, string _etime)
        {
            this.stime = _stime;
            this.etime = _etime;
        }

        public string stime { get; set; }
        public string etime { get; set; }
    }

    public class cplObj
    {
        public int pid { get; set; }
        public string pname { get; set; }
        public int count { get; set; }

        public cplObj()
        {
        }
    }

    /// <summary>
    /// The one-argument Encrypt and Decrypt use the class-level key and iv; the overloads take them
    /// as parameters. Their UTF-8 bytes are used directly as key and IV, so the byte lengths must
    /// be valid for Rijndael with a 128-bit block.
    /// </summary>
    public class DecryptHelper
    {
        #region 加密、解密 

        private static string key = "KEY_PLACEHOLDER1";
        private static string iv = "IV_PLACEHOLDER01";

        public static string Encrypt(string toEncrypt)
        {
            return Encrypt(toEncrypt, key, iv);
        }

        public static string Encrypt(string toEncrypt, string key, string iv)
        {
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] ivArray = System.Text.Encoding.UTF8.GetBytes(iv);
            byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(toEncrypt);

            // A 128-bit block with CBC and PKCS7 padding; the key given below sets the actual key
            // size.
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.BlockSize = 128;
            rDel.KeySize = 256;
            rDel.FeedbackSize = 128;
            rDel.Padding = PaddingMode.PKCS7;

            rDel.Key = keyArray;
            rDel.IV = ivArray;
            rDel.Mode = CipherMode.CBC;

            ICryptoTransform cTransform = rDel.CreateEncryptor();
            // The whole input is encrypted in one TransformFinalBlock call and returned as Base64.
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        public static string Decrypt(string toDecrypt)
        {
            return Decrypt(toDecrypt, key, iv);
        }

        /// <summary>
        /// Reverses Encrypt: the text is Base64-decoded, decrypted with the same mode and padding,
        /// and read back as UTF-8. Input that is not valid Base64 throws.
        /// </summary>
        public static string Decrypt(string toDecrypt, string key, string iv)
        {
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] ivArray = System.Text.Encoding.UTF8.GetBytes(iv);
            byte[] toEncryptArray = Convert.FromBase64String(toDecrypt);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.IV = ivArray;
            rDel.Mode = CipherMode.CBC;
            rDel.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = rDel.CreateDecryptor();

            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return System.Text.Encoding.UTF8.GetString(resultArray);
        }



        #endregion



    }
}
