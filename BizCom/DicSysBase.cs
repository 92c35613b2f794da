/*
 * Reads a whole dictionary table as a DataTable, taking the table name from the runtime class name
 * unless a subclass overrides TableName.
 */
using System.Data;

namespace BizCom
{
    /// <summary>
    /// 字典基类: 子类 Dic+类型名 由 WebCache 反射取得
    /// </summary>
    public class DicSysBase
    {
        protected virtual string TableName
        {
            get { return GetType().Name; }
        }

        public DataTable GetDataTable(string where)
        {
            return GetTable(TableName, where);
        }

        public static DataTable GetTable(string tableName, string where)
        {
            // A null or empty where selects every row; a non-empty one is appended after "where"
            // exactly as given.
            return ComBase<CeErpPost>.ExecuteDataset("select * from " + tableName + (string.IsNullOrEmpty(where) ? "" : " where " + where)).Tables[0];
        }
    }
}
