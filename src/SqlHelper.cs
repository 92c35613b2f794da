/*
 * Static shortcuts to two DbHelper instances: SqlHelper runs on the DbConn connection string and
 * ErpSqlHelper on ErpConn. Each uses the provider named in its own configuration entry.
 */
using System.Data;
using System.Data.SqlClient;
using SQLData;

namespace SiteCore
{
    /// <summary>
    /// 主库 (与 SQLData.DbHelper.DbConn 同库)
    /// </summary>
    public static class SqlHelper
    {
        public static DataSet ExecuteDataSet(string sql)
        {
            return DbHelper.DbConn.ExecuteDataset(sql);
        }

        public static int ExecuteNonQuery(string sql)
        {
            return DbHelper.DbConn.ExecuteNonQuery(sql);
        }
    }

    /// <summary>
    /// ERP 库 (连接串 ErpConn)
    /// </summary>
    public static class ErpSqlHelper
    {
        private static readonly DbHelper erp = new DbHelper("ErpConn");

        public static DataSet ExecuteDataSet(string sql)
        {
            return erp.ExecuteDataset(sql);
        }

        public static DataSet ExecuteDataSet(CommandType type, string text, SqlParameter[] ps)
        {
            // The SqlParameter array passes as DbParameter[] through array covariance, so these
            // parameters suit only a SqlClient provider on ErpConn.
            return erp.ExecuteDataset(type, text, ps);
        }

        public static int ExecuteNonQuery(string sql)
        {
            return erp.ExecuteNonQuery(sql);
        }
    }
}
