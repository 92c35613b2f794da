/*
 * Builds a designer performance report from a posted org or designer filter and a date range, and
 * writes it out as grid JSON. Each branch first runs one main SQL query whose DataTable becomes
 * the output. Several helper queries over the trade, refund and finish-rate tables are then
 * indexed into dictionaries, keyed by designer id in the org branch and by calendar day in the
 * designer branch. One pass over the main table merges those values into added columns, computes
 * percentage rates and accumulates sums. A final totals row is appended before the table is
 * written. When both org and designer are empty, neither branch runs and nothing is written.
 */
using NHibernate.Type;
using NPOI.HPSF;
using NPOI.SS.Formula.Functions;
using SQLData;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using System.Text;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using Utils;
using BizCom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SiteCore.Handler
{
    /// <summary>
    /// sync 的摘要说明
    /// </summary>
    public partial class sync : BaseHandler, IHttpHandler
    {

        


      



        /// <summary>
        /// 设计分析 -- 设计师分析业绩，查看对应日期内的详细数据
        /// </summary>
        public void get_erp_designer_gather_rate2()
        {
            // Only TotalCount of this struct is used, when the table is written at the end of
            // either branch.
            var dataObj = GetPostStruct();

            List<string> colList = new List<string>();
            //page
            int page = GetInt("st");     
            string ctid = GetPostString("ctid");
            //部门ID
            string org = GetPostString("org");
            //设计阶段 订单类型
            string order_area = GetPostString("order_area");
            //设计师
            string designer = GetPostString("designer");
            //日期
            string date1 = GetPostString("date1");     //时间 
            string date2 = GetPostString("date2");     //时间 
            string dateType = GetPostString("dateType"); //日期类型 月 日s

            // DateTime.Parse throws on an empty or unparseable date1, so a request without a valid
            // start date fails before any query runs.
            DateTime dt = DateTime.Parse(date1);//此时 dt ==  2003-08-08 00:00:0000;
            // Truncating to midnight makes the range start at the beginning of the start day,
            // whatever time of day was posted.
            DateTime ddd1 = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
            DateTime date1Time = ddd1;

            DateTime eee1 = DateTime.Parse(date2);//此时 dt2 ==  2003-08-09 00:00:0000;
            // Setting the end to 23:59:59 makes the SQL BETWEEN cover the whole end day.
            DateTime eee2 = new DateTime(eee1.Year, eee1.Month, eee1.Day, 23, 59, 59);
            DateTime date2Time = eee2;
            TimeSpan span = eee2 - ddd1; //在此得到相差天数 值为 1 天 。课根据实际需要改变 getDay的时间即可

            // Adding one makes the count inclusive. A range that starts and ends on the same day
            // spans 23:59:59, so Days is 0 and day is 1; two consecutive days give Days 1 and day
            // 2.
            int day = span.Days + 1;

            // This text form of the start is parsed back by Convert.ToDateTime for the two month
            // helpers below.
            string ccc = date1Time.ToString("yyyy-MM-dd HH:mm:ss");
            // DayOfWeek runs from Sunday=0 to Saturday=6, and shifting by -1+7 mod 7 makes Monday
            // 0 and Sunday 6. Wednesday (3) gives 2, and Sunday (0) gives (−1+7)%7 = 6.
            int dayofweek = ((int)ddd1.DayOfWeek - 1 + 7) % 7;//今天是本周的第几天 
            // This is the number of days left until Sunday: Wednesday gives 6−2 = 4, and Sunday
            // gives 0.
            int count = 6 - ((int)ddd1.DayOfWeek - 1 + 7) % 7;//加上7是为了不让其变成-，如果你不用取绝对值  
            // This is Monday 00:00 of the week that holds the start date. These week bounds are
            // only used by the designer branch's per-day wait/finish query.
            DateTime startDateTime = ddd1.AddDays(-dayofweek).Date;//本周的第一天  
            DateTime endDateTime = ddd1.AddDays(count).Date.Add(
new TimeSpan(23, 59, 59));//本周的最后一天  


            DateTime MonthTime = commonHelper.FirstDayOfMonth(Convert.ToDateTime(ccc));//这个月的第一天 


            DateTime DayTimeLast = commonHelper.LastDayOfMonth(Convert.ToDateTime(ccc));//这个月的最后一天


            // An org with no designer selects the per-designer summary. Any non-empty designer
            // goes to the else-if branch, even when an org is also set.
            if (!org.Equals("") && designer.Equals(""))
            {
                // Single quotes are doubled so the org value stays inside the quoted SQL literal
                // it is formatted into.
                string orgValue = org.Replace("'", "''");

                // 充值
                StringBuilder sb = new StringBuilder();
                // This is one row per designer (did, name) whose user OrgID matches, with sums
                // over finish-rate rows in the range. The correlated msum counts that designer's
                // rows with AllOrder > 0 in the range; COUNT counts non-null rows, not distinct
                // dates. This table becomes the output, and columns are added to it below.
                sb.AppendFormat(@"SELECT a.did,a.name,sum(a.Refund) AS Refunds ,SUM ( CAST ( a.Amount AS DECIMAL ( 10, 2 ) ) ) AS Amount, SUM(CAST(onFinalizationRate AS decimal(10, 4))) AS totalAmount,SUM ( CAST ( a.AllOrder AS DECIMAL ( 10, 2 ) ) ) AS AllOrder, SUM ( CAST ( a.FinalizationRate AS DECIMAL ( 10, 2 ) ) ) AS FinalizationRate, SUM ( CAST ( a.splitSum AS DECIMAL ( 10, 2 ) ) ) AS splitSum, SUM ( CAST ( a.csplitum AS DECIMAL ( 10, 2 ) ) ) AS csplitum,SUM(CAST(onRefund AS decimal(10, 4))) AS toRefund,(SELECT  COUNT(CONVERT(date, ctime)) AS days FROM [dbo].[Ce_ErpDesignerFinishRateNew] WHERE  did =  a.did and AllOrder > 0  and ctime BETWEEN '{0}' AND '{1}')AS msum FROM [dbo].[Ce_ErpDesignerFinishRateNew]  as a LEFT JOIN view_ErpUser u ON a.did = u.id  WHERE ctime BETWEEN '{0}' AND '{1}' AND u.OrgID = '{2}' GROUP BY a.did,a.name", date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), orgValue);

                DataTable objDt = null;
                objDt = DbHelper.DbConn.ExecuteDataset(sb.ToString()).Tables[0];
                
                var dataObj1 = GetPostStruct();

                List<string> colList1 = new List<string>();

                StringBuilder sb1 = new StringBuilder();
                // These are per-designer trade figures for rows whose WaitDesignTime falls in the
                // range, excluding IsSample 2. Each count adds distinct tids of non-C ctids to
                // distinct tids of C ctids, both without an S prefix. OrderState is compared as
                // text, so > '4' is a string comparison. designPayment sums payment only for rows
                // that have a FinishDesignTime.
                sb1.AppendFormat(
                    @"SELECT A.DesignUserId AS did,SUM ( CASE WHEN A.FinishDesignTime IS NOT NULL THEN A.payment ELSE 0 END ) AS designPayment,SUM ( A.payment ) AS TotalPayment,SUM (A.RefundFee ) AS refundPayment,COUNT( A.WaitDesignTime) AS waitSum,   
    COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' THEN tid ELSE NULL END) AS sumnum,
	    COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '3' THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '3' THEN tid ELSE NULL END) AS WaitDesign,  COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '4' THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '4' THEN tid ELSE NULL END) AS Designing,
    COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState > '4' THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState > '4' THEN tid ELSE NULL END) AS DesignFinish
										FROM
											dbo.CE_ErpTradeCell AS A
											LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID 
										WHERE
											A.WaitDesignTime BETWEEN '{0}' 
											AND '{1}' 
											AND b.orgid = '{2}' 
											AND a.IsSample!= 2 
									GROUP BY
	DesignUserId ",
                    date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), orgValue);

                DataTable objDt1 = DbHelper.DbConn.ExecuteDataset(sb1.ToString()).Tables[0];


                StringBuilder sbWaitDesign1 = new StringBuilder();
                // Every grouped row has a WaitDesignTime in range, so WaitDesign counts all rows
                // of the group. DesignFinish counts only rows with OrderState at least '5',
                // IsRefund other than '2' and a finish inside the range. Here ctid is excluded
                // when it contains S anywhere ('%S%').
                sbWaitDesign1.AppendFormat("SELECT "
                                           +
                                           "A.DesignUserId AS did, COUNT(CASE WHEN a.WaitDesignTime is not null THEN 1 END) AS WaitDesign, COUNT(CASE WHEN A.OrderState >= '5'  and a.IsRefund !='2' and a.FinishDesignTime  BETWEEN '{0}' AND '{1}' THEN 1 END) AS DesignFinish " +
                                           "FROM dbo.CE_ErpTradeCell  AS A " +
                                           "LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID where A.WaitDesignTime BETWEEN '{0}' AND '{1}' and b.orgid = '{2}' and a.IsSample!=2  and a.ctid not like '%S%'  GROUP BY DesignUserId ",
                    date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"),
                    orgValue);
                DataTable objDtWaitDesign1 = DbHelper.DbConn.ExecuteDataset(sbWaitDesign1.ToString()).Tables[0];

                // The CASE repeats the WHERE condition, so DesignFinish equals the row count per
                // designer. The underscore in 'S_%' is a one-character wildcard, so only ctids
                // that start with S and have at least two characters are excluded.
                string sbZaitDing1 = string.Format(@"SELECT A.DesignUserId AS did, COUNT ( CASE WHEN a.FinishDesignTime BETWEEN '{0}' AND '{1}' THEN 1 END ) AS DesignFinish  FROM dbo.CE_ErpTradeCell AS A LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID WHERE A.FinishDesignTime BETWEEN '{0}'  AND '{1}' AND b.orgid = '{2}' AND a.IsSample!= 2  AND a.ctid NOT LIKE 'S_%'  GROUP BY DesignUserId", date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), orgValue);
                DataTable DT_test_1 = DbHelper.DbConn.ExecuteDataset(sbZaitDing1).Tables[0];

                // This counts refund records per designer, for trades waiting in the range that
                // have IsRefund > 0, where the refund was created before design finished or design
                // has not finished.
                string sbZaitDing2 = string.Format(@"SELECT A.DesignUserId AS did, COUNT ( * ) AS refund FROM dbo.CE_ErpTradeRefund AS C LEFT OUTER JOIN dbo.CE_ErpTradeCell AS A ON c.tid= A.tid LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID WHERE A.WaitDesignTime BETWEEN '{0}'  AND '{1}'  AND b.orgid = '{2}'  AND a.IsSample!= 2  AND a.ctid NOT LIKE '%S%' AND A.IsRefund > 0  AND ( C.created < A.FinishDesignTime OR A.FinishDesignTime IS NULL )  GROUP BY A.DesignUserId", date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), orgValue);
                DataTable DT_test_2 = DbHelper.DbConn.ExecuteDataset(sbZaitDing2).Tables[0];



                // Keys are the boxed did values. Lookups with dr["did"] from another table match
                // only when both give the same CLR type, because a boxed int never equals a
                // string.
                Dictionary<object, Dictionary<string, object>> paticle1 = new Dictionary<object, Dictionary<string, object>>();



                foreach (DataRow dr in objDtWaitDesign1.Rows)
                {
                    //1.0 存储
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    double AvgWeekRate = 0;
                    double zhan = 0;
                    double xing = 0;
                    // COUNT never yields NULL, so this block runs for every row of this query.
                    if (!Convert.IsDBNull(dr["WaitDesign"]))
                    {

                        zhan = Convert.ToDouble(dr["DesignFinish"]);
                        xing = Convert.ToDouble(dr["WaitDesign"]);

                        // Each group has at least one waiting row, so xing is at least 1 here. For
                        // example, 3 finished of 8 waiting gives 0.375.
                        double aaa = zhan / xing;

                        if (double.IsNaN(aaa))
                        {
                            aaa = 0;
                        }

                        // 0.375 becomes 37.5, and 0.37512 becomes 37.51 after rounding to two
                        // decimals.
                        AvgWeekRate = Math.Round((aaa) * 100, 2);
                    }


                    param.Add("DesignFinish", zhan);
                    param.Add("WaitDesign", xing);
                    param.Add("AvgWeekRate", AvgWeekRate);

                    // GROUP BY DesignUserId gives one row per did, so this Add sees each key once.
                    paticle1.Add(dr["did"], param);
                }


                Dictionary<object, Dictionary<string, object>> paticle2 = new Dictionary<object, Dictionary<string, object>>();

                StringBuilder sb2 = new StringBuilder();

                // Unlike the main query, this filters on the orgid column of the finish-rate table
                // itself and takes the name from CE_ErpUser. msum again counts the designer's rows
                // in the range that have orders.
                sb2.AppendFormat(
                    @"SELECT a.did,b.name, SUM(CAST(a.onFinalizationRate AS decimal(10, 4))) AS totalAmount,(SELECT  COUNT(CONVERT(date, ctime)) AS days FROM [dbo].[Ce_ErpDesignerFinishRateNew] WHERE  did =  a.did and AllOrder > 0  and ctime BETWEEN '{0}' AND '{1}')AS msum FROM [dbo].[Ce_ErpDesignerFinishRateNew]  as a LEFT JOIN CE_ErpUser as b on a.did = b.id WHERE a.ctime BETWEEN '{0}' AND '{1}' and a.orgid = '{2}'   GROUP BY a.did,b.name",
                    date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), orgValue);

                DataTable objDt2 = null;
                objDt2 = DbHelper.DbConn.ExecuteDataset(sb2.ToString()).Tables[0];
                foreach (DataRow dr in objDt2.Rows)
                {
                    //1.0 存储
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    double AvgRate = 0;
                    double zhan = 0;
                    double xing = 0;
                    // SUM returns NULL when every onFinalizationRate is NULL. Such a designer
                    // keeps zhan, xing and AvgRate at 0.
                    if (!Convert.IsDBNull(dr["totalAmount"]))
                    {

                        zhan = Convert.ToDouble(dr["totalAmount"]);
                        xing = Convert.ToDouble(dr["msum"]);

                        // For example, totalAmount 2.4 over msum 3 gives 0.8, which becomes
                        // AvgRate 80. A 0/0 result is NaN and is reset to 0 below.
                        double aaa = zhan / xing;

                        if (double.IsNaN(aaa))
                        {
                            aaa = 0;
                        }

                        AvgRate = Math.Round((aaa) * 100, 2);
                    }


                    param.Add("totalAmount", zhan);
                    param.Add("msum", xing);
                    param.Add("AvgRate", AvgRate);

                    paticle2.Add(dr["did"], param);
                }

                // These columns are appended after the query columns and filled in the merge loop.
                // A value stored into a typed DataColumn is converted to that column's type, and a
                // value that can't be converted throws.
                objDt.Columns.Add("sumPlyAmount", typeof(string));
                objDt.Columns.Add("WaitDesign", typeof(int));
                objDt.Columns.Add("Designing", typeof(int));
                objDt.Columns.Add("DesignFinish", typeof(int));
                objDt.Columns.Add("sumNum", typeof(int));
                objDt.Columns.Add("onFinalizationRateSum", typeof(string));
                objDt.Columns.Add("onAvgWeekRate", typeof(string));
                objDt.Columns.Add("refundPayment", typeof(string));
                objDt.Columns.Add("designPayment", typeof(string));
                objDt.Columns.Add("onAvgRate", typeof(string));
                objDt.Columns.Add("toRefundDesign", typeof(string));
                objDt.Columns.Add("refund", typeof(int));
                objDt.Columns.Add("waitSum", typeof(int));
                objDt.Columns.Add("designTime", typeof(int));






                // This holds one entry per did from the trade query, and becomes the main source
                // for the merged columns.
                Dictionary<object, Dictionary<string, object>> paticle = new Dictionary<object, Dictionary<string, object>>();

                foreach (DataRow dr in objDt1.Rows)
                {
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    param.Add("TotalPayment", dr["TotalPayment"]);
                    param.Add("WaitDesign", dr["WaitDesign"]);
                    param.Add("Designing", dr["Designing"]);
                    param.Add("DesignFinish", dr["DesignFinish"]);
                    param.Add("sumNum", dr["sumnum"]);
                    param.Add("waitSum", dr["waitSum"]);
                    param.Add("refundPayment", dr["refundPayment"]);
                    param.Add("designPayment", dr["designPayment"]);
                    // These defaults of 0 stand for designers with no finishes or refunds in the
                    // range. The two scans below overwrite them.
                    param.Add("designTime", 0);
                    param.Add("refund", 0);
                    foreach (DataRow dr2 in DT_test_1.Rows)
                    {
                        // Ids are compared as strings here, so this match works even if the two
                        // tables type did differently. If several rows match, the last one wins.
                        if (dr2["did"].ToString() == dr["did"].ToString())
                        {
                            param["designTime"] = dr2["DesignFinish"];
                        }

                    }

                    foreach (DataRow dr3 in DT_test_2.Rows)
                    {
                        if (dr3["did"].ToString() == dr["did"].ToString())
                        {
                            param["refund"] = dr3["refund"];
                        }

                    }


                    paticle.Add(dr["did"], param);
                }


                // These accumulators feed the totals row. Counts are summed so that the totals row
                // can form pooled ratios.
                double onFinalizationRateSuma = 0;
                double onToRefundAmount = 0;
                double AmountSum = 0;

                double AmountSum1 = 0;

                double designPaymentSum = 0;
                double refundPaymentSum = 0;

                double Orderrefund = 0;
                int WaitDesign = 0;
                int Designing = 0;
                int DesignFinish = 0;
                int sumNum = 0;
                int sumOrder = 0;
                int finalizationOrder = 0;
                int waitSum = 0;
                int designTime = 0;
                int onAvgWeekRateNum = 0;
                int WaitDesignNum = 0;
                int DesignFinishNum = 0;
                int msumsum = 0;
                double totalAmountsum = 0;


                double AvgRateSum2 = 0;
                double AvgRateSum3 = 0;
                Dictionary<string, object> none = new Dictionary<string, object>();
                // The zero fallback holds every key that the merge reads from any of the three
                // dictionaries. A designer missing from a helper query therefore merges as zeros
                // instead of raising KeyNotFoundException.
                foreach (string key in new[] { "TotalPayment", "WaitDesign", "Designing", "DesignFinish", "sumNum", "waitSum", "refundPayment", "designPayment", "designTime", "refund", "AvgWeekRate", "totalAmount", "msum", "AvgRate" }) none[key] = 0;
                foreach (DataRow dr in objDt.Rows)
                {
                    // If a row throws, the catch zeroes its merged columns. Sums already added for
                    // that row before the failing line stay in the totals.
                    try
                    {

                        Dictionary<string, object> param = paticle.ContainsKey(dr["did"]) ? paticle[dr["did"]] : none;
                        Dictionary<string, object> param2 = paticle1.ContainsKey(dr["did"]) ? paticle1[dr["did"]] : none;
                        Dictionary<string, object> param3 = paticle2.ContainsKey(dr["did"]) ? paticle2[dr["did"]] : none;

                        if (!Convert.IsDBNull(dr["totalAmount"]))
                        {
                            double totalAmount = Convert.ToDouble(dr["totalAmount"]);
                            double toRefund = Convert.ToDouble(dr["toRefund"]);

                            // Both rates divide a summed daily rate by msum, the number of days
                            // with orders. For example, 2.4 over 3 gives 0.8, which becomes 80.
                            double zhan = totalAmount / Convert.ToDouble(dr["msum"]);

                            double zhan1 = toRefund / Convert.ToDouble(dr["msum"]);


                            if (double.IsNaN(zhan))
                            {
                                zhan = 0;
                            }

                            if (double.IsNaN(zhan1))
                            {
                                zhan1 = 0;
                            }
                            double onFinalizationRateSum = Math.Round((zhan) * 100, 2);
                            dr["onFinalizationRateSum"] = onFinalizationRateSum;


                            double toRefundRate = Math.Round((zhan1) * 100, 2);
                            dr["toRefundDesign"] = toRefundRate;

                            // The sum of refund rates is later divided by the number of designers
                            // with orders to give the totals row's average.
                            onFinalizationRateSuma += onFinalizationRateSum;
                            onToRefundAmount += toRefundRate;

                        }
                        else
                        {
                            dr["onFinalizationRateSum"] = "0.00";
                        }

                        // Split orders are folded into AllOrder and FinalizationRate. This must
                        // happen before the ratio and sums below, which read the combined values.
                        dr["AllOrder"] = Convert.ToDouble(dr["AllOrder"]) + Convert.ToDouble(dr["csplitum"]);

                        dr["FinalizationRate"] = Convert.ToDouble(dr["FinalizationRate"]) + Convert.ToDouble(dr["splitSum"]);

                        dr["refund"] = param["refund"];
                        dr["sumPlyAmount"] = param["TotalPayment"];
                        dr["WaitDesign"] = param["WaitDesign"];
                        dr["refundPayment"] = param["refundPayment"];
                        dr["designPayment"] = param["designPayment"];
                        dr["Designing"] = param["Designing"];
                        dr["DesignFinish"] = param["DesignFinish"];
                        dr["sumNum"] = param["sumNum"];
                        dr["onAvgWeekRate"] = param2["AvgWeekRate"];
                        dr["onAvgRate"] = param3["AvgRate"];
                        dr["waitSum"] = param["waitSum"];
                        dr["designTime"] = param["designTime"];





                        // This overwrites the rate set above with finalized over all orders. For
                        // example, FinalizationRate 6 over AllOrder 8 gives 75, and AllOrder 0
                        // gives 0.
                        dr["onFinalizationRateSum"] = Convert.ToDouble(dr["AllOrder"]) == 0 ? 0 : Math.Round(Convert.ToDouble(dr["FinalizationRate"]) / Convert.ToDouble(dr["AllOrder"]) * 100, 2);


                        Orderrefund += Convert.ToDouble(dr["refund"]);

                        AmountSum1 += Convert.ToDouble(dr["sumPlyAmount"]);
                        designPaymentSum += Convert.ToDouble(dr["designPayment"]);
                        AmountSum += Convert.ToDouble(dr["Amount"]);

                        refundPaymentSum += Convert.ToDouble(dr["refundPayment"]);

                        WaitDesign += Convert.ToInt32(dr["WaitDesign"]);
                        Designing += Convert.ToInt32(dr["Designing"]);
                        DesignFinish += Convert.ToInt32(dr["DesignFinish"]);

                        sumNum += Convert.ToInt32(dr["sumNum"]);

                        // Convert.ToInt32 rounds a fractional value to the nearest integer, with
                        // halves going to even, so 2.5 becomes 2.
                        sumOrder += Convert.ToInt32(dr["AllOrder"]);
                        finalizationOrder += Convert.ToInt32(dr["FinalizationRate"]);

                        waitSum += Convert.ToInt32(dr["waitSum"]);
                        designTime += Convert.ToInt32(dr["designTime"]);

                        // Only designers with at least one counted order increase the divisor for
                        // the totals row's average refund rate.
                        if (Convert.ToInt32(dr["sumNum"]) > 0)
                        {
                            onAvgWeekRateNum++;
                        }


                        // Raw wait and finish counts and msum/totalAmount are summed so that the
                        // totals row can compute pooled rates rather than averaging per-designer
                        // percentages.
                        WaitDesignNum += Convert.ToInt32(param2["WaitDesign"]);
                        DesignFinishNum += Convert.ToInt32(param2["DesignFinish"]);
                        msumsum += Convert.ToInt32(param3["msum"]);
                        totalAmountsum += Convert.ToDouble(param3["totalAmount"]);

                        AvgRateSum2 += Convert.ToDouble(param2["AvgWeekRate"]);
                        AvgRateSum3 += Convert.ToDouble(param3["AvgRate"]);



                    }
                    catch (Exception e)
                    {
                        dr["sumPlyAmount"] = 0;
                        dr["WaitDesign"] = 0;
                        dr["Designing"] = 0;
                        dr["DesignFinish"] = 0;
                        dr["sumNum"] = 0;
                        dr["waitSum"] = 0;
                        dr["designTime"] = 0;
                        dr["onAvgWeekRate"] = "0.00";
                        dr["onAvgRate"] = "0.00";
                    }
                }

                // The totals row is appended last and leaves did and name as DBNull. Its rates are
                // pooled: designers at 6/8 and 1/2 give 7/10 = 70, not the mean of 75 and 50.
                DataRow dr1 = objDt.NewRow();
                dr1["AllOrder"] = sumOrder;
                dr1["FinalizationRate"] = finalizationOrder;
                dr1["refund"] = Orderrefund;
                dr1["sumPlyAmount"] = AmountSum1;
                dr1["WaitDesign"] = WaitDesign;
                dr1["designPayment"] = designPaymentSum;
                dr1["Designing"] = Designing;
                dr1["refundPayment"] = refundPaymentSum;
                dr1["Amount"] = AmountSum;
                dr1["DesignFinish"] = DesignFinish;
                dr1["sumNum"] = sumNum;
                dr1["waitSum"] = waitSum;
                dr1["designTime"] = designTime;
                dr1["onFinalizationRateSum"] = sumOrder == 0 ? 0 : Math.Round(Convert.ToDouble(finalizationOrder) / sumOrder * 100, 2);
                // Unlike the other rates, this one averages per-designer refund rates. For
                // example, 10 and 20 across 2 designers with orders gives 15.
                dr1["toRefundDesign"] = onAvgWeekRateNum == 0 ? 0 : Math.Round((onToRefundAmount / onAvgWeekRateNum), 2);
                dr1["onAvgWeekRate"] = WaitDesignNum == 0 ? 0 : Math.Round(Convert.ToDouble(DesignFinishNum) / WaitDesignNum * 100, 2);
                dr1["onAvgRate"] = msumsum == 0 ? 0 : Math.Round(Convert.ToDouble(totalAmountsum) / msumsum * 100, 2);
                objDt.Rows.Add(dr1);


                // The written table holds one row per designer plus the totals row.
                this.writeGridDataTableJson(dataObj.TotalCount, objDt);



            }
            else if (!designer.Equals(""))
            {
                // The same quote doubling as in the org branch, applied to the designer name.
                string designerValue = designer.Replace("'", "''");

                StringBuilder sb = new StringBuilder();
                //充值
                sb.AppendFormat(
                    @"SELECT did,name,refund,onRefund,Amount,AllOrder,FinalizationRate,splitSum,csplitum, CONVERT(date, ctime) AS days, onFinalizationRate FROM [dbo].[Ce_ErpDesignerFinishRateNew]
WHERE ctime BETWEEN '{0}' AND '{1}' AND name = '{2}' GROUP BY did,AllOrder, FinalizationRate,Amount, splitSum, csplitum, CONVERT(date, ctime),onFinalizationRate,name,refund,onRefund ORDER BY days ASC ",
                    date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), designerValue);

                DataTable objDt = null;
                objDt = DbHelper.DbConn.ExecuteDataset(sb.ToString()).Tables[0];

                StringBuilder sbHomes1 = new StringBuilder();
                // Here the IsSample filter sits inside each distinct-count CASE rather than in
                // WHERE. TotalPayment, refundPayment, designPayment and waitSum therefore include
                // sample rows.
                sbHomes1.AppendFormat(
                    @"SELECT
    A.DesignUserId AS did,   SUM ( CASE WHEN A.FinishDesignTime IS NOT NULL THEN A.payment ELSE 0 END ) AS designPayment,COUNT( A.WaitDesignTime) AS waitSum,SUM ( A.RefundFee ) AS refundPayment,     CONVERT(date, A.WaitDesignTime) AS days,
    SUM(A.payment) AS TotalPayment,
    COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' AND A.IsSample != 2  THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' AND A.IsSample != 2   THEN tid ELSE NULL END) AS sumnum,
    COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '3' AND A.IsSample != 2   THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '3' AND A.IsSample != 2   THEN tid ELSE NULL END) AS WaitDesign,
    COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '4' AND A.IsSample != 2   THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState = '4' AND A.IsSample != 2   THEN tid ELSE NULL END) AS Designing,
    COUNT(DISTINCT CASE WHEN ctid NOT LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState > '4' AND A.IsSample != 2   THEN tid ELSE NULL END) +
    COUNT(DISTINCT CASE WHEN ctid LIKE 'C%' AND ctid NOT LIKE 'S%' AND OrderState > '4' AND A.IsSample != 2   THEN tid ELSE NULL END) AS DesignFinish
FROM
    dbo.CE_ErpTradeCell AS A
LEFT OUTER JOIN
    dbo.view_ErpUser AS B ON A.DesignUserId = B.ID
WHERE
    A.WaitDesignTime BETWEEN '{0}' AND '{1}'
    AND B.name = '{2}'
GROUP BY
    A.DesignUserId, CONVERT(date, A.WaitDesignTime)
ORDER BY
    days ASC",
                    date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), designerValue);

                DataTable objHomes1 = DbHelper.DbConn.ExecuteDataset(sbHomes1.ToString()).Tables[0];
                Dictionary<object, Dictionary<string, object>> paticle1 = new Dictionary<object, Dictionary<string, object>>();


                // Entries are keyed by day only. If two DesignUserIds share the name and the same
                // day, Add throws ArgumentException on the duplicate key.
                foreach (DataRow dr in objHomes1.Rows)
                {
                    //1.0 存储
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    param.Add("TotalPayment", dr["TotalPayment"]);
                    param.Add("refundPayment", dr["refundPayment"]);
                    param.Add("designPayment", dr["designPayment"]);
                    param.Add("WaitDesign", dr["WaitDesign"]);
                    param.Add("Designing", dr["Designing"]);
                    param.Add("DesignFinish", dr["DesignFinish"]);
                    param.Add("sumNum", dr["sumnum"]);
                    param.Add("waitSum", dr["waitSum"]);
                    // The days values come from SQL DATE columns as boxed DateTime, so they match
                    // the main table's days keys by value.
                    paticle1.Add(dr["days"], param);
                }


                StringBuilder sbWaitDesign1 = new StringBuilder();

                // This query uses the Monday-to-Sunday week of the start date, not date1/date2.
                // Only days in that week get a weekly rate, and other rows fall back to 0.
                sbWaitDesign1.AppendFormat("SELECT  A.DesignUserId AS did,CONVERT ( DATE, A.WaitDesignTime ) AS days,      COUNT(CASE WHEN a.WaitDesignTime is not null THEN 1 END) AS WaitDesign,\r\n        COUNT(CASE WHEN A.OrderState >= '5' and a.IsRefund !='2' and a.FinishDesignTime  BETWEEN '{0}' AND '{1}' THEN 1 END) AS DesignFinish\r\n    FROM\r\n        dbo.CE_ErpTradeCell  AS A \r\n    LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID where A.WaitDesignTime BETWEEN '{0}' AND '{1}'\t and b.name = '{2}'\r\n and a.IsSample!=2  and a.ctid not like '%S%'  GROUP BY\r\n        DesignUserId, CONVERT ( DATE, A.WaitDesignTime )  ",
                    startDateTime.ToString("yyyy-MM-dd HH:mm:ss"), endDateTime.ToString("yyyy-MM-dd HH:mm:ss"), designerValue);
                DataTable objHomesWeek = DbHelper.DbConn.ExecuteDataset(sbWaitDesign1.ToString()).Tables[0];

                // Finished rows are counted per finish date and are matched to report days by
                // calendar date below.
                string sbZaitDing1 = string.Format(@"SELECT A.DesignUserId AS did, CONVERT ( DATE, A.FinishDesignTime ) AS days, COUNT ( CASE WHEN a.FinishDesignTime BETWEEN '{0}' AND '{1}' THEN 1 END ) AS DesignFinish FROM dbo.CE_ErpTradeCell AS A LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID WHERE A.FinishDesignTime BETWEEN '{0}' AND '{1}' AND b.name = '{2}' AND a.IsSample!= 2 AND a.ctid NOT LIKE 'S%'GROUP BY DesignUserId, CONVERT ( DATE, A.FinishDesignTime )", date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), designerValue);
                DataTable DT_test_1 = DbHelper.DbConn.ExecuteDataset(sbZaitDing1).Tables[0];

                // Refunds are grouped by the date the refund was created, not by the wait or
                // finish date.
                string sbZaitDing2 = string.Format(@"SELECT A.DesignUserId AS did, CONVERT ( DATE, C.created ) AS days, COUNT ( * ) AS refund FROM dbo.CE_ErpTradeRefund AS C LEFT OUTER JOIN dbo.CE_ErpTradeCell AS A ON A.tid = c.tid LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID WHERE A.WaitDesignTime BETWEEN '{0}'  AND '{1}'  AND b.name = '{2}'  AND a.IsSample!= 2  AND a.ctid NOT LIKE 'S%'  AND a.IsRefund > 0  AND ( C.created < A.FinishDesignTime OR A.FinishDesignTime IS NULL ) GROUP BY DesignUserId, CONVERT ( DATE, C.created )", date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), designerValue);
                DataTable DT_test_2 = DbHelper.DbConn.ExecuteDataset(sbZaitDing2).Tables[0];


                Dictionary<object, Dictionary<string, object>> paticle2 = new Dictionary<object, Dictionary<string, object>>();

                foreach (DataRow dr in objHomesWeek.Rows)
                {
                    //1.0 存储
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    double AvgWeekRate = 0;
                    double zhan = 0;
                    double xing = 0;
                    if (!Convert.IsDBNull(dr["WaitDesign"]))
                    {

                        zhan = Convert.ToDouble(dr["DesignFinish"]);
                        xing = Convert.ToDouble(dr["WaitDesign"]);

                        // The WHERE clause requires a WaitDesignTime, so xing is at least 1. For
                        // example, 2 finished of 5 gives 40.
                        double aaa = zhan / xing;

                        if (double.IsNaN(aaa))
                        {
                            aaa = 0;
                        }

                        AvgWeekRate = Math.Round((aaa) * 100, 2);
                    }


                    param.Add("DesignFinish", zhan);
                    param.Add("WaitDesign", xing);
                    param.Add("AvgWeekRate", AvgWeekRate);

                    paticle2.Add(dr["days"], param);
                }

                Dictionary<object, Dictionary<string, object>> paticle3 = new Dictionary<object, Dictionary<string, object>>();

                StringBuilder sbDiffer = new StringBuilder();

                // msum counts the designer's rows in the whole range with AllOrder+csplitum > 0.
                // The same msum therefore divides each day's totalAmount.
                sbDiffer.AppendFormat(
                    @"SELECT a.did,b.name, CONVERT ( DATE, A.ctime ) AS days,SUM(CAST(a.onFinalizationRate AS decimal(10, 4))) AS totalAmount,(SELECT  COUNT(CONVERT(date, ctime)) AS days
FROM [dbo].[Ce_ErpDesignerFinishRateNew]
WHERE  did =  a.did and AllOrder+csplitum > 0  and ctime BETWEEN '{0}' AND '{1}')AS msum FROM [dbo].[Ce_ErpDesignerFinishRateNew]  as a LEFT JOIN CE_ErpUser as b on a.did = b.id WHERE a.ctime BETWEEN '{0}' AND '{1}' and a.name = '{2}'   GROUP BY a.did,b.name,CONVERT ( DATE, A.ctime )",
                    date1Time.ToString("yyyy-MM-dd HH:mm:ss"), date2Time.ToString("yyyy-MM-dd HH:mm:ss"), designerValue);

                DataTable objDiffer = null;
                objDiffer = DbHelper.DbConn.ExecuteDataset(sbDiffer.ToString()).Tables[0];
                foreach (DataRow dr in objDiffer.Rows)
                {
                    //1.0 存储
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    double AvgRate = 0;
                    double zhan = 0;
                    double xing = 0;
                    if (!Convert.IsDBNull(dr["totalAmount"]))
                    {

                        zhan = Convert.ToDouble(dr["totalAmount"]);
                        xing = Convert.ToDouble(dr["msum"]);

                        // For example, a day's totalAmount of 0.9 with msum 3 gives 0.3, which
                        // becomes AvgRate 30.
                        double aaa = zhan / xing;

                        if (double.IsNaN(aaa))
                        {
                            aaa = 0;
                        }

                        AvgRate = Math.Round((aaa) * 100, 2);
                    }


                    param.Add("totalAmount", zhan);
                    param.Add("msum", xing);
                    param.Add("AvgRate", AvgRate);
                    param.Add("designTime", 0);
                    param.Add("refund", 0);

                    foreach (DataRow dr2 in DT_test_1.Rows)
                    {
                        // Days are compared as text, so finishes and refunds attach to the
                        // rate-table day with the same date. Dates that have no rate row are
                        // dropped.
                        if (dr["days"].ToString() == dr2["days"].ToString())
                        {
                            param["designTime"] = dr2["DesignFinish"];
                        }

                    }

                    foreach (DataRow dr3 in DT_test_2.Rows)
                    {
                        if (dr["days"].ToString() == dr3["days"].ToString())
                        {
                            param["refund"] = dr3["refund"];
                        }

                    }
                    // A duplicate day here also makes Add throw.
                    paticle3.Add(dr["days"], param);
                }


                // refund is not added here because the main query already returns it. designTime
                // is typed string in this branch.
                objDt.Columns.Add("sumPlyAmount", typeof(string));
                objDt.Columns.Add("WaitDesign", typeof(int));
                objDt.Columns.Add("Designing", typeof(int));
                objDt.Columns.Add("DesignFinish", typeof(int));
                objDt.Columns.Add("sumNum", typeof(int));
                objDt.Columns.Add("onFinalizationRateSum", typeof(string));
                objDt.Columns.Add("onAvgWeekRate", typeof(string));
                objDt.Columns.Add("onAvgRate", typeof(string));
                objDt.Columns.Add("toRefundDesign", typeof(string));
                objDt.Columns.Add("waitSum", typeof(int));
                objDt.Columns.Add("refundPayment", typeof(string));
                objDt.Columns.Add("designPayment", typeof(string));
                objDt.Columns.Add("designTime", typeof(string));






                double sumAmount = 0;
                double refundSum2 = 0;
                double sumPlyAmount = 0;
                double sumPlyAmount1 = 0;
                double sumPlyAmount2 = 0;

                double sumPlyAmount3 = 0;

                int sumWaitDesign = 0;
                int sumDesigning = 0;
                int sumDesignFinish = 0;
                int sumNum = 0;
                int sumOrder = 0;
                int sumOrder1 = 0;
                int sumOrder2 = 0;
                int sumOrder3 = 0;

                int msum = 0;
                double totalAmount = 0;

                double AvgWeekRateSum = 0;
                double AvgRateSum = 0;

                // div counts days with orders and is the divisor for the average refund rate in
                // the totals row.
                int div = 0;

                int waitSum = 0;
                int designTime = 0;
                double refund = 0;
                foreach (DataRow dr in objDt.Rows)
                {
                    try
                    {

                        // Empty dictionaries stand in for days with no helper data. Each read
                        // below checks ContainsKey and substitutes 0.
                        Dictionary<string, object> param1 = new Dictionary<string, object>();
                        Dictionary<string, object> param2 = new Dictionary<string, object>();

                        Dictionary<string, object> param3 = new Dictionary<string, object>();
                        if (paticle1.ContainsKey(dr["days"]))
                        {
                            param1 = paticle1[dr["days"]];
                        }

                        if (paticle2.ContainsKey(dr["days"]))
                        {
                            param2 = paticle2[dr["days"]];
                        }

                        if (paticle3.ContainsKey(dr["days"]))
                        {
                            param3 = paticle3[dr["days"]];
                        }


                        // Split counts are folded in before the ratio and the sums that read them.
                        dr["AllOrder"] = Convert.ToDouble(dr["AllOrder"]) + Convert.ToDouble(dr["csplitum"]);

                        dr["FinalizationRate"] = Convert.ToDouble(dr["FinalizationRate"]) + Convert.ToDouble(dr["splitSum"]);

                        if (!Convert.IsDBNull(dr["onFinalizationRate"]))
                        {
                            double Amount = Convert.ToDouble(dr["onFinalizationRate"]);

                            // For example, 3 finalized of 4 orders gives 75. A 0/0 result is NaN
                            // and becomes 0.
                            double sumAmounts = Convert.ToDouble(dr["FinalizationRate"]) / Convert.ToDouble(dr["AllOrder"]);

                            if (double.IsNaN(sumAmounts))
                            {
                                sumAmounts = 0;
                            }

                            double kkk = Math.Round((sumAmounts) * 100, 2);
                            dr["onFinalizationRateSum"] = kkk;

                            sumAmount += kkk;
                        }
                        else
                        {
                            dr["onFinalizationRateSum"] = "0.00";
                        }

                        // onRefund is scaled to a percentage, so 0.1234 becomes 12.34. A NULL
                        // onRefund throws and sends the row to the catch.
                        double toRefundDesign = Math.Round(Convert.ToDouble(dr["onRefund"]) * 100, 2);
                        refundSum2 += toRefundDesign;
                        dr["toRefundDesign"] = toRefundDesign;

                        dr["sumPlyAmount"] = param1.ContainsKey("TotalPayment") ? param1["TotalPayment"] : 0;

                        dr["refundPayment"] = param1.ContainsKey("refundPayment") ? param1["refundPayment"] : 0;
                        dr["WaitDesign"] = param1.ContainsKey("WaitDesign") ? param1["WaitDesign"] : 0;
                        dr["designPayment"] = param1.ContainsKey("designPayment") ? param1["designPayment"] : 0;
                        dr["Designing"] = param1.ContainsKey("Designing") ? param1["Designing"] : 0;
                        dr["DesignFinish"] = param1.ContainsKey("DesignFinish") ? param1["DesignFinish"] : 0;
                        dr["sumNum"] = param1.ContainsKey("sumNum") ? param1["sumNum"] : 0;
                        dr["onAvgWeekRate"] = param2.ContainsKey("AvgWeekRate") ? param2["AvgWeekRate"] : 0;
                        dr["onAvgRate"] = param3.ContainsKey("AvgRate") ? param3["AvgRate"] : 0;
                        dr["waitSum"] = param1.ContainsKey("waitSum") ? param1["waitSum"] : 0;
                        dr["designTime"] = param3.ContainsKey("designTime") ? param3["designTime"] : 0;
                        dr["refund"] = param3.ContainsKey("refund") ? param3["refund"] : 0;

                        refund += Convert.ToDouble(dr["refund"]);

                        sumPlyAmount += Convert.ToDouble(dr["sumPlyAmount"]);
                        sumPlyAmount2 += Convert.ToDouble(dr["refundPayment"]);
                        sumPlyAmount3 += Convert.ToDouble(dr["designPayment"]);
                        sumPlyAmount1 += Convert.ToDouble(dr["Amount"]);

                        sumWaitDesign += Convert.ToInt32(dr["WaitDesign"]);
                        sumDesigning += Convert.ToInt32(dr["Designing"]);
                        sumDesignFinish += Convert.ToInt32(dr["DesignFinish"]);

                        sumNum += Convert.ToInt32(dr["sumNum"]);

                        waitSum += Convert.ToInt32(dr["waitSum"]);
                        designTime += Convert.ToInt32(dr["designTime"]);


                        sumOrder += Convert.ToInt32(dr["AllOrder"]);
                        sumOrder1 += Convert.ToInt32(dr["FinalizationRate"]);

                        // Days with at least one counted order increase the divisor for the
                        // averaged refund rate.
                        if (Convert.ToInt32(dr["sumNum"]) > 0)
                        {
                            div++;
                        }


                        // Weekly wait and finish counts are summed so that the totals row can form
                        // a pooled weekly rate.
                        sumOrder2 += Convert.ToInt32(param2.ContainsKey("WaitDesign") ? param2["WaitDesign"] : 0);
                        sumOrder3 += Convert.ToInt32(param2.ContainsKey("DesignFinish") ? param2["DesignFinish"] : 0);

                        msum += Convert.ToInt32(param3.ContainsKey("msum") ? param3["msum"] : 0);
                        totalAmount += Convert.ToDouble(param3.ContainsKey("totalAmount") ? param3["totalAmount"] : 0);

                        AvgWeekRateSum += Convert.ToDouble(param2.ContainsKey("AvgWeekRate") ? param2["AvgWeekRate"] : 0);

                        AvgRateSum += Convert.ToDouble(param3.ContainsKey("AvgRate") ? param3["AvgRate"] : 0);

                    }
                    catch (Exception e)
                    {
                        // Here the reset writes "0.00%" into the two rate columns, while the org
                        // branch writes "0.00".
                        dr["sumPlyAmount"] = 0;
                        dr["WaitDesign"] = 0;
                        dr["Designing"] = 0;
                        dr["DesignFinish"] = 0;
                        dr["sumNum"] = 0;
                        dr["waitSum"] = 0;
                        dr["designTime"] = 0;
                        dr["onAvgWeekRate"] = "0.00%";
                        dr["onAvgRate"] = "0.00%";
                    }
                }


                // Like the org branch, the totals row is appended last with pooled ratios.
                DataRow dr1 = objDt.NewRow();

                dr1["refund"] = refund;
                dr1["sumPlyAmount"] = sumPlyAmount;
                dr1["WaitDesign"] = sumWaitDesign;
                dr1["designPayment"] = sumPlyAmount3;
                dr1["Designing"] = sumDesigning;
                dr1["refundPayment"] = sumPlyAmount2;
                dr1["Amount"] = sumPlyAmount1;
                dr1["DesignFinish"] = sumDesignFinish;
                dr1["sumNum"] = sumNum;
                dr1["waitSum"] = waitSum;
                dr1["designTime"] = designTime;
                dr1["AllOrder"] = sumOrder;
                dr1["FinalizationRate"] = sumOrder1;
                dr1["onFinalizationRateSum"] = sumOrder == 0 ? 0 : Math.Round(Convert.ToDouble(sumOrder1) / sumOrder * 100, 2);
                // Every day's refund rate is summed, but only days with orders are counted. Day
                // rates of 5, 15 and 10, with two of those days having orders, give 30/2 = 15.
                dr1["toRefundDesign"] = div == 0 ? 0 : Math.Round((refundSum2 / div), 2);
                dr1["onAvgWeekRate"] = sumOrder2 == 0 ? 0 : Math.Round(Convert.ToDouble(sumOrder3) / sumOrder2 * 100, 2);
                dr1["onAvgRate"] = msum == 0 ? 0 : Math.Round(Convert.ToDouble(totalAmount) / msum * 100, 2);


                objDt.Rows.Add(dr1);

                // The written table holds the day rows plus the totals row.
                this.writeGridDataTableJson(dataObj.TotalCount, objDt);
            }


        }
    }
}
