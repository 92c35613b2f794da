/*
 * Serves JSON to a web client through a single HTTP handler, where the query parameter t names the
 * public method to run. get_prod returns a stored JSON snapshot. get_fastprod builds live
 * per-truck delivery progress: it joins production rows with each truck's latest GPS fix and the
 * customer site's coordinates. It then decides arrival and return through checkIsArrive and
 * checkIsBack, which record state in c_prodstate. get_cust lists customers, and save_siteposition
 * stores converted site coordinates and a mileage threshold. Distances come from GetDistance,
 * which uses a haversine formula and returns meters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Data;
using Utils;
using System.Text;
using StackExchange.Redis;
using System.Globalization;
using SiteCore.helper;

namespace SiteCore.Handler
{
    /// <summary>
    /// IRequiresSessionState gives the dispatched methods access to session state; every action
    /// runs through ProcessRequest below.
    /// </summary>
    public class sync2 : BaseHandler, IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Earth radius in meters, so GetDistance returns meters and is compared with
        /// sitemileage*1000 and with the 800 m radius.
        /// </summary>
        const double EARTH_RADIUS = 6378137;

        /// <summary>
        /// Fixed reference point: trucks not yet arrived are measured from here, and checkIsBack
        /// tests returns against it.
        /// </summary>
        double comLng = 117.07548;
        double comLat = 25.135471;



        //获取生产信息
        public void get_prod()
        {
            //获取到生产任务数据
            string sql = "select con,uptime from c_json";
            // Only the first row of c_json is used; any other rows are ignored.
            DataTable dt = ErpSqlHelper.ExecuteDataSet(sql).Tables[0];
            string con = ""; string uptime = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                con = dr["con"].ToString();
                // Turns every § in the stored text back into an apostrophe before it is sent.
                con = con.ToString().Replace("§","'");
                uptime = Convert.ToDateTime(dr["uptime"]).ToString("yy-MM-dd HH:mm:ss");
            }
            else
            {

            }
            // con is inserted raw between brackets, so the stored text must already be
            // comma-separated JSON objects; with no row the result is [] and date is an empty
            // string.
            this.con.Response.Write("{\"type\":\"success\",\"result\":[" + con.ToString() + "],\"date\":\"" + uptime + "\"}");
        }
        //获取生产信息
        public void get_fastprod()
        {
            //获取到生产任务数据
            StringBuilder sb = new StringBuilder();
            // One row per distinct sitename/project/cgrade; the 0.0 columns are numeric
            // placeholders filled from the newest vehicle row at 113-116.
            sb.Append("select sitename,project,cgrade,0.0 as total,0.0 as deli,0.0 as volume,0.0 as truckcount from c_prod  group by sitename,project,cgrade ;");
            // lat, lng and flag start as empty strings and are filled from GPS at 67-69; the left
            // join leaves the c_prodstate columns DBNull for trips with no state row yet.
            sb.Append("select a.autoid,a.sitename,a.project,a.cgrade,a.truckcode,a.total,a.deli,a.volume,a.truckcount, '' as lat,'' as lng,'' as flag,0.0 as rp,b.isarrive,b.arrivetime,b.isback,b.backtime,a.pdate,a.completetime from c_prod as a left join c_prodstate as b on a.autoid=b.prodid ;");
            // Keeps only the highest-id GPS row per plate, limited to plates that match a
            // truckcode once '号' is removed.
            sb.Append("select * from c_cargps where id in(select max(id) from c_cargps where replace(platenum,'号','') in (select truckcode from c_prod) group by platenum) ;");
            sb.Append("select * from c_cust where sitename in (select sitename from c_prod group by sitename) ;");
            
            DataSet ds = ErpSqlHelper.ExecuteDataSet(sb.ToString());

            DataTable prod_dt = ds.Tables[0];//生产任务单
            DataTable sub_dt = ds.Tables[1];//生产子车辆
            DataTable gps_dt = ds.Tables[2];//gps信息
            DataView gps_dv = new DataView(gps_dt);
            DataTable cust_dt = ds.Tables[3];//客户信息
            DataView cust_dv = new DataView(cust_dt);
            foreach(DataRow dr in sub_dt.Rows){
                // Plates in c_cargps carry a trailing '号', so it is appended to truckcode to
                // match.
                gps_dv.RowFilter = "PlateNum='" + dr["truckcode"].ToString() + "号'";
                if (gps_dv.Count > 0)
                {
                    dr["lat"] = gps_dv[0]["Latitude"];
                    dr["lng"] = gps_dv[0]["Longitude"];
                    dr["flag"] = gps_dv[0]["StateFlag"];
                }
            }
            // Built after the GPS loop so the view sees the filled lat/lng/flag values.
            DataView prod_dv = new DataView(sub_dt);

            StringBuilder jsonsb = new StringBuilder();
            StringBuilder jsondatasb = new StringBuilder();
            int isRows = 0;
            int subdatarows = 0;
            Double sitemileage = 0.0;
            string siteaddress = "";
            string lnglat = "";//客户坐标 
            string sid = "";
            Double clng = 0.0;//客户
            Double clat = 0.0;
            Double distance = 0.0;//计算的距离
            int rmi = 0;
            List<string> sqllist = new List<string>();
            StringBuilder ifsql = new StringBuilder();

            foreach (DataRow dr in prod_dt.Rows)
                {
                    // Reset for each group so a site without a customer row does not inherit the
                    // previous site's values.
                    sitemileage = 0.0; siteaddress = ""; lnglat = ""; sid = ""; clng = 0.0; clat = 0.0;
                    cust_dv.RowFilter = "sitename='" + dr["sitename"].ToString().Replace("'", "''") + "'";
                    if (cust_dv.Count > 0)
                    {
                        //生产数据单
                        DataRowView curdrv = cust_dv[0];
                        // sitemileage is in kilometers: it is multiplied by 1000 before being
                        // compared with the meter distances below.
                        sitemileage = Convert.ToDouble(curdrv["sitemileage"]); //计算界限值  
                        siteaddress = curdrv["siteaddress"].ToString();
                        // Sent as "lng|lat"; blank coordinates give just "|".
                        lnglat = curdrv["lng"] + "|" + curdrv["lat"];
                        sid = curdrv["id"].ToString();
                        // clng and clat stay 0 when either coordinate is blank, and the return
                        // branch at 190 then never matches.
                        if (curdrv["lng"].ToString() != "" && curdrv["lat"].ToString() != "")
                        {
                            clng = Convert.ToDouble(curdrv["lng"]);
                            clat = Convert.ToDouble(curdrv["lat"]);
                        }
                    }
                    jsondatasb = new StringBuilder();
                    //生产子数据
                    prod_dv.RowFilter = "sitename='" + dr["sitename"].ToString().Replace("'", "''") + "' and project='" + dr["project"].ToString().Replace("'", "''") + "' and cgrade='" + dr["cgrade"].ToString().Replace("'", "''") + "'";
                    // Newest pdate first, so index 0 supplies the group totals.
                    prod_dv.Sort = "pdate desc";
                    if (prod_dv.Count > 0)
                    {
                       dr["total"] = prod_dv[0]["total"];
                       dr["deli"] = prod_dv[0]["deli"];
                       dr["volume"] = prod_dv[0]["volume"];
                       dr["truckcount"] = prod_dv[0]["truckcount"];
                    }
                    subdatarows = 0;
                bool isFlag = false;
                bool backFlag = false;//是否回程

                // Both values are kept across iterations, so at 131 backfrontcompletetime still
                // holds the previous truck's return time.
                object completetime = "";
                object backfrontcompletetime = "";
                

                foreach (DataRowView drv in prod_dv)
                {
                    if (drv["truckcode"].ToString() == "") continue;
                    if (drv["isback"] != DBNull.Value && Convert.ToInt32(drv["isback"]) == 1)
                    {
                        // A trip already marked back is hidden unless the previous truck's return
                        // GPS time is under 5 minutes old; for the first such row the value is
                        // empty, so it is skipped.
                        if (backfrontcompletetime.ToString() == "" || (backfrontcompletetime.ToString() != "" && DateTime.Now.Subtract(Convert.ToDateTime(backfrontcompletetime)).TotalMinutes >= 5))
                        {
                            continue;
                        }
                    }
                    //判断，是否为多车厂，多车厂要继续判断上一辆车回程时间，必须5分钟之后，才可以，否则会出现，满足了时间条件，并且满足了距离条件，系统判断为没有卸货的状态
                    completetime = "";
                    backfrontcompletetime = "";
                    backFlag = false;
                    // A completetime in year 1900 means no completion time, so the truck is
                    // treated as not arrived without a GPS lookup.
                    if (Convert.ToDateTime(drv["completetime"]).ToString("yyyy") == "1900")
                    {
                        isFlag = false;
                    }
                    else
                    {
                        // With no stored arrival, GPS history is searched; if a fix is found,
                        // checkIsArrive also inserts the arrival row.
                        if (drv["isArrive"] == DBNull.Value || Convert.ToInt32(drv["isArrive"]) == 0)
                        {
                            isFlag = checkIsArrive(Convert.ToDateTime(drv["completetime"]).ToString("yyyy-MM-dd HH:mm:ss"), clng, clat, drv["autoid"], drv["truckcode"], out completetime);
                        }
                        else
                        {
                            // Arrival already recorded: its stored time becomes the start of the
                            // return search.
                            completetime = drv["arrivetime"];
                            isFlag = true;
                        }
                    }
                    if (isFlag)
                    {
                        // Looks for a fix within 800 m of the reference point at least 10 minutes
                        // after arrival.
                        backFlag = checkIsBack(Convert.ToDateTime(completetime).ToString("yyyy-MM-dd HH:mm:ss"), comLng, comLat, drv["autoid"], drv["truckcode"], out backfrontcompletetime);
                    }

                    if (backFlag)
                    {
                        // Example: returned at 10:00 and now 10:03 gives 3 < 5, so the row is
                        // shown; at 10:06 it is skipped.
                        if (backfrontcompletetime.ToString() == "" || (backfrontcompletetime.ToString() != "" && DateTime.Now.Subtract(Convert.ToDateTime(backfrontcompletetime)).TotalMinutes >=5))
                        {
                            continue;
                        }
                    }
                    // The comma is written before it is known whether this row adds an entry;
                    // TrimEnd at 223 drops a trailing one.
                    if (subdatarows > 0) jsondatasb.Append(",");
                    rmi = 0;
                    //判断
                    if (sitemileage > 0 && drv["lat"].ToString() != "" && drv["lng"].ToString() != "")
                    { 
                        if (!isFlag)
                        {
                            //在工地上的情况！
                            distance = GetDistance(comLat, comLng, Convert.ToDouble(drv["lat"]), Convert.ToDouble(drv["lng"]));  
                            // Progress in tenths of the site distance: with sitemileage 5 and
                            // distance 2500 m, 2500/5000*10 = 5. Convert.ToInt32 rounds to the
                            // nearest integer.
                            rmi = Convert.ToInt32((distance / (sitemileage*1000) * 10)) ;
                            // Counts as arrived once within 500 m of the site distance: with
                            // sitemileage 5, any distance of 4500 m or more.
                            if (distance - (sitemileage * 1000) >= -500)
                            {
                                //写到离开工地时间。  
                                ifsql.Append("if (select count(0) from c_prodstate where prodid="+ drv["autoid"] + ")>0 begin ");
                                // Only flips rows still at isarrive=0, so an earlier arrival time
                                // is kept.
                                ifsql.Append("update c_prodstate set isarrive=1, arrivetime=getdate() where isarrive=0 and prodid=" + drv["autoid"] + " ");
                                ifsql.Append(" end else begin ");
                                ifsql.Append("insert into c_prodstate(prodid,isarrive,arrivetime)values(" + drv["autoid"] + "," + 1 + ",getdate()) ");
                                ifsql.Append(" end ");
                            }
                            // "to":"1" marks progress measured from the reference point before
                            // arrival.
                            jsondatasb.Append("{").Append(string.Format("\"cnum\":\"{0}\",\"pg\":\"{1}\",\"to\":\"1\",\"tcount\":\"{2}\",\"volume\":\"{3}\"", drv["truckcode"], rmi, drv["truckcount"],drv["volume"])).Append("}");
                            subdatarows++;
                        }
                        else if (clat > 0 & isFlag)
                        {
                            // After arrival, distance is measured from the customer site, so pg
                            // grows as the truck drives away.
                            distance = GetDistance(clat,clng, Convert.ToDouble(drv["lat"]), Convert.ToDouble(drv["lng"]));
                            rmi = Convert.ToInt32((distance  / (sitemileage*1000) * 10));
                            if (distance - (sitemileage * 1000) >= -500)
                            {
                                //写到回程时间。
                                ifsql.Append("update c_prodstate set isback=1,backtime=getdate() where isarrive=1 and prodid=" + drv["autoid"] + " ;");

                            }
                            // "to":"0" marks progress measured from the site after arrival.
                            jsondatasb.Append("{").Append(string.Format("\"cnum\":\"{0}\",\"pg\":\"{1}\",\"to\":\"0\",\"tcount\":\"{2}\",\"volume\":\"{3}\"", drv["truckcode"], rmi, drv["truckcount"], drv["volume"])).Append("}");
                            subdatarows++;
                        }
                    }
                    else
                    {
                        //判断卸货时间，6小时之前的，还是要显示
                        if (DateTime.Now.Subtract(Convert.ToDateTime(drv["completetime"])).TotalHours < 6)
                        { 
                            jsondatasb.Append("{").Append(string.Format("\"cnum\":\"{0}\",\"pg\":\"-1\",\"to\":\"0\",\"tcount\":\"{2}\",\"volume\":\"{3}\"",drv["truckcode"], rmi, drv["truckcount"], drv["volume"])).Append("}");
                            subdatarows++;
                        }
                    }
                }
                if (ifsql.Length > 0)
                {
                    // Runs everything appended to ifsql so far as one batch.
                    ErpSqlHelper.ExecuteNonQuery(ifsql.ToString());
                }

                //最终数据
                if (jsondatasb.Length > 0)
                {
                    // A group is emitted only when at least one vehicle entry was produced.
                    if (isRows > 0) jsonsb.Append(",");
                        // Text fields are JavaScript-escaped, while data is inserted as a raw JSON
                        // array.
                        jsonsb.Append("{").Append(string.Format("\"sitename\":\"{0}\",\"project\":\"{1}\",\"cgrade\":\"{2}\",\"sitemileage\":\"{3}\",\"address\":\"{4}\",\"lnglat\":\"{5}\",\"id\":\"{6}\",\"data\":{7},\"total\":\"{8}\",\"deli\":\"{9}\",\"truckcount\":\"{10}\"", HttpUtility.JavaScriptStringEncode(dr["sitename"].ToString()), HttpUtility.JavaScriptStringEncode(dr["project"].ToString()), HttpUtility.JavaScriptStringEncode(dr["cgrade"].ToString()), sitemileage, HttpUtility.JavaScriptStringEncode(siteaddress), lnglat, sid, "[" + jsondatasb.ToString().TrimEnd(',') + "]",dr["total"],dr["deli"],dr["truckcount"])).Append("}");
                    isRows++;
                    }
                }
            // Unlike get_prod, date is the current server time.
            this.con.Response.Write("{\"type\":\"success\",\"result\":[" + jsonsb.ToString() + "],\"date\":\"" + DateTime.Now.ToString("yy-MM-dd HH:mm:ss") + "\"}");
        }

        /// <summary>
        /// Returns true at the first returned fix of plate cnum+'号' taken 25 minutes or more after
        /// sdate and within 800 m of (enlat, enlng); it then inserts that fix time as the arrival,
        /// passes it out in gpstime, and leaves gpstime empty otherwise.
        /// </summary>
        public bool checkIsArrive(string sdate,double enlng,double enlat,object autoid,object cnum,out object gpstime)
        {
            gpstime = "";
            // The query has no ORDER BY, so which qualifying fix counts as first depends on the
            // database.
            string sql = string.Format("select * from c_cargps where platenum='{1}' and datediff(minute,'{0}',gpstime)>=25", sdate,(cnum + "号").Replace("'", "''"));
            DataTable dt = ErpSqlHelper.ExecuteDataSet(sql).Tables[0];
            double distance = 0;
            StringBuilder upsql = new StringBuilder();
            foreach (DataRow dr in dt.Rows)
            {
                distance = GetDistance(enlat, enlng, Convert.ToDouble(dr["latitude"]), Convert.ToDouble(dr["longitude"]));
                if (Math.Abs(distance) <= 800)
                {
                    gpstime = dr["gpstime"];
                    // A plain insert; the caller reaches this only when no arrival is stored, per
                    // its test at 146.
                    upsql.AppendFormat("insert into c_prodstate(prodid,isarrive,arrivetime)values({0},{1},'{2}') ;", autoid, 1, dr["gpstime"]);
                    ErpSqlHelper.ExecuteNonQuery(upsql.ToString());
                    return true;
                }
            }  
            return false ;
        }
        /// <summary>
        /// 回程检测  800米
        /// </summary>
        /// <param name="sdate">浇注时间</param>
        /// <param name="lng">经度</param>
        /// <param name="lat">维度</param>
        /// <returns></returns>
        public bool checkIsBack(string sdate,double lng,double lat, object autoid, object cnum,out object gpstime)
        {
            // Empty gpstime tells the caller at 163 that no return was found.
            gpstime = "";
            // Return fixes are searched from 10 minutes after the arrival time passed in sdate.
            string sql = string.Format("select * from c_cargps where platenum='{1}' and datediff(minute,'{0}',gpstime)>=10", sdate, (cnum+"号").Replace("'", "''"));
            DataTable dt = ErpSqlHelper.ExecuteDataSet(sql).Tables[0];
            double distance = 0;
            StringBuilder upsql = new StringBuilder();
            foreach (DataRow dr in dt.Rows)
            {
                distance = GetDistance(lat, lng, Convert.ToDouble(dr["latitude"]), Convert.ToDouble(dr["longitude"]));
                if (Math.Abs(distance) <= 800)
                {
                    gpstime = dr["gpstime"];
                    // Stores the GPS time of the matching fix, not the current time as the branch
                    // at 197 does.
                    upsql.AppendFormat("update c_prodstate set isback=1,backtime='{1}' where isarrive=1 and prodid={0} ;", autoid, dr["gpstime"]);
                    ErpSqlHelper.ExecuteNonQuery(upsql.ToString());
                    return true;
                }
            }
            return false;
        }
        //获取客户
        public void get_cust()
        {
            // Paging and sorting come from the posted fields, and the optional key filters
            // customer or site name by substring.
            DataStruct ds = GetPostStruct();
            List<string> wherelist = new List<string>();
            string keycode = GetPostString("key");
            if (keycode.Length > 0) wherelist.Add(string.Format("(customername like '%{0}%' or sitename like '%{0}%')", keycode.Replace("'", "''")));
            ds.Order = "siteid desc";
            ds.MainWhere = string.Join(" and ", wherelist.ToArray());
            DataTable dt = WebCache.GetErpData("c_cust", ds);
            // TotalCount is read after GetErpData has run the query.
            writeGridDataTableJson(ds.TotalCount, dt);
        }

        //保存站点坐标
        public void save_siteposition()
        {
            
            // Nothing runs unless cid, lnglat and tenlnglat were all posted.
            if (UrlPostParmsCheck("cid,lnglat,tenlnglat"))
            {
                int cid = GetPostInt("cid");
                string lnglat = GetPostString("lnglat");
                string[] xx = lnglat.Split(',');
                string tenlnglat = GetPostString("tenlnglat");
                // tenlnglat is "lng,lat": yy[1] is passed as latitude and yy[0] as longitude to
                // the GCJ-02 to BD-09 conversion.
                string[] yy = tenlnglat.Split(',');
                //坐标转换
                double[] position = GpsUtil.Gcj02ToBd09(Convert.ToDouble(yy[1]),Convert.ToDouble(yy[0]));
                string address = GetPostString("address");
                string mileage = GetPostString("mileage");
                // The converted pair is stored in lng/lat and the raw GCJ-02 pair in
                // tenlng/tenlat; mileage is written with the invariant culture so the SQL literal
                // always uses a decimal point.
                string sql = string.Format("update c_cust set lng='{0}',lat='{1}',tenlng='{2}',tenlat='{3}',siteaddress='{4}',sitemileage={5} where id={6}", position[1], position[0], Convert.ToDouble(yy[0]),Convert.ToDouble(yy[1]), address.Replace("'", "''"),Convert.ToDouble(mileage).ToString(CultureInfo.InvariantCulture), cid);
                ErpSqlHelper.ExecuteNonQuery(sql);
                returnSuccessMsg("保存成功!");
            }
        }
        
        /// <summary>
        /// Haversine formula with arguments in degrees, latitude first: a 0.01° latitude difference
        /// gives about 6378137 × 0.0001745 ≈ 1113 m.
        /// </summary>
        public static double  GetDistance(double lat1, double lng1, double lat2, double lng2)
        {
            double radLat1 = (double)lat1 * Math.PI / 180.0;
            double radLng1 = (double)lng1 * Math.PI / 180.0;
            double radLat2 = (double)lat2 * Math.PI / 180.0;
            double radLng2 = (double)lng2 * Math.PI / 180.0;
            double a = radLat1 - radLat2;
            double b = radLng1 - radLng2;
            double result = 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(a / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(b / 2), 2))) * EARTH_RADIUS;
            return result;
        }
        private static double Rad(double d)
        {
            // Converts degrees to radians.
            return (double)d * Math.PI / 180d;
        }

        /// <summary>
        /// new hides the base ProcessRequest; con is set first because every dispatched method
        /// writes through this.con.
        /// </summary>
        public new void ProcessRequest(HttpContext context)
        {
            this.con = context;
            string fun = BaseHandler.GetString("t");
            Type thistype = this.GetType();
            // GetMethod matches a public method by exact, case-sensitive name, so t must be e.g.
            // get_fastprod.
            System.Reflection.MethodInfo meth = thistype.GetMethod(fun);
            // This is thrown outside the try blocks below, so an unknown name is not turned into
            // an error message.
            if (meth == null) throw new Exception("method is null");
            if (fun.IndexOf("get_") == -1)
            {
                try
                {
                    meth.Invoke(this, null);
                }
                catch (Exception ex)
                {
                    // Invoke wraps the method's exception, so the inner exception supplies the
                    // message returned to the client.
                    this.returnErrorMsg("操作失败!" + (ex.InnerException ?? ex).Message);
                }
            }
            else
            {
                try
                {
                    meth.Invoke(this, null);
                }
                catch (Exception ex)
                {
                    this.returnErrorMsg("操作失败!" + (ex.InnerException ?? ex).Message);
                }
            }
        }
    }
}
