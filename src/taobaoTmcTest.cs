/*
 * Drains queued trade messages from S_TaoBaoTmc2 in batches. getInfo reads up to 30 rows in id
 * order and passes each message to tmcHelper according to its Topic. It then deletes every row it
 * read, whether or not handling succeeded.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace SiteCore
{
    public class taobaoTmcTest
    {
        /// <summary>
        /// Set to 1 while a run is in progress.
        /// </summary>
        private static int isGet;
        public static void getInfo()
        {
            // Exchange sets the flag to 1 and returns the previous value. A previous value of 1
            // means another run is active, so this call returns at once.
            if (System.Threading.Interlocked.Exchange(ref isGet, 1) == 1) return;
            try
            {
                string sql = "select top 30 * from S_TaoBaoTmc2 order by id asc";
                DataTable dt = SqlHelper.ExecuteDataSet(sql).Tables[0];
                List<string> ids = new List<string>();
                foreach (DataRow dr in dt.Rows)
                {
                    // The id is recorded before the handler runs, so rows whose handler throws are
                    // deleted too.
                    ids.Add(dr["id"].ToString());
                    try
                    {
                        string topic = dr["Topic"].ToString();
                        if (topic == "create")
                        {
                            tmcHelper.Api_TmcTradeMsg_Create(dr["message"].ToString());
                        }
                        else
                            tmcHelper.Api_TmcTradeMsg(dr["message"].ToString());
                    }
                    catch (Exception eee)
                    {
                        BizCom.XLog.SaveLog(0, dr["message"].ToString() + "------" + eee.Message);
                    }
                }
                if (ids.Count > 0)
                {
                    // Ids are joined without quotes, for example "in (5,6,7)".
                    sql = "delete from S_TaoBaoTmc2 where id in (" + string.Join(",", ids) + ") ;";
                    SqlHelper.ExecuteNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                BizCom.XLog.SaveLog(0, "getinfo" + ex.Message);
            }
            finally
            {
                // The flag is cleared even after a failure. If the select fails, nothing is
                // deleted and the same rows are read again on the next call.
                isGet = 0;
            }
        }
    }
}
