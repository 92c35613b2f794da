// Stand-in for SQL Server's dialect: the data reader, which skips results without columns, reads procedures' refcursors as result sets and names columns in the case the SQL or the schema writes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerStandIn
{
    public sealed class StandInReader : DbDataReader
    {
        static readonly Dictionary<string, Dictionary<string, string>> Maps = new Dictionary<string, Dictionary<string, string>>();
        NpgsqlDataReader cur;
        readonly Queue<string> cursors;
        readonly NpgsqlTransaction tx, own;
        readonly IDictionary<string, string> names, db;
        readonly CommandBehavior behavior;
        readonly StandInConnection conn;
        bool closed;
        int affected = -1;

        internal StandInReader(NpgsqlDataReader first, Queue<string> cursors, NpgsqlTransaction tx, NpgsqlTransaction own,
            IDictionary<string, string> names, IDictionary<string, string> db, CommandBehavior behavior, StandInConnection conn)
        {
            cur = first; this.cursors = cursors ?? new Queue<string>(); this.tx = tx; this.own = own;
            this.names = names; this.db = db; this.behavior = behavior; this.conn = conn;
            if (cur == null || cur.FieldCount == 0) NextResult();
        }

        /// <summary>The database's case map (table stand_in_names, filled from the schema by names.py), loaded once per connection string.</summary>
        internal static Dictionary<string, string> DbNames(NpgsqlConnection c, NpgsqlTransaction tx)
        {
            Dictionary<string, string> m;
            lock (Maps) if (Maps.TryGetValue(c.ConnectionString, out m)) return m;
            m = new Dictionary<string, string>();
            if (!(bool)new NpgsqlCommand("select to_regclass('stand_in_names') is not null", c, tx).ExecuteScalar()) return m;
            using (var r = new NpgsqlCommand("select lname, name from stand_in_names", c, tx).ExecuteReader())
                while (r.Read()) m[r.GetString(0)] = r.GetString(1);
            lock (Maps) Maps[c.ConnectionString] = m;
            return m;
        }

        public override bool NextResult()
        {
            while (true)
            {
                if (cur != null && cur.NextResult()) { if (cur.FieldCount > 0) return true; continue; }
                if (cursors.Count == 0) return false;
                if (cur != null) cur.Dispose();
                string sql = "FETCH ALL FROM \"" + cursors.Dequeue().Replace("\"", "\"\"") + "\"";
                cur = new NpgsqlCommand(sql, conn.Inner, tx).ExecuteReader(behavior & ~CommandBehavior.CloseConnection);
                if (cur.FieldCount > 0) return true;
            }
        }

        public override void Close()
        {
            if (closed) return;
            closed = true;
            try
            {
                if (cur != null) { if (own == null) affected = cur.RecordsAffected; cur.Dispose(); }
                // Closing the reader also commits the transaction that the command opened for a
                // procedure call, which SqlDataReader.Close never does.
                if (own != null) own.Commit();
            }
            finally { if ((behavior & CommandBehavior.CloseConnection) != 0) conn.Close(); }
        }

        protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }

        public override string GetName(int ordinal)
        {
            string n = cur.GetName(ordinal), s;
            if (n == "?column?") return "";
            if (n == "ctid_") n = "ctid";
            return n != n.ToLowerInvariant() ? n : names.TryGetValue(n, out s) || db.TryGetValue(n, out s) ? s : n;
        }

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++) if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            return cur.GetOrdinal(name);
        }

        public override DataTable GetSchemaTable()
        {
            var t = cur.GetSchemaTable();
            // The schema table comes from Npgsql, so apart from the renamed ColumnName its columns
            // and data types follow PostgreSQL rather than SQL Server.
            if (t != null) foreach (DataRow r in t.Rows) r["ColumnName"] = GetName(Convert.ToInt32(r["ColumnOrdinal"]));
            return t;
        }

        public override int FieldCount { get { return cur == null ? 0 : cur.FieldCount; } }
        public override bool HasRows { get { return cur != null && cur.HasRows; } }
        public override bool IsClosed { get { return closed; } }
        public override int RecordsAffected { get { return cur != null && !closed && own == null ? cur.RecordsAffected : affected; } }
        public override int Depth { get { return 0; } }
        public override bool Read() { return cur != null && cur.Read(); }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this, (behavior & CommandBehavior.CloseConnection) != 0); }
        public override string GetDataTypeName(int ordinal) { return cur.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return cur.GetFieldType(ordinal); }
        public override object GetValue(int ordinal) { return cur.GetValue(ordinal); }
        public override int GetValues(object[] values) { return cur.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return cur.IsDBNull(ordinal); }
        public override bool GetBoolean(int ordinal) { return cur.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return cur.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return cur.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return cur.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return cur.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override DateTime GetDateTime(int ordinal) { return cur.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return cur.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return cur.GetDouble(ordinal); }
        public override float GetFloat(int ordinal) { return cur.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return cur.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return cur.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return cur.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return cur.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return cur.GetString(ordinal); }
    }
}
