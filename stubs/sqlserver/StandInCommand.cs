// Stand-in for SQL Server's dialect: the command, which rewrites T-SQL, takes any DbParameter (SqlParameter) and runs stored procedures as PostgreSQL functions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public sealed class StandInCommand : DbCommand
    {
        readonly StandInParameters parameters = new StandInParameters();
        static readonly string[] PageTexts = { "tablename", "fields", "where", "orderby" };

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        /// <summary>
        /// Cancel does nothing in this stub, while SqlCommand.Cancel tries to stop the command that
        /// is running.
        /// </summary>
        public override void Cancel() { }
        /// <summary>
        /// Prepare does nothing here, while SqlCommand.Prepare creates a prepared version of the
        /// command on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new System.Data.SqlClient.SqlParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Run(behavior); }

        public override int ExecuteNonQuery()
        {
            var r = Run(CommandBehavior.Default);
            while (r.NextResult()) { }
            r.Close();
            return r.RecordsAffected;
        }

        public override object ExecuteScalar()
        {
            using (var r = Run(CommandBehavior.Default)) return r.Read() ? r.GetValue(0) : null;
        }

        StandInReader Run(CommandBehavior behavior)
        {
            var conn = (StandInConnection)Connection;
            var tx = (NpgsqlTransaction)Transaction;
            var names = new Dictionary<string, string>();
            var db = StandInReader.DbNames(conn.Inner, tx);
            var inner = behavior & ~CommandBehavior.CloseConnection;
            var cmd = new NpgsqlCommand(null, conn.Inner, tx) { CommandTimeout = CommandTimeout };
            if (CommandType != CommandType.StoredProcedure)
            {
                cmd.CommandText = TSql.Rewrite(CommandText, names);
                foreach (DbParameter p in parameters) cmd.Parameters.Add(ToPg(p, p.ParameterName.TrimStart('@'), p.Value));
                return new StandInReader(cmd.ExecuteReader(inner), null, null, null, names, db, behavior, conn);
            }
            // Procedure sp_X → function sp_x: inputs and INOUT outputs by name, RETURN from OUT return_value, result sets from refcursors.
            string fn = TSql.Rewrite(CommandText).Trim().ToLowerInvariant();
            var args = new List<string>();
            foreach (DbParameter p in parameters)
            {
                if (p.Direction == ParameterDirection.ReturnValue) continue;
                string n = Name(p);
                object v = p.Value;
                if (fn == "sp_pageview" && v is string && PageTexts.Contains(n))
                {
                    string pre = n == "fields" ? "select " : n == "orderby" ? "order by " : "";
                    v = TSql.Rewrite(pre + v, names).Substring(pre.Length);
                }
                args.Add("\"" + n + "\" => @" + n);
                cmd.Parameters.Add(ToPg(p, n, v));
            }
            cmd.CommandText = "select * from " + fn + "(" + string.Join(", ", args) + ")";
            var own = tx == null ? conn.Inner.BeginTransaction() : null;
            cmd.Transaction = tx ?? own;
            var cursors = new Queue<string>();
            try
            {
                using (var r = cmd.ExecuteReader())
                {
                    bool row = r.Read();
                    var cols = Enumerable.Range(0, r.FieldCount).ToDictionary(i => r.GetName(i), i => i);
                    // Output and return values are set here, before the reader is handed back,
                    // while SqlClient fills them only once the SqlDataReader is closed.
                    foreach (DbParameter p in parameters)
                    {
                        if (p.Direction == ParameterDirection.Input) continue;
                        bool ret = p.Direction == ParameterDirection.ReturnValue;
                        int o;
                        object v = row && cols.TryGetValue(ret ? "return_value" : Name(p), out o) ? r.GetValue(o) : DBNull.Value;
                        p.Value = FromPg(p.DbType, ret && v is DBNull ? 0 : v);
                    }
                    for (int i = 0; row && i < r.FieldCount; i++)
                        if (r.GetDataTypeName(i) == "refcursor" && !r.IsDBNull(i)) cursors.Enqueue(r.GetString(i));
                }
            }
            catch
            {
                if (own != null) own.Rollback();
                throw;
            }
            return new StandInReader(null, cursors, tx ?? own, own, names, db, behavior, conn);
        }

        static string Name(DbParameter p) { return p.ParameterName.TrimStart('@').ToLowerInvariant(); }

        static NpgsqlParameter ToPg(DbParameter p, string name, object v)
        {
            var r = new NpgsqlParameter { ParameterName = name, Direction = ParameterDirection.Input };
            NpgsqlDbType t;
            switch (p.DbType)
            {
                case DbType.AnsiString: case DbType.String: case DbType.AnsiStringFixedLength: case DbType.StringFixedLength: case DbType.Xml:
                    t = NpgsqlDbType.Unknown; break; // typed by the server from the context, as SQL Server converts strings implicitly
                case DbType.Int32: t = NpgsqlDbType.Integer; break;
                case DbType.Int16: case DbType.Byte: case DbType.SByte: case DbType.Boolean: t = NpgsqlDbType.Smallint; break;
                case DbType.Int64: t = NpgsqlDbType.Bigint; break;
                case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: t = NpgsqlDbType.Numeric; break;
                case DbType.Double: t = NpgsqlDbType.Double; break;
                case DbType.Single: t = NpgsqlDbType.Real; break;
                case DbType.DateTime: case DbType.DateTime2: case DbType.Date: t = NpgsqlDbType.Timestamp; break;
                case DbType.Binary: t = NpgsqlDbType.Bytea; break;
                default: r.Value = v ?? DBNull.Value; return r;
            }
            r.NpgsqlDbType = t;
            r.Value = v == null || v is DBNull ? DBNull.Value : p.DbType == DbType.Boolean ? Convert.ToInt16(v) : FromPg(p.DbType, v);
            return r;
        }

        static object FromPg(DbType t, object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            switch (t)
            {
                case DbType.AnsiString: case DbType.String: case DbType.AnsiStringFixedLength: case DbType.StringFixedLength: case DbType.Xml: return v.ToString();
                case DbType.Int32: return Convert.ToInt32(v);
                case DbType.Int16: return Convert.ToInt16(v);
                case DbType.Byte: return Convert.ToByte(v);
                case DbType.Boolean: return Convert.ToBoolean(v);
                case DbType.Int64: return Convert.ToInt64(v);
                case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: return Convert.ToDecimal(v);
                case DbType.Double: return Convert.ToDouble(v);
                case DbType.Single: return Convert.ToSingle(v);
                case DbType.DateTime: case DbType.DateTime2: case DbType.Date: return Convert.ToDateTime(v);
                default: return v;
            }
        }
    }

    /// <summary>Parameter collection that takes any DbParameter (the callers add System.Data.SqlClient.SqlParameter).</summary>
    public sealed class StandInParameters : DbParameterCollection
    {
        readonly List<DbParameter> list = new List<DbParameter>();

        public override int Count { get { return list.Count; } }
        public override object SyncRoot { get { return list; } }
        /// <summary>
        /// Add takes any DbParameter here, while SqlParameterCollection.Add accepts only
        /// SqlParameter objects.
        /// </summary>
        public override int Add(object value) { list.Add((DbParameter)value); return list.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { list.Clear(); }
        public override bool Contains(object value) { return list.Contains(value as DbParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)list).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return list.GetEnumerator(); }
        public override int IndexOf(object value) { return list.IndexOf(value as DbParameter); }
        public override int IndexOf(string name) { return list.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase)); }
        public override void Insert(int index, object value) { list.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { list.Remove(value as DbParameter); }
        public override void RemoveAt(int index) { list.RemoveAt(index); }
        public override void RemoveAt(string name) { list.RemoveAt(IndexOf(name)); }
        protected override DbParameter GetParameter(int index) { return list[index]; }
        protected override DbParameter GetParameter(string name) { return list[IndexOf(name)]; }
        protected override void SetParameter(int index, DbParameter value) { list[index] = value; }
        protected override void SetParameter(string name, DbParameter value) { list[IndexOf(name)] = value; }
    }
}
