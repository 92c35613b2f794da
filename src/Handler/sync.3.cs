/*
 * Two handler actions compute and report per-designer design-completion rates. new_Designer_Rate
 * takes a daily snapshot: it calls CeErpDesignerFinishRateNew.Del with today's midnight, runs one
 * aggregate query over CE_ErpTradeCell joined to view_ErpUser, and creates one
 * CeErpDesignerFinishRateNew record per designer with derived ratios. get_erp_designer_gather_rate
 * serves a report grid. For a day other than today it reads rows from view_ErpDesignerFinishRate;
 * for today it parses the delimited output of stored procedure sp_getdesigngather_norefund. Both
 * branches fill the same 11-column table, run two extra queries per designer for month and week
 * averages, append a totals row and write grid JSON.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using BizCom;
using Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLData;
using System.Data.SqlClient;


namespace SiteCore.Handler
{
	/// <summary>
	/// 各类数据库操作
	/// </summary>
	public partial class sync : BaseHandler, System.Web.IHttpHandler
	{
		/// <summary>
		/// erp设计师当日恢复率
		/// </summary>
		public void new_Designer_Rate()
		{
            // Round-tripping Now through a string drops sub-second precision; only the date parts
            // are used afterwards. They give a window from 00:00:00 to 23:59:59 of the current
            // day.
            string dateString = DateTime.Now.ToString();
            DateTime dateTime = DateTime.Parse(dateString);
            DateTime dayStart = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0);
            DateTime dayEnd = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59);

            // Captured once, so every record created in this run carries the same Createtime.
            DateTime curtime = DateTime.Now;

            StringBuilder querystr = new StringBuilder();
            // Called with the same midnight value that each new record later stores in ctime, and
            // before any Create in the loop below.
            CeErpDesignerFinishRateNew.Del(dayStart.ToString("yyyy-MM-dd HH:mm:ss"));
			// One row per designer. Day-scoped columns compare CONVERT(date, WaitDesignTime)
			// against the window. The correlated subqueries compare the raw WaitDesignTime
			// instead. AllOrder and FinalizationRate exclude ctid starting with C or S.
			// FinalizationRate counts orders whose wait and finish fall on the same date. The
			// subqueries count S-prefixed rows (afterSaleSum), C-prefixed rows (resolutionSum) and
			// distinct C-prefixed tids (splitSum2). splitSum is the subset of splitSum2 whose
			// FinishDesignTime is also in the window. The WHERE on b.state drops rows with no
			// matching user, as the join yields NULL there.
			querystr.AppendFormat(@"SELECT    A.DesignUserId,    B.OrgID,    B.Name AS DesignerName, COUNT(CASE WHEN CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' and A.IsRefund ='2' THEN 1 END) AS refund,    SUM(CASE WHEN CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' THEN A.payment ELSE 0 END) AS Amount,
    COUNT(CASE WHEN CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' and A.ctid NOT LIKE 'C%' and A.ctid NOT LIKE 'S%' THEN 1 END) AS AllOrder,
    COUNT(CASE WHEN CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' AND A.OrderState ='3' THEN 1 END) AS WaitDesign,
    COUNT(CASE WHEN CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' AND A.OrderState ='4' THEN 1 END) AS Designing,
    COUNT(CASE WHEN CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' AND A.OrderState >='5' THEN 1 END) AS DesignFinish,
    COUNT(CASE WHEN CONVERT(date, A.WaitDesignTime) = CONVERT(date, A.FinishDesignTime) AND CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' and A.ctid NOT LIKE 'C%' and A.ctid NOT LIKE 'S%' THEN 1 END) AS FinalizationRate,
    (SELECT COUNT(*) FROM CE_ErpTradeCell WHERE ctid LIKE 'S%' AND WaitDesignTime BETWEEN '{0}' AND '{1}' and DesignUserId =A.DesignUserId) AS afterSaleSum,
		(SELECT COUNT(tid) 
     FROM CE_ErpTradeCell 
     WHERE ctid LIKE 'C%' 
     AND WaitDesignTime BETWEEN '{0}' AND '{1}' 
     AND DesignUserId = A.DesignUserId) AS resolutionSum,
		 	(SELECT COUNT(DISTINCT tid) 
     FROM CE_ErpTradeCell 
     WHERE ctid LIKE 'C%' 
     AND WaitDesignTime BETWEEN '{0}' AND '{1}' 
     AND DesignUserId = A.DesignUserId and FinishDesignTime  BETWEEN '{0}' AND '{1}') AS splitSum,
		 	 	(SELECT COUNT(DISTINCT tid) 
     FROM CE_ErpTradeCell 
     WHERE ctid LIKE 'C%' 
     AND WaitDesignTime BETWEEN '{0}' AND '{1}' 
     AND DesignUserId = A.DesignUserId ) AS splitSum2 ,COUNT(CASE WHEN CONVERT(date, A.WaitDesignTime) = CONVERT(date, A.FinishDesignTime) AND CONVERT(date, A.WaitDesignTime) BETWEEN '{0}' AND '{1}' and A.ctid  LIKE 'C%' THEN 1 END) AS FinalizationRate2 
FROM
    dbo.CE_ErpTradeCell AS A
    LEFT OUTER JOIN dbo.view_ErpUser AS B ON A.DesignUserId = B.ID
WHERE
    b.state = '0'  and a.IsSample!=2
GROUP BY
    A.DesignUserId, B.OrgID, B.Name
ORDER BY
    Amount DESC;", dayStart.ToString("yyyy-MM-dd HH:mm:ss"), dayEnd.ToString("yyyy-MM-dd HH:mm:ss"));
            

            // Rows come back ordered by Amount descending, so records are created in that order.
            DataTable dt = DbHelper.DbConn.ExecuteDataset(querystr.ToString()).Tables[0];
			foreach (DataRow row in dt.Rows)
			{
                // Each field below is copied only when its column is not DBNull. Otherwise the
                // property keeps the default from the CeErpDesignerFinishRateNew constructor.
                var configInfo = new CeErpDesignerFinishRateNew();
                if (!Convert.IsDBNull(row["DesignUserId"]))
				{
					configInfo.did = Convert.ToInt32(row["DesignUserId"] == null ? 0 : row["DesignUserId"]);
				}
				if (!Convert.IsDBNull(row["OrgID"]))
				{
					configInfo.orgid = Convert.ToInt32(row["OrgID"] == null ? 0 : row["OrgID"]);
				}
				if (!Convert.IsDBNull(row["DesignerName"]))
				{
					configInfo.name = row["DesignerName"].ToString() == null ? "" : row["DesignerName"].ToString();
				}

                if (!Convert.IsDBNull(row["Amount"]))
                {
                    // Amount is stored as a string, not a number, keeping the SUM's formatting.
                    configInfo.Amount= row["Amount"].ToString() == null ? "" : row["Amount"].ToString();
                }

                if (!Convert.IsDBNull(row["AllOrder"]))
                {
                    configInfo.AllOrder = Convert.ToInt32(row["AllOrder"] == null ? 0 : row["AllOrder"]);
                }
             
                if (!Convert.IsDBNull(row["FinalizationRate"]))
                {
                    configInfo.FinalizationRate = Convert.ToInt32(row["FinalizationRate"] == null ? 0 : row["FinalizationRate"]);
                }

                if (!Convert.IsDBNull(row["afterSaleSum"]))
                {
                    configInfo.afterSaleSum = Convert.ToInt32(row["afterSaleSum"] == null ? 0 : row["afterSaleSum"]);
                }

                if (!Convert.IsDBNull(row["resolutionSum"]))
                {
                    configInfo.resolutionSum = Convert.ToInt32(row["resolutionSum"] == null ? 0 : row["resolutionSum"]);
                }

                if (!Convert.IsDBNull(row["splitSum"]))
                {
                    configInfo.splitSum = Convert.ToInt32(row["splitSum"] == null ? 0 : row["splitSum"]);
                }

                if (!Convert.IsDBNull(row["splitSum2"]))
                {
                    // The splitSum2 column is stored in the property named csplitum.
                    configInfo.csplitum = Convert.ToInt32(row["splitSum2"] == null ? 0 : row["splitSum2"]);
                }

                if (!Convert.IsDBNull(row["FinalizationRate2"]))
                {
                    configInfo.FinalizationRate2 = Convert.ToInt32(row["FinalizationRate2"] == null ? 0 : row["FinalizationRate2"]);
                }

                // The ratios need all four counts. If any is DBNull, onFinalizationRate and
                // onRefund are left unset.
                if (!Convert.IsDBNull(row["AllOrder"]) && !Convert.IsDBNull(row["FinalizationRate"]) && !Convert.IsDBNull(row["splitSum2"]) && !Convert.IsDBNull(row["splitSum"]))
                {
                    try
                    {
                        // Completion ratio = (same-day finishes + split tids finished in the
                        // window) / (all orders + all split tids). Example: FinalizationRate 8,
                        // splitSum 2, AllOrder 10, splitSum2 4 gives 10/14 = 0.714285…, rounded to
                        // 0.7143.
                        int numerator = Convert.ToInt32(row["FinalizationRate"])+ Convert.ToInt32(row["splitSum"]);
                        int denominator = Convert.ToInt32(row["AllOrder"]) + Convert.ToInt32(row["splitSum2"]);

                        // A zero denominator takes the else branch, so no division by zero occurs.
                        if (denominator != 0)
                        {
                            double division = (double)numerator / denominator;
                            if (double.IsNaN(division))
                            {
                                division = 0;
                            }
                            double division2 = Math.Round(division, 4);
                            configInfo.onFinalizationRate = division2.ToString();
                            // The refund ratio shares the completion denominator. Refund 1 over 14
                            // gives 0.0714, stored as "0.0714".
                            int numerator2 = Convert.ToInt32(row["refund"]);
                            double division3 = (double)numerator2 / denominator;
                            if (double.IsNaN(division3))
                            {
                                division3 = 0;
                            }
                            double division4 = Math.Round(division3, 4);
                            configInfo.onRefund = division4.ToString();
                        }
                        else
                        {
                            // Zero-denominator rows get fixed four-decimal strings. Computed
                            // values use double.ToString, so 0.5 is stored as "0.5", not "0.5000".
                            configInfo.onFinalizationRate = "0.0000";
                            configInfo.onRefund = "0.0000";
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a conversion failure only onFinalizationRate is set. onRefund keeps
                        // whatever it had.
                        configInfo.onFinalizationRate = "0";
                    }
                }
                // ctime marks the snapshot day at midnight, while Createtime records when this run
                // executed.
                configInfo.ctime = dayStart;
                configInfo.Createtime = curtime;

                if (!Convert.IsDBNull(row["refund"]))
                {
                    configInfo.refund = Convert.ToInt32(row["refund"] == null ? 0 : row["refund"]);
                }
                // Persists one record per result row. An empty result creates nothing but still
                // reports success.
                configInfo.Create();
			}
			// Success is reported after the loop, so an exception in any Create ends the request
			// before this message.
			returnSuccessMsg("获取成功");
		}



		/// <summary>
		/// erp设计师当日恢复率
		/// </summary>
		public void get_erp_designer_gather_rate()
		{
			//静默修改为登陆权限
			int orgid = CurrentUser.UserPost.OrgID;
			//获取搜索条件
			string org=GetPostString("org");
			// With no org selected the client receives an empty success message and no grid.
			if (org == "")//如果搜索条件为空，则返回空json
			{
				returnSuccessMsg("");
				return;
			}

			// date1 chooses both the branch and the month and week used for the averages; date2
			// only ends the historical range.
			string date1 = GetPostString("date1");
			string date2 = GetPostString("date2");

            //获取搜索条件
            int isSample = -1;//默认查询全部
            // Convert.ToInt32 throws if order_area is not numeric. -1 is passed to the stored
            // procedure when it is absent.
            string isSampleStr = GetPostString("order_area");
			if (isSampleStr.Length > 0)
			{
				isSample = Convert.ToInt32(isSampleStr);
			}

            //获取搜索条件
            string designer = GetPostString("designer");

            // Both ends default to now, which sends the request to the today branch below.
            if (date1.Length <= 0)
            {
                date1 = DateTime.Now.ToString();
                date2 = DateTime.Now.ToString();
            }

            // Month bounds of date1 for the per-designer average (column AvgRate).
            System.DateTime t = commonHelper.FirstDayOfMonth(Convert.ToDateTime(date1));
            System.DateTime t1 =commonHelper.LastDayOfMonth(Convert.ToDateTime(date1));

            // Week bounds of date1 for the per-designer weekly average (column AvgWeekRate).
            System.DateTime t2 = commonHelper.GetDateTimeWeekFirstDayMon(Convert.ToDateTime(date1));//本周开始日期
            System.DateTime t3 = commonHelper.GetDateTimeWeekLastDaySun(Convert.ToDateTime(date1));//本周结束日期
            
            //不是查询本日
            if (date1.Length > 0 && System.DateTime.Now.ToShortDateString() != Convert.ToDateTime(date1).ToShortDateString())
            {
                // date2 defaults to today's midnight, so the range runs from date1 to today.
                if (date2.Length <= 0)
                {
                    date2 = DateTime.Now.Date.ToString();
                }
                string str = "";
                // Convert.ToInt32 throws on a non-numeric org, ending the request before any
                // query.
                if (org.Length > 0)
                {
                    str = " and OrgId=" + Convert.ToInt32(org);
                }
                if (designer.Length > 0)
                {
                    // Single quotes are doubled so the name is embedded as one SQL string literal.
                    str += " and Name='" + designer.Replace("'", "''") + "'";
                }
                StringBuilder storeStr = new StringBuilder();
                // datediff(day, …) compares calendar days, so both ends are inclusive whatever
                // their time parts. A range from the 3rd to the 5th matches CTime on the 3rd, 4th
                // and 5th.
                storeStr.AppendFormat("select * from view_ErpDesignerFinishRate where datediff(day,'{0}',CTime)>=0  and datediff(day,'{1}',CTime)<=0" + str, date1.Replace("'", "''"), date2.Replace("'", "''"));
                DataTable table = DbHelper.DbConn.ExecuteDataset(storeStr.ToString()).Tables[0];

                // Column positions matter. Indices 0–10 below are written by position in both
                // branches, and index 9 (Ctime) is never totalled.
                DataTable dNewTable = new DataTable();
                dNewTable.Columns.Add(new DataColumn("DesignerName", typeof(string)));//设计师名称ID
                dNewTable.Columns.Add(new DataColumn("Amount", typeof(string)));//付款金额名称
                dNewTable.Columns.Add(new DataColumn("AllOrder", typeof(string)));//总数
                dNewTable.Columns.Add(new DataColumn("WaitDesign", typeof(string)));//待设计
                dNewTable.Columns.Add(new DataColumn("Designing", typeof(string)));//设计中
                dNewTable.Columns.Add(new DataColumn("DesignFinish", typeof(string)));//设计完成
                dNewTable.Columns.Add(new DataColumn("FinalizationRate", typeof(string)));//当日最终恢复率
                dNewTable.Columns.Add(new DataColumn("PayPrice", typeof(string)));//提成
                dNewTable.Columns.Add(new DataColumn("AvgRate", typeof(string)));//平均恢复率
                dNewTable.Columns.Add(new DataColumn("Ctime", typeof(string)));//日期列
                dNewTable.Columns.Add(new DataColumn("AvgWeekRate", typeof(string)));//本周/平均恢复率

                // The totals row starts at numeric zeros so the loop can add with
                // Convert.ToDecimal. Columns 6, 8 and 10 are replaced by formatted percentages
                // after the loop.
                DataRow dSumRow = dNewTable.NewRow();
                dSumRow[0] = "合计";
                dSumRow[1] = 0;
                dSumRow[2] = 0;
                dSumRow[3] = 0;
                dSumRow[4] = 0;
                dSumRow[5] = 0;
                dSumRow[6] = 0;
                dSumRow[7] = 0;
                dSumRow[8] = 0;
                dSumRow[9] = null;
                dSumRow[10] = 0;
                // Counts designers whose month average is above zero; it is the divisor for both
                // average columns of the totals row.
                int num_AvgRate = 0;
                foreach (DataRow row in table.Rows)
                {
                    DataRow dNewRow = dNewTable.NewRow();
                    dNewRow[0] = row["Name"].ToString();
                    dNewRow[1] = row["Amount"].ToString();
                    dNewRow[2] = row["AllOrder"].ToString();
                    dNewRow[3] = row["WaitDesign"].ToString();
                    dNewRow[4] = row["Designing"].ToString();
                    dNewRow[5] = row["DesignFinish"].ToString();
                    dNewRow[9] = row["CTime"].ToString();

                    // A row with AllOrder "0" keeps result 0 instead of dividing.
                    decimal result = 0;
                    if (row["AllOrder"].ToString() != "0")
                    {
                        result = Convert.ToDecimal(row["DesignFinish"]) / Convert.ToDecimal(row["AllOrder"]);
                    }
                    // The percentage is truncated to two decimals, not rounded. 37/45 = 0.82222…
                    // becomes 8222.2, then 8222, then 82.22, shown as "82.22%".
                    decimal num2 = result * 10000;
                    int num3 = (int)num2;
                    decimal num4 = (decimal)num3 / 100;
                    string str1 = Convert.ToString(num4);
                    dNewRow[6] = str1 + "%";
                    int num5 = 0;

                    // Tiers are checked top-down and the first match wins. Both the rate and the
                    // order count must reach the threshold. 0.82 with 45 orders gives 30. 0.82
                    // with 40 orders fails the first test and gets 20. 0.66 with 20 orders gets 0.
                    if (result >= 0.8M && Convert.ToInt32(row["AllOrder"]) >= 45)
                    {
                        num5 = 30;
                    }
                    else if (result >= 0.7M && Convert.ToInt32(row["AllOrder"]) >= 35)
                    {
                        num5 = 20;
                    }
                    else if (result >= 0.65M && Convert.ToInt32(row["AllOrder"]) >= 25)
                    {
                        num5 = 10;
                    }
                    dNewRow[7] = num5;

                    StringBuilder storeStr2 = new StringBuilder();
                    // SUM over no matching rows returns NULL, which ToString turns into "". The
                    // check below treats that as zero totals.
                    storeStr2.AppendFormat("select sum(AllOrder) as total,sum(DesignFinish) as finish from view_ErpDesignerFinishRate where datediff(day,'{0}',CTime)>=0  and datediff(day,'{1}',CTime)<=0 and Name='{2}'", t.ToString("yyyy-MM-dd HH:mm:ss"), t1.ToString("yyyy-MM-dd HH:mm:ss"), row["Name"].ToString().Replace("'", "''"));
                    DataTable table1 = DbHelper.DbConn.ExecuteDataset(storeStr2.ToString()).Tables[0];
                    int num6 = 0;
                    int num7 = 0;
                    if (table1.Rows[0]["total"].ToString() != "")
                    {
                        num6 = Convert.ToInt32(table1.Rows[0]["total"]);
                        num7 = Convert.ToInt32(table1.Rows[0]["finish"]);
                    }
                    decimal AvgRate = 0;
                    // Month average = month finishes / month orders, truncated to two percentage
                    // decimals like the daily rate.
                    if (num6 > 0)
                    {
                        AvgRate = Convert.ToDecimal(num7) / num6;
                    }
                    int num8 = (int)(AvgRate * 10000);
                    decimal num9 = (decimal)num8 / 100;
                    dNewRow[8] = num9.ToString() + "%";

                    StringBuilder storeStr3 = new StringBuilder();
                    // Same calculation over Monday–Sunday of date1's week instead of the month.
                    storeStr3.AppendFormat("select sum(AllOrder) as total,sum(DesignFinish) as finish from view_ErpDesignerFinishRate where datediff(day,'{0}',CTime)>=0  and datediff(day,'{1}',CTime)<=0 and Name='{2}'", t2.ToString("yyyy-MM-dd HH:mm:ss"), t3.ToString("yyyy-MM-dd HH:mm:ss"), row["Name"].ToString().Replace("'", "''"));
                    DataTable table2 = DbHelper.DbConn.ExecuteDataset(storeStr3.ToString()).Tables[0];
                    int num10 = 0;
                    int num11 = 0;
                    if (table2.Rows[0]["total"].ToString() != "")
                    {
                        num10 = Convert.ToInt32(table2.Rows[0]["total"]);
                        num11 = Convert.ToInt32(table2.Rows[0]["finish"]);
                    }
                    decimal AvgRate2 = 0;
                    if (num10 > 0)
                    {
                        AvgRate2 = Convert.ToDecimal(num11) / num10;
                    }
                    int num12 = (int)(AvgRate2 * 10000);
                    decimal num13 = (decimal)num12 / 100;
                    dNewRow[10] = num13.ToString() + "%";

                    // The data row is added before the totals are updated. The totals row is
                    // appended last, so it ends up at the bottom.
                    dNewTable.Rows.Add(dNewRow);
                    dSumRow[1] = Convert.ToDecimal(dSumRow[1]) + Convert.ToDecimal(row["Amount"]);
                    dSumRow[2] = Convert.ToDecimal(dSumRow[2]) + Convert.ToDecimal(row["AllOrder"]);
                    dSumRow[3] = Convert.ToDecimal(dSumRow[3]) + Convert.ToDecimal(row["WaitDesign"]);
                    dSumRow[4] = Convert.ToDecimal(dSumRow[4]) + Convert.ToDecimal(row["Designing"]);
                    dSumRow[5] = Convert.ToDecimal(dSumRow[5]) + Convert.ToDecimal(row["DesignFinish"]);
                    // Accumulates the per-row percentage, but column 6 is overwritten after the
                    // loop with a ratio of the totals.
                    dSumRow[6] = Convert.ToDecimal(dSumRow[6]) + Convert.ToDecimal(str1);
                    dSumRow[7] = Convert.ToDecimal(dSumRow[7]) + Convert.ToDecimal(num5);
                    dSumRow[8] = Convert.ToDecimal(dSumRow[8]) + Convert.ToDecimal(num9);
                    dSumRow[10] = Convert.ToDecimal(dSumRow[10]) + Convert.ToDecimal(num13);
                    if (Convert.ToDecimal(num9) > 0) num_AvgRate++;
                }
                // The totals rate comes from summed counts, not an average of row rates. 90
                // finished of 120 gives 0.75 × 10000 = 7500, then 75, shown as "75%".
                decimal m1 = (Convert.ToDecimal(dSumRow[2]) == 0 ? Convert.ToDecimal(dSumRow[5]) / 10000 : Convert.ToDecimal(dSumRow[5]) / Convert.ToDecimal(dSumRow[2]) * 10000);
                int m2 = (int)m1;
                decimal m3 = (decimal)m2 / 100;
                dSumRow[6] = m3.ToString() + "%";
                // With no designer having a positive month average, both average columns show "0%"
                // rather than dividing by zero.
                if (num_AvgRate == 0)
                {
                    dSumRow[8] = "0%";
                    dSumRow[10] = "0%";
                }
                else
                {
                    // Sum of the percentages divided by the count, truncated to two decimals.
                    // 82.22 and 75.50 sum to 157.72, divided by 2 gives 78.86, so "78.86%". The
                    // weekly column uses the same divisor, which counts positive month averages.
                    decimal num_1 = Convert.ToDecimal(dSumRow[8]) / num_AvgRate * 100;
                    int num_2 = (int)num_1;
                    decimal num_3 = (decimal)num_2 / 100;
                    dSumRow[8] = Convert.ToString(num_3) + "%";
                    decimal num_4 = Convert.ToDecimal(dSumRow[10]) / num_AvgRate * 100;
                    int num_5 = (int)num_4;
                    decimal num_6 = (decimal)num_5 / 100;
                    dSumRow[10] = Convert.ToString(num_6) + "%";
                }

                dNewTable.Rows.Add(dSumRow);

                // ToTable produces a new DataTable from the view. The reported count includes the
                // totals row.
                DataView nDataView = new DataView(dNewTable);
                DataTable tDataTable = nDataView.ToTable();
                writeGridDataTableJson(tDataTable.Rows.Count, tDataTable);
            }
            else
            {
                // Defaults for today; date1 was already filled earlier when empty, so only a
                // missing date2 changes here.
                if (date1.Length <= 0)
                {
                    date1 = DateTime.Now.Date.ToString();
                }
                if (date2.Length <= 0)
                {
                    date2 = DateTime.Now.Date.ToString();
                }

                // @res is an output parameter of up to 4000 characters. It carries the whole
                // result as text, so no result set is read.
                SqlParameter[] parameters = {
                    new SqlParameter("@orgid", SqlDbType.Int, 4),
                    new SqlParameter("@sDisDate", SqlDbType.DateTime, 20),
                    new SqlParameter("@eDisDate", SqlDbType.DateTime, 20),
                    new SqlParameter("@isSample", SqlDbType.Int, 4),
                    new SqlParameter("@username", SqlDbType.NVarChar, 100),
                    new SqlParameter("@res", SqlDbType.VarChar, 4000)
                };
                // org is passed as a string to an Int parameter; the conversion happens when the
                // command executes.
                parameters[0].Value = org;
                parameters[1].Value = date1;
                parameters[2].Value = date2;
                parameters[3].Value = isSample;
                parameters[4].Value = designer;
                parameters[5].Direction = ParameterDirection.Output;
                DbHelper.DbConn.ExecuteNonQuery(CommandType.StoredProcedure, "sp_getdesigngather_norefund", parameters);
                // Expected format: records separated by '|', fields by ','. Positions 0–5 are
                // name, amount, total orders, waiting, in design and finished.
                string str = parameters[5].Value.ToString();
                DataTable dNewTable = new DataTable();
                dNewTable.Columns.Add(new DataColumn("DesignerName", typeof(string)));//设计师名称ID
                dNewTable.Columns.Add(new DataColumn("Amount", typeof(string)));//付款金额名称
                dNewTable.Columns.Add(new DataColumn("AllOrder", typeof(string)));//总数
                dNewTable.Columns.Add(new DataColumn("WaitDesign", typeof(string)));//待设计
                dNewTable.Columns.Add(new DataColumn("Designing", typeof(string)));//设计中
                dNewTable.Columns.Add(new DataColumn("DesignFinish", typeof(string)));//设计完成
                dNewTable.Columns.Add(new DataColumn("FinalizationRate", typeof(string)));//当日最终恢复率
                dNewTable.Columns.Add(new DataColumn("PayPrice", typeof(string)));//提成
                dNewTable.Columns.Add(new DataColumn("AvgRate", typeof(string)));//平均恢复率
                dNewTable.Columns.Add(new DataColumn("Ctime", typeof(string)));//日期列
                dNewTable.Columns.Add(new DataColumn("AvgWeekRate", typeof(string)));//本周/平均恢复率

                DataRow dSumRow = dNewTable.NewRow();
                dSumRow[0] = "合计";
                dSumRow[1] = 0;
                dSumRow[2] = 0;
                dSumRow[3] = 0;
                dSumRow[4] = 0;
                dSumRow[5] = 0;
                dSumRow[6] = 0;
                dSumRow[7] = 0;
                dSumRow[8] = 0;
                dSumRow[9] = null;
                dSumRow[10] = 0;
                //拼接返回结果
                string[] strarr = str.Split('|');
                //计算平均数需要的分母
                int num_AvgRate = 0;
                foreach (string item in strarr)
                {
                    // Empty segments, such as after a trailing '|', are skipped. A record with
                    // fewer than six fields throws on indexing.
                    if (item.Length > 0)
                    {
                        string[] itemarr = item.Split(',');
                        DataRow dNewRow = dNewTable.NewRow();
                        dNewRow[0] = itemarr[0];
                        dNewRow[1] = itemarr[1];
                        dNewRow[2] = itemarr[2];
                        dNewRow[3] = itemarr[3];
                        dNewRow[4] = itemarr[4];
                        dNewRow[5] = itemarr[5];
                        // Today's rows carry the current time, not a stored snapshot date.
                        dNewRow[9] = DateTime.Now.ToString();

                        decimal result = 0;
                        // Same truncated percentage and bonus tiers as the historical branch, read
                        // from string fields by position.
                        if (itemarr[2].ToString() != "0")
                        {
                            result = Convert.ToDecimal(itemarr[5]) / Convert.ToDecimal(itemarr[2]);
                        }
                        decimal num2 = result * 10000;
                        int num3 = (int)num2;
                        decimal num4 = (decimal)num3 / 100;
                        string str1 = Convert.ToString(num4);
                        dNewRow[6] = str1 + "%";
                        int num5 = 0;

                        if (result >= 0.8M && Convert.ToInt32(itemarr[2]) >= 45)
                        {
                            num5 = 30;
                        }
                        else if (result >= 0.7M && Convert.ToInt32(itemarr[2]) >= 35)
                        {
                            num5 = 20;
                        }
                        else if (result >= 0.65M && Convert.ToInt32(itemarr[2]) >= 25)
                        {
                            num5 = 10;
                        }
                        dNewRow[7] = num5;

                        //查询后去每位设计师的平均率也就是z值
                        StringBuilder storeStr2 = new StringBuilder();
                        // The procedure output has no designer id, so the month and week lookups
                        // match on name, as in the other branch.
                        storeStr2.AppendFormat("select sum(AllOrder) as total,sum(DesignFinish) as finish from view_ErpDesignerFinishRate where datediff(day,'{0}',CTime)>=0  and datediff(day,'{1}',CTime)<=0 and Name='{2}'", t.ToString("yyyy-MM-dd HH:mm:ss"), t1.ToString("yyyy-MM-dd HH:mm:ss"), itemarr[0].ToString().Replace("'", "''"));
                        DataTable table1 = DbHelper.DbConn.ExecuteDataset(storeStr2.ToString()).Tables[0];
                        int num6 = 0;
                        int num7 = 0;
                        if (table1.Rows[0]["total"].ToString() != "")
                        {
                            num6 = Convert.ToInt32(table1.Rows[0]["total"]);
                            num7 = Convert.ToInt32(table1.Rows[0]["finish"]);
                        }
                        decimal AvgRate = 0;
                        if (num6 > 0)
                        {
                            AvgRate = Convert.ToDecimal(num7) / num6;
                        }
                        int num8 = (int)(AvgRate * 10000);
                        decimal num9 = (decimal)num8 / 100;
                        dNewRow[8] = num9.ToString() + "%";

                        //查询后去每位设计师的本周的信息
                        StringBuilder storeStr3 = new StringBuilder();
                        storeStr3.AppendFormat("select sum(AllOrder) as total,sum(DesignFinish) as finish from view_ErpDesignerFinishRate where datediff(day,'{0}',CTime)>=0  and datediff(day,'{1}',CTime)<=0 and Name='{2}'", t2.ToString("yyyy-MM-dd HH:mm:ss"), t3.ToString("yyyy-MM-dd HH:mm:ss"), itemarr[0].ToString().Replace("'", "''"));
                        DataTable table2 = DbHelper.DbConn.ExecuteDataset(storeStr3.ToString()).Tables[0];
                        int num10 = 0;
                        int num11 = 0;
                        if (table2.Rows[0]["total"].ToString() != "")
                        {
                            num10 = Convert.ToInt32(table2.Rows[0]["total"]);
                            num11 = Convert.ToInt32(table2.Rows[0]["finish"]);
                        }
                        decimal AvgRate2 = 0;
                        if (num10 > 0)
                        {
                            AvgRate2 = Convert.ToDecimal(num11) / num10;
                        }
                        int num12 = (int)(AvgRate2 * 10000);
                        decimal num13 = (decimal)num12 / 100;
                        dNewRow[10] = num13.ToString() + "%";

                        dNewTable.Rows.Add(dNewRow);
                        dSumRow[1] = Convert.ToDecimal(dSumRow[1]) + Convert.ToDecimal(itemarr[1]);
                        dSumRow[2] = Convert.ToDecimal(dSumRow[2]) + Convert.ToDecimal(itemarr[2]);
                        dSumRow[3] = Convert.ToDecimal(dSumRow[3]) + Convert.ToDecimal(itemarr[3]);
                        dSumRow[4] = Convert.ToDecimal(dSumRow[4]) + Convert.ToDecimal(itemarr[4]);
                        dSumRow[5] = Convert.ToDecimal(dSumRow[5]) + Convert.ToDecimal(itemarr[5]);
                        dSumRow[6] = Convert.ToDecimal(dSumRow[6]) + Convert.ToDecimal(str1);
                        dSumRow[7] = Convert.ToDecimal(dSumRow[7]) + Convert.ToDecimal(num5);
                        dSumRow[8] = Convert.ToDecimal(dSumRow[8]) + Convert.ToDecimal(num9);
                        dSumRow[10] = Convert.ToDecimal(dSumRow[10]) + Convert.ToDecimal(num13);
                        if (Convert.ToDecimal(num9) > 0) num_AvgRate++;
                    }
                }
                // Same totals-based rate as the historical branch.
                decimal m1 = (Convert.ToDecimal(dSumRow[2]) == 0 ? Convert.ToDecimal(dSumRow[5]) / 10000 : Convert.ToDecimal(dSumRow[5]) / Convert.ToDecimal(dSumRow[2]) * 10000);
                int m2 = (int)m1;
                decimal m3 = (decimal)m2 / 100;
                dSumRow[6] = m3.ToString() + "%";
                // If converting columns 8 or 10 throws, the exception is discarded. The totals row
                // is still added, with those columns left as the raw sums.
                try
                {
                    if (num_AvgRate == 0)
                    {
                        dSumRow[8] = "0%";
                        dSumRow[10] = "0%";
                    }
                    else
                    {
                        decimal num_1 = Convert.ToDecimal(dSumRow[8]) / num_AvgRate * 100;
                        int num_2 = (int)num_1;
                        decimal num_3 = (decimal)num_2 / 100;
                        dSumRow[8] = Convert.ToString(num_3) + "%";
                        decimal num_4 = Convert.ToDecimal(dSumRow[10]) / num_AvgRate * 100;
                        int num_5 = (int)num_4;
                        decimal num_6 = (decimal)num_5 / 100;
                        dSumRow[10] = Convert.ToString(num_6) + "%";
                    }


                }
                catch (Exception ex)
                {


                }

                // Appended after the loop so the totals row is always the last grid row, even when
                // the output held no records.
                dNewTable.Rows.Add(dSumRow);

                DataView nDataView = new DataView(dNewTable);
                DataTable tDataTable = nDataView.ToTable();
                writeGridDataTableJson(tDataTable.Rows.Count, tDataTable);
            }
        }
	}
}
