/*
 * Writes system log rows to S_Log; other code, LogHelper for one, reports its own failures here.
 */
using SQLData;

namespace BizCom
{
    public class LogUtility
    {
        public enum LogType
        {
            ErrorEvent = 0,
            SelectEvent = 1
        }
    }

    /// <summary>
    /// 系统日志 (表 S_Log)
    /// </summary>
    public static class XLog
    {
        public static void SaveLog(int type, string msg)
        {
            try
            {
                // Apostrophes are doubled for the SQL literal, and any failure is swallowed, so
                // logging never throws to the caller.
                DbHelper.DbConn.ExecuteNonQuery(string.Format("insert into S_Log(LogType,LogContent,CreateTime) values({0},'{1}',getdate())", type, (msg ?? "").Replace("'", "''")));
            }
            catch
            {
            }
        }

        public static void SaveLog(LogUtility.LogType type, string msg)
        {
            SaveLog((int)type, msg);
        }
    }
}
