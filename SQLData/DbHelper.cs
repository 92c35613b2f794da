/*
 * Runs SQL against a named connection string, looking up that string and its provider factory in
 * configuration on every call. Each command gets its own new connection, which is disposed with
 * the command, so no connection is shared between calls or threads. The single-string overloads
 * run plain text commands with no parameters.
 */
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace SQLData
{
    /// <summary>
    /// 数据库访问: 连接串和 providerName 取自配置 connectionStrings
    /// </summary>
    public class DbHelper
    {
        /// <summary>主库</summary>
        public static readonly DbHelper DbConn = new DbHelper("DbConn");

        private readonly string name;

        public DbHelper(string connName)
        {
            name = connName;
        }

        /// <summary>
        /// The connection is created but left closed; each caller decides how it gets opened.
        /// </summary>
        private DbCommand CreateCommand(DbProviderFactory factory, CommandType type, string text, DbParameter[] ps)
        {
            ConnectionStringSettings set = ConfigurationManager.ConnectionStrings[name];
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = set.ConnectionString;
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandType = type;
            cmd.CommandText = text;
            if (ps != null) foreach (DbParameter p in ps) cmd.Parameters.Add(p);
            return cmd;
        }

        private DbProviderFactory Factory
        {
            get { return DbProviderFactories.GetFactory(ConfigurationManager.ConnectionStrings[name].ProviderName); }
        }

        public DataSet ExecuteDataset(string sql)
        {
            return ExecuteDataset(CommandType.Text, sql, null);
        }

        public DataSet ExecuteDataset(CommandType type, string text, params DbParameter[] ps)
        {
            DbProviderFactory factory = Factory;
            using (DbCommand cmd = CreateCommand(factory, type, text, ps))
            using (cmd.Connection)
            {
                // Fill opens the closed connection itself and closes it again afterwards, so no
                // explicit Open is needed here.
                DbDataAdapter da = factory.CreateDataAdapter();
                da.SelectCommand = cmd;
                DataSet ds = new DataSet();
                da.Fill(ds);
                // Detaches the caller's parameter objects so they can be added to another command
                // afterwards.
                cmd.Parameters.Clear();
                return ds;
            }
        }

        public int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(CommandType.Text, sql, null);
        }

        public int ExecuteNonQuery(CommandType type, string text, params DbParameter[] ps)
        {
            using (DbCommand cmd = CreateCommand(Factory, type, text, ps))
            using (cmd.Connection)
            {
                // Unlike Fill, ExecuteNonQuery needs a connection that is already open.
                cmd.Connection.Open();
                // The count returned is the number of affected rows the provider reports.
                int n = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return n;
            }
        }
    }
}
