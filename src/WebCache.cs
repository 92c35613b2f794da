/*
 * Loads lookup tables, menus, rankings and other query results from SQL Server and keeps them in
 * the ASP.NET HttpRuntime cache under fixed or parameter-built string keys, each with an absolute
 * expiry measured in minutes. Each cached getter checks the cache, takes its own lock object,
 * checks again, and only then queries the database and stores the result, so concurrent first
 * requests usually run one query. Several list properties also keep the loaded object in a static
 * field and compare it by reference with the cache entry to notice expiry. GetDicItemList turns
 * dictionary rows into DicItem objects, and the paging helpers wrap the sp_PageView stored
 * procedure and write totals back onto the passed DataStruct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace SiteCore
{
    /// <summary>
    /// 网站缓存
    /// </summary>
    public class WebCache 
    {

        #region 公共缓存
        /// <summary>
        /// 增加缓存 key 默认180分钟
        /// </summary>
        /// <param name="cKey"></param>
        /// <param name="cValue"></param>
        public static void AddCache(string cKey, object cValue)
        {
            // Defaults to 180 minutes; like AddCacheTime, it does nothing if the key is already
            // present, so it cannot replace an unexpired value.
            WebCache.AddCacheTime(cKey, cValue, 180);

        }

        /// <summary>
        /// 带时间戳的缓存
        /// </summary>
        /// <param name="cKey"></param>
        /// <param name="cValue"></param>
        /// <param name="hour">时间 小时</param>
        public static void AddCacheWithTime(string cKey, object cValue, double hour)
        {
            // Reaches the cache through HttpContext.Current, which is null outside a request, so
            // this overload only works while a request is being handled; its expiry is in hours
            // rather than minutes.
            if (System.Web.HttpContext.Current.Cache[cKey] == null && cValue != null)
            {
                // TimeSpan.Zero means no sliding expiration: the entry lives until the absolute
                // time, however often it is read.
                System.Web.HttpContext.Current.Cache.Add(cKey, cValue, null, System.DateTime.Now.AddHours(hour), System.TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Normal, null);
            }
        }

        /// 以分钟计时间戳缓存
        /// <summary>
        /// 增加缓存 key time分钟
        /// </summary>
        /// <param name="cKey"></param>
        /// <param name="cValue"></param>
        /// <param name="cTime"></param>
        public static void AddCacheTime(string cKey, object cValue, double cTime)
        {
            // Cache.Add rejects a null value, hence the null check; an existing entry is left
            // untouched, so the first stored value wins until it expires. With cTime 12, an entry
            // added at 10:00 stays until 10:12 even if newer data is offered at 10:05.
            if (System.Web.HttpRuntime.Cache[cKey] == null && cValue != null)
            {
                System.Web.HttpRuntime.Cache.Add(cKey, cValue, null, System.DateTime.Now.AddMinutes(cTime), System.TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Normal, null);
            }
        }

        public static object GetCache(string cKey)
        {
            // Returns null when the key is missing or has expired; every getter below relies on
            // that null to decide whether to reload.
            return System.Web.HttpRuntime.Cache[cKey];
        }

        public static void RemoveCache(string cKey)
        {
            Utils.CommonHelper.RemoveCache(cKey);
        }
        #endregion

        #region 全局缓存
        /// <summary>
        /// 增加缓存
        /// </summary>
        /// <param name="cKey"></param>
        /// <param name="cValue"></param>
        /// <param name="cTime"></param>
        public static void AddRunCacheTime(string cKey, object cValue, double cTime)
        {
            // Same rules as AddCacheTime: null values are skipped and an unexpired entry is never
            // overwritten.
            if (System.Web.HttpRuntime.Cache[cKey] == null && cValue != null)
            {
                System.Web.HttpRuntime.Cache.Add(cKey, cValue, null, System.DateTime.Now.AddMinutes(cTime), System.TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Normal, null);
            }
        }

        public static object GetRunCache(string cKey)
        {
            return System.Web.HttpRuntime.Cache[cKey];
        }

        public static void RemoveRunCache(string cKey)
        {
            // The presence check makes the call a no-op for keys that are already gone.
            if (System.Web.HttpRuntime.Cache[cKey] != null)
                System.Web.HttpRuntime.Cache.Remove(cKey);
        }
        #endregion

        /// <summary>
        /// 字典数据
        /// </summary>
        /// <param name="dicType"></param>
        /// <returns></returns>
        public static DataTable GetDicData(DicType dicType)
        {
            return GetDicData(dicType, "");
        }

        public static DataTable GetDicData(DicType dicType, string sWhere)
        {
            // The enum member name selects the class: a DicType member X resolves "DicX", so
            // renaming an enum member changes which class is created.
            string reflectionClass = "Dic" + dicType.ToString();
            // The cast throws InvalidCastException when the created object does not derive from
            // BizCom.DicSysBase.
            BizCom.DicSysBase ds = (BizCom.DicSysBase)WebHelper.GetReflectionObject(reflectionClass);
            return ds.GetDataTable(sWhere);
        }

        private static readonly object dicObj = new object(); //字典对象锁
        /// <summary>
        /// 获取缓存的字典数据
        /// </summary>
        /// <param name="dicType"></param>
        /// <returns></returns>
        public static DataTable GetCacheDicData(DicType dicType, string sWhere, string cacheId)
        {
            // Double-checked lookup: the unlocked test keeps hits cheap, and the repeated test
            // inside the lock stops a thread that waited from querying again after another thread
            // filled the entry.
            if (GetCache(cacheId) == null)
            {
                lock (dicObj)
                {
                    if (GetCache(cacheId) == null)
                    {
                        string reflectionClass = "Dic" + dicType.ToString();
                        BizCom.DicSysBase ds = (BizCom.DicSysBase)WebHelper.GetReflectionObject(reflectionClass);
                        DataTable dt = ds.GetDataTable(sWhere);
                        // The table is stored under the class name ("Dic" plus the enum name)
                        // through AddCache for 180 minutes, while both checks and the final read
                        // use cacheId. A later call therefore finds this table only when cacheId
                        // equals that class name, and sWhere is part of neither key.
                        AddCache(reflectionClass, dt); //增加缓存   
                        return dt;
                    }
                }
            }
            // Gives null if the entry expired between the checks; an entry under cacheId that is
            // not a DataTable makes the cast throw.
            return (DataTable)GetCache(cacheId);
        }

        public static List<DicItem> GetDicItemList(string table)
        {
            // Defaults: display text comes from the Name column and the numeric ID from the ID
            // column.
            return GetDicItemList(table, "", "Name", "ID");
        }

        /// <summary>
        /// 获取字典项
        /// </summary>
        public static List<DicItem> GetDicItemList(string table, string where)
        {
            return GetDicItemList(table, where, "Name", "ID");
        }

        /// <summary>
        /// key names the column read into Name and value names the column converted to the integer
        /// ID; GetCityArea passes "Code" as value, so such codes must parse as integers.
        /// </summary>
        public static List<DicItem> GetDicItemList(string table, string where, string key, string value)
        {
            // An empty or missing result yields an empty list, never null.
            List<DicItem> items = new List<DicItem>();
            DataTable dt = BizCom.DicSysBase.GetTable(table, where);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Optional fields are filled only when the table has the matching column, detected
                // once before the loop; without ParentID, every item keeps its default ParentID.
                bool IsParent = dt.Columns.Contains("ParentID");
                bool IsCode = dt.Columns.Contains("Code");
                bool IsLng = dt.Columns.Contains("Lng");
                bool IsLat = dt.Columns.Contains("Lat");
                // Unlike the other flags, this one depends on the table name: any name containing
                // "industry" in any letter case, such as LC_DicIndustry, must have an IsTakeMeal
                // column, or the row lookup below throws.
                bool IsIndustry = table.IndexOf("industry", StringComparison.OrdinalIgnoreCase) != -1;
                bool HasMcount = dt.Columns.Contains("Mcount");
                foreach (DataRow dr in dt.Rows)
                {
                    DicItem item = new DicItem();
                    item.Name = dr[key].ToString();
                    // Convert.ToInt32 throws on DBNull, so ParentID and Mcount values must not be
                    // NULL; Code, Lng and Lat become empty strings when NULL, through ToString.
                    if (IsParent) item.ParentID = Convert.ToInt32(dr["ParentID"]);
                    if (IsCode) item.Code = dr["Code"].ToString();
                    if (IsLng) item.Lng = dr["Lng"].ToString();
                    if (IsLat) item.Lat = dr["Lat"].ToString();
                    if (IsIndustry) item.IsTakeMeal = Convert.ToBoolean(dr["IsTakeMeal"]);
                    if (HasMcount) item.Mcount = Convert.ToInt32(dr["Mcount"]);
                    // Convert.ToInt32 also parses text columns, so a Code of "123456" becomes
                    // 123456, and non-numeric text throws FormatException.
                    item.ID = Convert.ToInt32(dr[value]);
                    items.Add(item);
                }
            }
            return items;
        }

        public static List<DicItem> GetDicItemList(DataTable dt)
        {
            return GetDicItemList(dt, "Name", "ID");
        }

        /// <summary>
        /// Fills only Name and ID from a table that is already loaded; the ID column follows the
        /// same NULL and format rules as the string overload.
        /// </summary>
        public static List<DicItem> GetDicItemList(DataTable dt, string Name, string ID)
        {
            List<DicItem> items = new List<DicItem>();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    DicItem item = new DicItem();
                    item.Name = dr[Name].ToString();
                    item.ID = Convert.ToInt32(dr[ID]);
                    items.Add(item);
                }
            }
            return items;
        }
        public static void ddlBindDicData(System.Web.UI.WebControls.DropDownList sel, DicType dicType, string insertSel, string where)
        {
            ddlBindDicData(sel, dicType, "Name", "ID", insertSel, where);
        }

        /// <summary>
        /// Binds straight from the database through GetDicData on each call, without caching.
        /// </summary>
        public static void ddlBindDicData(System.Web.UI.WebControls.DropDownList sel, DicType dicType, string name, string value, string insertSel, string where)
        {
            sel.DataSource = WebCache.GetDicData(dicType, where);
            sel.DataTextField = name;
            sel.DataValueField = value;
            sel.DataBind();
            // An empty insertSel adds no prompt; otherwise a prompt with value "0" is put first
            // and selected, so a selected value of "0" means the prompt is chosen.
            if (insertSel != "")
            {
                sel.Items.Insert(0, new System.Web.UI.WebControls.ListItem(insertSel, "0"));
                sel.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Static mirror of the "taskType" cache entry; its value is trusted only while it is the
        /// very object stored in the cache.
        /// </summary>
        static List<DicItem> _taskType;
        static readonly object TaskTypeCache_Flag = new object();
        /// <summary>
        /// 任务分类缓存
        /// </summary>
        public static List<DicItem> TaskType
        {
            get
            {
                // The comparison is by reference: when the entry has expired (null) or holds a
                // different list, the field is refreshed; otherwise the field is returned without
                // touching the database.
                if (_taskType == null || GetCache("taskType") != _taskType)
                {
                    if (GetCache("taskType") == null)
                    {
                        lock (TaskTypeCache_Flag)
                        {
                            // A thread that waited on the lock while another loaded the list skips
                            // the query here and returns the field the other thread set.
                            if (GetCache("taskType") == null)
                            {
                                _taskType = WebCache.GetDicItemList("S_TaskType");
                                WebCache.AddCache("taskType", _taskType);
                            }
                        }
                    }
                    else
                    {
                        // Adopts the list already in the cache, such as one stored by another
                        // request, so the field and the cache agree again; a non-list entry under
                        // the key would make the property return null.
                        _taskType = GetCache("taskType") as List<DicItem>;
                    }
                }
                return _taskType;
            }
        }

        /// <summary>
        /// Same field-plus-cache pattern as TaskType, over S_ShopType under key "shopType", kept
        /// 180 minutes.
        /// </summary>
        static List<DicItem> _shopType;
        static readonly object ShopTypeCache_Flag = new object();
        /// <summary>
        /// 商铺分类缓存
        /// </summary>
        public static List<DicItem> ShopType
        {
            get
            {
                if (_shopType == null || GetCache("shopType") != _shopType)
                {
                    if (GetCache("shopType") == null)
                    {
                        lock (ShopTypeCache_Flag)
                        {
                            if (GetCache("shopType") == null)
                            {
                                _shopType = WebCache.GetDicItemList("S_ShopType");
                                WebCache.AddCache("shopType", _shopType);
                            }
                        }
                    }
                    else
                    {
                        _shopType = GetCache("shopType") as List<DicItem>;
                    }
                }
                return _shopType;
            }
        }

        /// <summary>
        /// 表单用户强类缓存
        /// </summary>
        static readonly object formIdCache_Flag = new object();
        /// <summary>
        /// Same pattern as TaskType under key "formTable", but it holds a query result rather than
        /// a DicItem list.
        /// </summary>
        private static DataTable _formTable = null;
        public static DataTable FormTable
        {
            get
            {
                if (_formTable == null || GetCache("formTable") != _formTable)
                {
                    if (GetCache("formTable") == null)
                    {
                        lock (formIdCache_Flag)
                        {
                            if (GetCache("formTable") == null)
                            {
                                // One row per user, with that user's number of S_WxFormId rows as
                                // fc; a user with 3 stored rows yields fc = 3.
                                string sql = @"select userid,COUNT(0) as fc from dbo.S_WxFormId group by UserID";
                                _formTable = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                                // Kept 480 minutes, i.e. eight hours, so rows added in the
                                // meantime do not change the counts until the entry expires.
                                WebCache.AddCacheTime("formTable", _formTable, 480);
                            }
                        }
                    }
                    else
                    {
                        _formTable = GetCache("formTable") as DataTable;
                    }
                }
                return _formTable;
            }
        }

        static readonly object CopTypeCache_Flag = new object();
        /// <summary>
        /// Same pattern as TaskType, over S_CopType under key "copType".
        /// </summary>
        private static List<DicItem> _copType = null;
        /// <summary>
        /// 认证分类
        /// </summary>
        public static List<DicItem> CopType
        {
            get
            {
                if (_copType == null || GetCache("copType") != _copType)
                {
                    if (GetCache("copType") == null)
                    {
                        lock (CopTypeCache_Flag)
                        {
                            if (GetCache("copType") == null)
                            {
                                _copType = WebCache.GetDicItemList("S_CopType");
                                WebCache.AddCache("copType", _copType);
                            }
                        }
                    }
                    else
                    {
                        _copType = GetCache("copType") as List<DicItem>;
                    }
                }
                return _copType;
            }
        }

        /// <summary>
        /// 中奖信息
        /// </summary>
        static readonly object PrizeView_Flag = new object();
        /// <summary>
        /// One field serves every item/date key; it is reset from the cache or the database
        /// whenever it is not the object cached under the requested key.
        /// </summary>
        private static DataView _prizeView;
        public static DataView GetPrizeView(string item, string date)
        {
            // Each item and date string gets its own entry; null parts become empty text in the
            // key, so item null and date "x" give "PrizeView__x".
            string key = "PrizeView_" + item + "_" + date;
            if (_prizeView == null || GetCache(key) != _prizeView)
            {
                if (GetCache(key) == null)
                {
                    lock (PrizeView_Flag)
                    {
                        if (GetCache(key) == null)
                        {
                            // datediff(d, termtime, @date) = 0 keeps rows whose termtime falls on
                            // the same calendar day as @date, whatever the time of day.
                            string str = "select * from s_prize where item=@item and datediff(d,termtime,@date)=0 ";
                            SqlParameter[] parameters = new SqlParameter[]{
                                new SqlParameter("@item", (object)item ?? DBNull.Value),
                                new SqlParameter("@date", (object)date ?? DBNull.Value)};
                            var dt = SQLData.DbHelper.DbConn.ExecuteDataset(CommandType.Text, str, parameters).Tables[0];
                            _prizeView = new DataView(dt);
                            // Kept only five minutes. Every caller receives the same DataView
                            // instance until then, so a RowFilter or Sort set by one caller is
                            // seen by the others.
                            WebCache.AddCacheTime(key, _prizeView, 5);
                        }
                    }
                }
                else
                {
                    _prizeView = GetCache(key) as DataView;
                }
            }
            return _prizeView;
        }

        /// <summary>
        /// Same pattern as TaskType, over S_GoodsType under key "goodsType"; GetGoodsType filters
        /// this list.
        /// </summary>
        static List<DicItem> _goodsType;
        static readonly object GoodsTypeCache_Flag = new object();
        /// <summary>
        /// 淘物分类
        /// </summary>
        public static List<DicItem> GoodsType
        {
            get
            {
                if (_goodsType == null || GetCache("goodsType") != _goodsType)
                {
                    if (GetCache("goodsType") == null)
                    {
                        lock (GoodsTypeCache_Flag)
                        {
                            if (GetCache("goodsType") == null)
                            {
                                _goodsType = WebCache.GetDicItemList("S_GoodsType");
                                WebCache.AddCache("goodsType", _goodsType);
                            }
                        }
                    }
                    else
                    {
                        _goodsType = GetCache("goodsType") as List<DicItem>;
                    }
                }
                return _goodsType;
            }
        }

        public static List<DicItem> GetGoodsType(string sIds)
        {
            int id = 0;
            // sIds is a comma-separated chain of IDs whose last entry selects the children to
            // list; a null sIds throws here.
            var sArr = sIds.Split(',');
            // "3,17" gives id 17, so the result holds the children of 17 plus items 3 and 17
            // themselves, ordered by ID. An empty string leaves id 0 and returns the top-level
            // items; a trailing comma or a non-numeric last part throws FormatException.
            if (!sIds.Equals("")) id = Convert.ToInt32(sArr[sArr.Length - 1]);
            // Membership is tested on the ID text, so "017" matches no item even though parsing
            // still yields 17 for the parent test.
            return GoodsType.Where(t => t.ParentID == id || sArr.Contains(t.ID.ToString())).OrderBy(t => t.ID).ToList();
        }

        static readonly object DicIndustryCache_Flag = new object();
        private static List<DicItem> _dicIndustryCache = null;
        /// <summary>
        /// 行业分类
        /// </summary>
        public static List<DicItem> IndustryCache
        {
            get
            {
                // Built anew on each call from the cached full list, leaving out takeaway entries;
                // changing the returned list does not touch the cache, though the DicItem objects
                // are shared.
                return DicIndustryCache.Where(t => !t.IsTakeMeal).ToList();
            }
        }

        /// <summary>
        /// 外卖行业分类
        /// </summary>
        public static List<DicItem> MealIndustryCache
        {
            get
            {
                // Only takeaway entries below the root level: items with ParentID 0 are left out
                // even when flagged.
                return DicIndustryCache.Where(t => t.ParentID != 0 && t.IsTakeMeal).ToList();
            }
        }

        /// <summary>
        /// 所有行业分类
        /// </summary>
        public static List<DicItem> DicIndustryCache
        {
            get
            {
                // Same pattern as TaskType under key "dicIndustry"; the table name contains
                // "industry", so GetDicItemList fills IsTakeMeal, which both filtered properties
                // rely on.
                if (_dicIndustryCache == null || GetCache("dicIndustry") != _dicIndustryCache)
                {
                    if (GetCache("dicIndustry") == null)
                    {
                        lock (DicIndustryCache_Flag)
                        {
                            if (GetCache("dicIndustry") == null)
                            {
                                _dicIndustryCache = WebCache.GetDicItemList("LC_DicIndustry");
                                WebCache.AddCache("dicIndustry", _dicIndustryCache);
                            }
                        }
                    }
                    else
                    {
                        _dicIndustryCache = GetCache("dicIndustry") as List<DicItem>;
                    }
                }
                return _dicIndustryCache;
            }
        }

        public static List<DicItem> GetIndustry(string sIds)
        {
            int id = 0;
            var sArr = sIds.Split(',');
            if (!sIds.Equals("")) id = Convert.ToInt32(sArr[sArr.Length - 1]);
            // Same ID-chain rule as GetGoodsType, but applied to IndustryCache, so takeaway
            // categories never appear.
            return IndustryCache.Where(t => t.ParentID == id || sArr.Contains(t.ID.ToString())).OrderBy(t => t.ID).ToList();
        }

        /// <summary>
        /// 获取市级 东莞
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        static readonly object cityZoneFlag = new object();
        public static List<DicItem> GetCityZone(string code)
        {
            // A null code gives the key "dicCityZone_" and, through the null coalescing below, an
            // empty code in the query.
            string key = "dicCityZone_" + code;
            if (GetCache(key) == null)
            {
                lock (cityZoneFlag)
                {
                    if (GetCache(key) == null)
                    {
                        // The subquery turns the region with the given Code into a pattern such as
                        // '%|12|%' for ID 12, so every region whose Path contains that ID between
                        // pipe signs is returned. Single quotes in code are doubled before it is
                        // placed in the literal.
                        var dic = WebCache.GetDicItemList("LC_DicRegion", string.Format("Path like (select '%|'+convert(varchar,ID)+'|%' from Lc_Dicregion where Code='{0}')", (code ?? "").Replace("'", "''")));
                        WebCache.AddCache(key, dic);
                        return dic;
                    }
                }
            }
            return WebCache.GetCache(key) as List<DicItem>;
        }

        /// <summary>
        /// 区级 
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        static readonly object cityAreaFlag = new object();
        public static List<DicItem> GetCityArea(string code)
        {
            string key = "dicCityArea_" + code;
            if (GetCache(key) == null)
            {
                lock (cityAreaFlag)
                {
                    if (GetCache(key) == null)
                    {
                        // Code "123456" selects undeleted regions whose Code starts with "1234",
                        // other than "123456" itself. A null code throws here, and a code shorter
                        // than four characters throws ArgumentOutOfRangeException. The ID column
                        // is Code, so each item's ID is the code parsed as an integer.
                        var dic = GetDicItemList("LC_DicRegion", "(Code like '" + code.Substring(0, 4).Replace("'", "''") + "%' and Code<>'" + code.Replace("'", "''") + "') and IsDel=0", "Name", "Code");
                        WebCache.AddCache(key, dic);
                        return dic;
                    }
                }
            }
            return WebCache.GetCache(key) as List<DicItem>;
        }
         
        /// <summary>
        /// 推荐征集
        /// </summary>
        static readonly object recTasksFlag = new object();
        public static DataTable GetRecTasks()
        {
            var key = "recTasks";
            if (GetCache(key) == null)
            {
                lock (recTasksFlag)
                {
                    if (GetCache(key) == null)
                    {
                        // Six random published tasks from the current calendar month; ordering by
                        // NEWID draws a new sample on each query.
                        var sql = "SELECT TOP 6 id,fee,title,pubtime FROM s_task where State=1 and DATEDIFF(m,pubtime,GETDATE())=0 ORDER BY NEWID()";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        // One-minute entry, so the random sample stays fixed for up to a minute.
                        WebCache.AddCacheTime(key, dt, 1);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 任务分类
        /// </summary>
        static readonly object taskTypeTableFlag = new object();
        public static DataTable GetTaskTypeTable()
        {
            var key = "taskTypeKey";
            if (GetCache(key) == null)
            {
                lock (taskTypeTableFlag)
                {
                    if (GetCache(key) == null)
                    {
                        var sql = "select id,name,sort from s_tasktype";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        // Twelve-minute entry; the other small type tables below use the same 12.
                        WebCache.AddCacheTime(key, dt, 12);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// app版本号
        /// </summary>
        static readonly object appVerFlag = new object();
        public static DataTable GetAppVer()
        {
            var key = "appVerKey";
            if (GetCache(key) == null)
            {
                lock (appVerFlag)
                {
                    if (GetCache(key) == null)
                    {
                        var sql = "select appname,appver,downfile from s_appver";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        // Uses AddCache, so version rows are kept 180 minutes.
                        WebCache.AddCache(key, dt);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 微信功能更新日志
        /// </summary>
        static readonly object appWeixinVer = new object();
        public static DataTable GeWeixinVer(string ps)
        {
            // The key keeps the raw ps text, so "5" and "05" are cached separately, each for 180
            // minutes.
            var key = "appWeixinVer" + ps;
            if (GetCache(key) == null)
            {
                lock (WebCache.appWeixinVer)
                {
                    if (GetCache(key) == null)
                    {
                        int top;
                        // A failed parse leaves top at 0, which gives a valid "top 0" query with
                        // no rows; only the parsed integer reaches the SQL text.
                        int.TryParse(ps, out top);
                        var sql = "select top " + top + " * from s_weixinver order by pubtime desc";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCache(key, dt);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 商铺服务分类
        /// </summary>
        static readonly object shopTypeTableFlag = new object();
        public static DataTable GetShopTypeTable()
        {
            var key = "shopTypeKey";
            if (GetCache(key) == null)
            {
                lock (shopTypeTableFlag)
                {
                    if (GetCache(key) == null)
                    {
                        var sql = "select id,name,sort from s_shoptype";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 12);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 每日运动排行榜
        /// </summary>
        static readonly object runRankFlag = new object();
        public static DataTable GetRunRank()
        {
            var key = "runRankFlag" ;
            if (GetCache(key ) == null)
            {
                lock (runRankFlag)
                {
                    if (GetCache(key) == null)
                    {
                        // Sums steps over the whole view per nickname, picture and sex and keeps
                        // the 30 highest; two rows of 4000 and 6000 steps for one user count as
                        // 10000.
                        var sql = @"select top 30 nickname,userpic,sex,SUM(step) as allstep from view_RunStep group by nickname,userpic,sex order by allstep desc";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 12);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 为你的步数点赞
        /// </summary>
        static readonly object curRunRankFlag = new object();
        public static DataTable GetCurRunRank(int uid)
        {
            // Not cached, so it queries on every call. cur is the number of S_RunStepLikes rows by
            // this user for each step row, 0 when there are none. Only rows updated today are
            // listed, and because uid is an int, only digits reach the SQL text.
            var sql = @"select top 30 id,nickname,userpic,sex,step as allstep,(select COUNT(0) from S_RunStepLikes where StepID=view_RunStep.ID and UserID="+uid+@") as cur,likes from view_RunStep where datediff(d,updatetime,GETDATE())=0 order by allstep desc";
            var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
            return dt;
        }

        /// <summary>
        /// 安心码类型
        /// </summary>
        static readonly object concealtypeFlag = new object();
        public static DataTable GetConcealType()
        {
            var key = "concealtype";
            if (GetCache(key) == null)
            {
                lock (concealtypeFlag)
                {
                    if (GetCache(key) == null)
                    {
                        // Same twelve-minute lookup pattern as GetTaskTypeTable.
                        var sql = "select id,name from s_concealtype";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 12);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 淘物分类
        /// </summary>
        static readonly object ewuTypeTableFlag = new object();
        public static DataTable GetEwuTypeTable()
        {
            var key = "ewuTypeKey";
            if (GetCache(key) == null)
            {
                lock (ewuTypeTableFlag)
                {
                    if (GetCache(key) == null)
                    {
                        var sql = "select id,name,sort from s_goodstype";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 12);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 认证分类
        /// </summary>
        static readonly object copTypeTableFlag = new object();
        public static DataTable GetCopTypeTable()
        {
            var key = "copTypeKey";
            if (GetCache(key) == null)
            {
                lock (copTypeTableFlag)
                {
                    if (GetCache(key) == null)
                    {
                        var sql = "select id,name,sort from s_coptype";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 12);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 未被占用的预约条件
        /// </summary>
        private static string getNoOrderWhere(string stime, string etime)
        {
            List<string> lstWhere = new List<string>();
            // Keeps bookings that overlap the window: a booking is excluded when it starts at or
            // after etime or ends at or before stime, compared to the minute. With a 10:00 to
            // 10:30 window, a 10:20–11:00 booking counts and a 10:30–11:00 booking does not. Both
            // times are inserted as literal strings.
            lstWhere.Add(string.Format("not(DATEDIFF(MINUTE,'{1}',StartTime)>=0 or DATEDIFF(MINUTE, '{0}', EndTime)<=0)", stime, etime));
            // Also drops state 0 bookings whose start is at least 15 minutes past, and any booking
            // whose state is above 1.
            lstWhere.Add(" not((state=0 and DATEDIFF(MINUTE,StartTime,GETDATE())>=15) or state>1)");
            return string.Join(" and ", lstWhere.ToArray());
        }

        /// <summary>
        /// 账号菜单
        /// </summary>
        static readonly object indexMenuFlag=new object();
        public static DataTable GetIndexMenu(int r)
        {
            var key = "indexMenu";
            // The r value picks one of three cache keys. The same two lists of values are repeated
            // in the query branch below and must stay identical, or a key would hold rows built
            // with another filter.
            if (r == 44 || r == 3899 || r == 3900 || r == 3901) key += "_r";
            else if (r == 40 || r == 3163 || r == 78 || r == 495 || r == 34) key += "_m";
            if (GetCache(key) == null)
            {
                lock (indexMenuFlag)
                {
                    if (GetCache(key) == null)
                    {
                        string str = "select * from s_menu";
                        // The "_r" values exclude tid 3, 6 and 1 as well as hidden items; the "_m"
                        // values get every row, hidden ones included; all other values get the
                        // visible items.
                        if (r == 44 || r == 3899 || r == 3900 || r == 3901)
                        {
                            str += " where tid not in(3,6,1) and isshow=1";
                        }
                        else if (!(r == 40 || r == 3163 || r == 78 || r == 495 || r == 34))
                            str += " where isshow=1";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(str).Tables[0];
                        // Each of the three variants is kept 120 minutes.
                        WebCache.AddCacheTime(key, dt, 120);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 自习室
        /// </summary>
        static readonly object labRoomFlag = new object();
        public static DataTable GetLabRoomTable()
        {
            var key = "labRoomKey";
            if (GetCache(key) == null)
            {
                lock (labRoomFlag)
                {
                    if (GetCache(key) == null)
                    {
                        //优化2次后结果
                        string stime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        string etime = DateTime.Now.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss");
                        StringBuilder sbSql = new StringBuilder();
                        // Three result sets come back in one batch: rooms, breaks and booking
                        // counts. opentime, closetime and onum are placeholder columns filled in
                        // the loop below, while the stored opening times arrive as ot.
                        sbSql.Append("select id,name,opentime as ot,'' as opentime,'' as closetime,cols,rows,colfields,holdperson as hperson,sort,code,seatnum,0 as onum from s_labstudyroom where ismeeting=0 order by sort ;");
                        // Breaks whose start day is today or later, earliest first, so the first
                        // match per room is its next break.
                        sbSql.Append("select * from s_labbreakoff where datediff(d,starttime,getdate())<=0 order by starttime asc;");
                        // Counts, per room, today's bookings that pass getNoOrderWhere for the
                        // window from now to 30 minutes later.
                        sbSql.AppendFormat("select roomid,count(0) as cnum from view_laborder where {1} and datediff(d,starttime,'{0}')=0 group by roomid", stime, getNoOrderWhere(stime, etime));//获取30分钟后预约的情况
                        DataSet ds = SQLData.DbHelper.DbConn.ExecuteDataset(sbSql.ToString());
                        DataTable dt = ds.Tables[0];
                        DataView dvCBreak = new DataView(ds.Tables[1]);
                        DataView dvOrderCount = new DataView(ds.Tables[2]);
                        // DayOfWeek gives Sunday as 0; moving it to 7 makes Monday to Sunday 1 to
                        // 7, so week - 1 never goes below 0, and getWeekDay wraps 7 and 8.
                        int week = (int)DateTime.Now.DayOfWeek;//今天在自然周中的那一天。隔7一直用虚拟周2作为默认值
                        if (week == 0) week = 7; //默认为这周 
                        string[] times = null;
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (dr["ot"].ToString() != "")
                            {
                                // ot holds seven '|'-separated entries indexed like DayOfWeek,
                                // Sunday first; rows with any other count keep an empty opentime.
                                times = dr["ot"].ToString().Split('|');
                                // Yesterday, today and tomorrow are copied in that order. On
                                // Sunday week is 7, giving indices 6, 0 and 1; on Monday week is
                                // 1, giving 0, 1 and 2.
                                if (times.Length == 7)
                                    dr["opentime"] = times[getWeekDay(week - 1)] + "|" + times[getWeekDay(week)] + "|" + times[getWeekDay(week + 1)];   //3天开放时间
                            }
                            // One DataView is reused with a new RowFilter per room; ids are
                            // numeric, so the filter needs no quotes.
                            dvCBreak.RowFilter = "roomid=" + dr["id"];
                            if (dvCBreak.Count > 0)
                            {
                                // Only the earliest break is written, as "start|end".
                                dr["closetime"] = dvCBreak[0]["starttime"] + "|" + dvCBreak[0]["endtime"];
                            }
                            dvOrderCount.RowFilter = "roomid=" + dr["id"];
                            if (dvOrderCount.Count > 0)
                            {
                                // Rooms with no qualifying bookings keep the placeholder 0.
                                dr["onum"] = dvOrderCount[0]["cnum"];
                            }
                        }
                        // Cached 25 minutes, so onum describes the 30-minute window as it stood at
                        // load time, not at read time.
                        WebCache.AddCacheTime(key, dt, 25);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 机器人讨论室
        /// </summary>
        static readonly object labDiscussFlag = new object();
        public static DataTable GetLabDiscussTable()
        {
            var key = "labDiscussKey";
            if (GetCache(key) == null)
            {
                lock (labDiscussFlag)
                {
                    if (GetCache(key) == null)
                    {
                        StringBuilder sbSql = new StringBuilder();
                        // closetime and cnum are placeholders; cnum stays 0 in this method.
                        sbSql.AppendFormat("select id,name,sort,hperson,facilities,opentime,'' as closetime,0 as cnum from s_labdiscuss order by name asc ;");
                        // Breaks tied to a discussion room whose end day is today or later.
                        sbSql.AppendFormat("select * from s_labbreakoff where discussid>0 and datediff(d,endtime,getdate())<=0  order by starttime asc;");
                        DataSet ds = SQLData.DbHelper.DbConn.ExecuteDataset(sbSql.ToString());
                        DataTable dt = ds.Tables[0];
                        DataView dvCBreak = new DataView(ds.Tables[1]);
                        List<string> lstTimes = new List<string>();
                        foreach (DataRow drDiscuss in dt.Rows)
                        {
                            lstTimes = new List<string>();
                            dvCBreak.RowFilter = "discussid=" + drDiscuss["id"];
                            if (dvCBreak.Count > 0)
                            {
                                foreach (DataRowView drvBreak in dvCBreak)
                                {
                                    lstTimes.Add(drvBreak["starttime"] + "|" + drvBreak["endtime"]);
                                }
                                // All breaks of a room are joined, so two breaks give
                                // "s1|e1,s2|e2"; rooms without breaks keep an empty closetime.
                                drDiscuss["closetime"] = string.Join(",", lstTimes.ToArray());//多个
                            }
                        }
                        // Ten-minute entry.
                        WebCache.AddCacheTime(key, dt, 10);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        private static int getWeekDay(int w)
        {
            // Wraps the two values past Saturday that GetLabRoomTable can pass, 7 for Sunday and 8
            // for Monday, back to DayOfWeek indices 0 and 1; any other value is returned
            // unchanged.
            if (w == 7) w = 0;//周日
            else if (w == 8) w = 1;
            return w;
        }

        /// <summary>
        /// 推荐淘物
        /// </summary>
        static readonly object recGoodsFlag = new object();
        public static DataTable GetRecGoods()
        {
            var key = "recGoods";
            if (GetCache(key) == null)
            {
                lock (recGoodsFlag)
                {
                    if (GetCache(key) == null)
                    {
                        // Six random goods published in the current calendar month, re-sampled at
                        // most once a minute because of the one-minute entry below.
                        var sql = "SELECT TOP 6 * FROM s_goods where State=1 and DATEDIFF(m,GPublishTime,GETDATE())=0 ORDER BY NEWID()";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 1);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 社区动态
        /// </summary>
        static readonly object recNewsFlag = new object();
        public static DataTable GetRecNews()
        {
            var key = "recNews";
            if (GetCache(key) == null)
            {
                lock (recNewsFlag)
                {
                    if (GetCache(key) == null)
                    {
                        // The six newest items with newstypeid 2; GetLineNews takes the ten newest
                        // of any type.
                        var sql = "SELECT TOP 6 id,title FROM s_news where newstypeid=2 order by addtime desc";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 1);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 资讯头条
        /// </summary>
        static readonly object lineNewsFlag = new object();
        public static DataTable GetLineNews()
        {
            var key = "lineNews";
            if (GetCache(key) == null)
            {
                lock (lineNewsFlag)
                {
                    if (GetCache(key) == null)
                    {
                        var sql = "SELECT TOP 10 id,title FROM s_news order by addtime desc";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        WebCache.AddCacheTime(key, dt, 1);
                        return dt;
                    }
                }
            }
            return WebCache.GetCache(key) as DataTable;
        }

        /// <summary>
        /// 所有行业协会
        /// </summary>
        static readonly object assnFlag = new object();
        public static DataView GetAssn()
        {
            var key = "assn";
            if (GetCache(key) == null)
            {
                // Locks lineNewsFlag, the same object GetLineNews uses, so the first loads of the
                // two methods wait on each other.
                lock (lineNewsFlag)
                {
                    if (GetCache(key) == null)
                    {
                        var sql = "select * FROM s_assn ";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
                        var dv = new DataView(dt);
                        // Cached as one shared DataView for 180 minutes; a RowFilter or Sort set
                        // by one caller applies to every other caller until the entry expires.
                        WebCache.AddCache(key, dv);
                        return dv;
                    }
                }
            }
            return WebCache.GetCache(key) as DataView;
        }

        /// <summary>
        /// 校园用户
        /// </summary>
        static readonly object zalberixUserFlag = new object();
        public static DataTable ZalberixUserTable
        {
            get
            {
                var key_ZalberixUser = "lyxyuser";
                if (GetCache(key_ZalberixUser) == null)
                {
                    lock (zalberixUserFlag)
                    {
                        if (WebCache.GetCache(key_ZalberixUser) == null)
                        {
                            var sql = "select * FROM s_lyxyuser ";
                            // Loaded through SqlHelper rather than the SQLData.DbHelper.DbConn
                            // used elsewhere, with all columns, and kept 180 minutes.
                            var dt = SqlHelper.ExecuteDataSet(sql).Tables[0];
                            WebCache.AddCache(key_ZalberixUser, dt);
                            return dt;
                        }
                    }
                }
                return WebCache.GetCache(key_ZalberixUser) as DataTable;
            }
        }

        private static object columnsObj = new object(); 
        public static DataTable GetGridColumns()
        {
            if (GetCache("grid_columns") == null)
            {
                lock (columnsObj)
                {
                    if (WebCache.GetCache("grid_columns") == null)
                    {
                        string str = "select * from ce_columns";
                        var dt = SQLData.DbHelper.DbConn.ExecuteDataset(str).Tables[0];
                        WebCache.AddCache("grid_columns", dt);
                        return dt;
                    }
                }
            }
            // Gives null if the entry vanished between the checks; a non-DataTable entry under
            // "grid_columns" makes the cast throw.
            return (DataTable)GetCache("grid_columns");
        }

        /// <summary>
        /// 泛用数据获取方法
        /// </summary>
        /// <param name="tableName">表名或sql语句</param>
        /// <param name="dStruct">条件</param>
        /// <returns></returns>
        public static DataTable GetData(string tableName, DataStruct dStruct)
        { 
            // Export requests skip paging and the stored procedure and run a plain query built
            // from the DataStruct parts; errors on this path are not caught.
            if (dStruct.isExport)
            {
                string Where = Utils.CommonHelper.CombineWhere(dStruct.MainWhere, dStruct.SecondWhere);
                StringBuilder str = new StringBuilder(); 
                // A PageSize of exactly 100000 means no row limit; any other value becomes TOP, so
                // 500 gives "select top 500 ...".
                if(dStruct.PageSize!=100000)
                {
                    str.AppendFormat("select top {0} {1} from {2}", dStruct.PageSize, dStruct.Fileds, tableName);
                }
                else
                {
                    str.AppendFormat("select {0} from {1}", dStruct.Fileds,  tableName);
                }
                
                // The combined where text and the order text are inserted as given; empty parts
                // are left out.
                if (Where.Length > 0) str.AppendFormat(" where {0}", Where);
                if (dStruct.Order.Length > 0) str.AppendFormat(" order by {0}", dStruct.Order);
                var dt = SQLData.DbHelper.DbConn.ExecuteDataset(str.ToString()).Tables[0];
                return dt;
            }
            SqlParameter[] parameters = new SqlParameter[]{     
				new SqlParameter("@TableName", SqlDbType.VarChar, 8000),           
	            new SqlParameter("@Fields", SqlDbType.VarChar, 500),           
	            new SqlParameter("@OrderBy", SqlDbType.VarChar, 500),          
	            new SqlParameter("@Where", SqlDbType.VarChar, 8000),            
	            new SqlParameter("@pageSize", SqlDbType.Int, 4),             
	            new SqlParameter("@pageIndex", SqlDbType.Int, 4),             
	            new SqlParameter("@totalRecord", SqlDbType.Int, 4)};
            // Only the first listed key is used for the default order, so PrimaryKeys "ID,Code"
            // gives "ID Asc"; an empty string gives " Asc".
            string primaryKey = dStruct.PrimaryKeys.Split(',')[0];
            
            parameters[0].Value = tableName;
            parameters[1].Value = dStruct.Fileds;
            if (dStruct.Order != "")
                parameters[2].Value = dStruct.Order;
            else
                parameters[2].Value = (primaryKey + " Asc");
            parameters[3].Value = Utils.CommonHelper.CombineWhere(dStruct.MainWhere, dStruct.SecondWhere);
            parameters[4].Value = dStruct.PageSize;//---C_limit属性
            parameters[5].Value = dStruct.CurrentPage;//---C_CurrentPage属性
            // The total record count comes back as the procedure's return value, which is read
            // after execution.
            parameters[6].Direction = ParameterDirection.ReturnValue;
            
            try
            {
                var dt = SQLData.DbHelper.DbConn.ExecuteDataset(CommandType.StoredProcedure, "sp_PageView", parameters).Tables[0];
                dStruct.TotalCount = (int)parameters[6].Value;//---C_TotalCount属性
                // Rounds up: 45 records at 20 per page give 3 pages, and 0 records give 0.
                dStruct.TotalPage = (int)Math.Ceiling((double)dStruct.TotalCount / dStruct.PageSize);
                if (dStruct.TotalPage == 0 && dStruct.TotalCount > 0) dStruct.TotalPage = 1;
                return dt;
            }
            catch (Exception ex)
            {
                // Failures are logged with the table name and the method returns null instead of
                // throwing, so callers must check for null; TotalCount and TotalPage then keep
                // their earlier values.
                BizCom.XLog.SaveLog(0, "sp_PageView " + tableName + "|" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 取视图数据
        /// </summary>
        /// <param name="tableName">表名或sql语句</param>
        /// <param name="dStruct">条件</param>
        /// <returns></returns>
        public static DataTable GetErpData(string tableName, DataStruct dStruct)
        {
            // Same paging call as the non-export path of GetData, but run through ErpSqlHelper and
            // without the export branch.
            SqlParameter[] parameters = new SqlParameter[]{     
				new SqlParameter("@TableName", SqlDbType.VarChar, 8000),           
	            new SqlParameter("@Fields", SqlDbType.VarChar, 500),           
	            new SqlParameter("@OrderBy", SqlDbType.VarChar, 500),          
	            new SqlParameter("@Where", SqlDbType.VarChar, 8000),            
	            new SqlParameter("@pageSize", SqlDbType.Int, 4),             
	            new SqlParameter("@pageIndex", SqlDbType.Int, 4),             
	            new SqlParameter("@totalRecord", SqlDbType.Int, 4)};

            string primaryKey = dStruct.PrimaryKeys.Split(',')[0];

            parameters[0].Value = tableName;
            parameters[1].Value = dStruct.Fileds;
            if (dStruct.Order != "")
                parameters[2].Value = dStruct.Order;
            else
                parameters[2].Value = (primaryKey + " Asc");
            parameters[3].Value = Utils.CommonHelper.CombineWhere(dStruct.MainWhere, dStruct.SecondWhere);
            parameters[4].Value = dStruct.PageSize;//---C_limit属性
            parameters[5].Value = dStruct.CurrentPage;//---C_CurrentPage属性
            parameters[6].Direction = ParameterDirection.ReturnValue;
            try
            {
                var dt = ErpSqlHelper.ExecuteDataSet(CommandType.StoredProcedure, "sp_PageView", parameters).Tables[0];
                dStruct.TotalCount = (int)parameters[6].Value;//---C_TotalCount属性
                dStruct.TotalPage = (int)Math.Ceiling((double)dStruct.TotalCount / dStruct.PageSize);
                if (dStruct.TotalPage == 0 && dStruct.TotalCount > 0) dStruct.TotalPage = 1;
                return dt;
            }
            catch (Exception ex)
            {
                BizCom.XLog.SaveLog(0, "sp_PageView " + tableName + "|" + ex.Message);
            }
            return null;
        }

        public static DataTable GetFullData(string sql, DataStruct dStruct)
        {
            // sql "select a from t" with where "a>1" becomes "select * from (select a from t) as
            // tb where a>1", so the where clause sees the inner query's column names.
            string Where = Utils.CommonHelper.CombineWhere(dStruct.MainWhere, dStruct.SecondWhere);
            if (Where != "") Where = " where " + Where;
            sql = string.Format("select * from ({0}) as tb {1}", sql, Where);
            return SQLData.DbHelper.DbConn.ExecuteDataset(sql).Tables[0];
        }
    }
}
