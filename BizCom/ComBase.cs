/*
 * Generic base for the ActiveRecord entities that adds a null-returning key lookup and raw SQL
 * helpers; the SQL helpers always run on the DbConn database, whatever T is.
 */
using System.Data;
using Castle.ActiveRecord;
using SQLData;

namespace BizCom
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public class ComBase<T> : ActiveRecordBase<T> where T : class
    {
        /// <summary>按主键取, 无则 null</summary>
        public static T Get(object id)
        {
            return TryFind(id);
        }

        public static DataSet ExecuteDataset(string sql)
        {
            return DbHelper.DbConn.ExecuteDataset(sql);
        }

        public static int ExecuteNonQuery(string sql)
        {
            return DbHelper.DbConn.ExecuteNonQuery(sql);
        }
    }
}
