// Stand-in for SQL Server's dialect: rewrites the T-SQL text the code sends into PostgreSQL's dialect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>Token tree rewriter: TOP, [names], dbo., table hints, datediff units, CONVERT, CAST types,
    /// isnull, ORDER BY null order, IF/BEGIN/END batches, the column ctid (ctid_ in the schema). String literals are never touched.</summary>
    public static class TSql
    {
        sealed class N
        {
            public char K; // w word, s string, n number, p @param, o operator, ' ' space, q quoted name, ( group, x raw text
            public string T;
            public List<N> Kids;
            public N(char k, string t) { K = k; T = t; }
        }

        static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "nolock", "rowlock", "updlock", "readpast", "holdlock", "readuncommitted", "tablock", "paglock", "xlock", "nowait" };
        static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "if", "begin", "end", "else", "update", "insert", "delete", "select", "declare", "while", "return", "exec", "execute", "print" };
        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "user", "order", "group", "desc", "asc", "end", "table", "select", "where", "from", "to", "limit", "offset", "check", "column", "default", "primary", "references", "all", "any", "case", "cast", "do", "else", "for", "in", "into", "on", "or", "and", "not", "null", "only", "some", "then", "union", "unique", "using", "when", "with", "window", "having", "analyse", "analyze", "both", "leading", "trailing", "constraint", "current_user", "session_user", "foreign", "grant", "true", "false", "array", "collate", "create", "distinct", "except", "fetch", "intersect", "lateral", "placing", "returning", "symmetric", "variadic" };

        /// <summary>Rewrites a batch (or a fragment) and adds to <paramref name="names"/> the spelling of the names
        /// the select lists and AS aliases write (lower case → as written; the last AS alias, else the first select-list name).</summary>
        public static string Rewrite(string sql, IDictionary<string, string> names = null)
        {
            int i = 0;
            var root = Lex(sql ?? "", ref i, false);
            Process(root, names ?? new Dictionary<string, string>());
            return root.Any(n => W(n, "if")) ? Block(root) : Str(root, 0, root.Count);
        }

        static List<N> Lex(string s, ref int i, bool inGroup)
        {
            var l = new List<N>();
            while (i < s.Length)
            {
                char c = s[i], d = i + 1 < s.Length ? s[i + 1] : '\0';
                int st = i;
                if (c == ')' && inGroup) { i++; return l; }
                if (c == '(') { i++; l.Add(new N('(', null) { Kids = Lex(s, ref i, true) }); continue; }
                if (char.IsWhiteSpace(c)) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
                else if (c == '-' && d == '-') { while (i < s.Length && s[i] != '\n') i++; }
                else if (c == '/' && d == '*') { i = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = i < 0 ? s.Length : i + 2; }
                if (i > st) { l.Add(new N(' ', s.Substring(st, i - st))); continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && d == '\''))
                {
                    if (c != '\'') st = ++i;
                    for (i++; i < s.Length; i++) if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') i++; else break; }
                    i = Math.Min(i + 1, s.Length);
                    l.Add(new N('s', s.Substring(st, i - st)));
                }
                else if (c == '[' || c == '"')
                {
                    i = s.IndexOf(c == '[' ? ']' : '"', i + 1); i = i < 0 ? s.Length : i + 1;
                    string name = s.Substring(st + 1, Math.Max(0, i - st - 2));
                    bool plain = Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$") && !Reserved.Contains(name);
                    l.Add(plain ? new N('w', name) : new N('q', "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\""));
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@'); i++) { }
                    l.Add(new N(c == '@' ? 'p' : 'w', s.Substring(st, i - st)));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(d)))
                {
                    for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) { }
                    l.Add(new N('n', s.Substring(st, i - st)));
                }
                else
                {
                    string two = s.Substring(i, Math.Min(2, s.Length - i));
                    i += two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "::" || two == "||" ? 2 : 1;
                    l.Add(new N('o', s.Substring(st, i - st)));
                }
            }
            return l;
        }

        static bool W(N n, string w) { return n != null && n.K == 'w' && string.Equals(n.T, w, StringComparison.OrdinalIgnoreCase); }
        static bool O(N n, string o) { return n != null && n.K == 'o' && n.T == o; }
        static N At(List<N> l, int i) { return i >= 0 && i < l.Count ? l[i] : null; }
        static int Next(List<N> l, int i) { for (i++; i < l.Count && l[i].K == ' '; i++) { } return i; }
        static int Prev(List<N> l, int i) { for (i--; i >= 0 && l[i].K == ' '; i--) { } return i; }
        static string Str(List<N> l, int a, int b)
        {
            var sb = new StringBuilder();
            for (int i = a; i < b; i++) sb.Append(l[i].K == '(' ? "(" + Str(l[i].Kids, 0, l[i].Kids.Count) + ")" : l[i].T);
            return sb.ToString();
        }
        static List<List<N>> Args(List<N> kids)
        {
            var r = new List<List<N>> { new List<N>() };
            foreach (var n in kids) if (O(n, ",")) r.Add(new List<N>()); else r[r.Count - 1].Add(n);
            return r;
        }
        static string Text(List<N> l) { return Str(l, 0, l.Count).Trim(); }

        static void Process(List<N> l, IDictionary<string, string> names)
        {
            bool inList = false;
            for (int i = 0; i < l.Count; i++)
            {
                N n = l[i];
                if (n.K == '(') Process(n.Kids, names);
                if (W(n, "select")) inList = true;
                else if (W(n, "from")) inList = false;
                else if (n.K == 'w' && W(At(l, Prev(l, i)), "as")) names[n.T.ToLowerInvariant()] = n.T; // an alias names the result column
                else if (n.K == 'w' && inList && !names.ContainsKey(n.T.ToLowerInvariant())) names[n.T.ToLowerInvariant()] = n.T;
            }
            for (int i = 0; i < l.Count; i++)
            {
                N n = l[i], nx = At(l, Next(l, i));
                string lw = n.K == 'w' || n.K == 'p' ? n.T.ToLowerInvariant() : "";
                if (lw == "dbo" && O(At(l, i + 1), ".")) { l.RemoveRange(i, 2); i--; continue; }
                if (lw == "ctid" && n.K == 'w' && (nx == null || nx.K != '(')) { n.T = "ctid_"; continue; } // ctid is a system column in PostgreSQL
                if (lw == "with" && nx != null && nx.K == '(' && nx.Kids.All(k => k.K == ' ' || O(k, ",") || (k.K == 'w' && Hints.Contains(k.T))))
                { l.RemoveRange(i, Next(l, i) + 1 - i); l.Insert(i, new N(' ', " ")); continue; }
                if (n.K == 'o' && (n.T == "!=" || n.T == "<>") && nx != null && nx.K == 's' && nx.T == "''" && At(l, Prev(l, i))?.K == 'w')
                    l[Prev(l, i)].T += "::text";
                if (n.K != 'w' || nx == null || nx.K != '(') continue;
                var args = Args(nx.Kids);
                // PostgreSQL's coalesce takes its result type from all of its arguments, while SQL
                // Server's ISNULL takes the type of its first argument.
                if (lw == "isnull") n.T = "coalesce";
                else if (lw == "datediff" && args.Count == 3 && args[0].Count(k => k.K != ' ') == 1 && args[0].First(k => k.K != ' ').K == 'w')
                {
                    var u = args[0].First(k => k.K != ' ');
                    u.K = 's'; u.T = "'" + u.T.ToLowerInvariant() + "'";
                }
                else if (lw == "convert" && args.Count == 2)
                {
                    // Only CONVERT with two arguments is rewritten; a third style argument, which
                    // SQL Server uses for date and number formats, leaves the call as written.
                    n.T = "cast";
                    string x = Text(args[1]);
                    nx.Kids = new List<N> { new N('x', x + " as " + SqlType(Text(args[0]))) };
                }
                else if (lw == "cast")
                {
                    int a = nx.Kids.FindLastIndex(k => W(k, "as"));
                    if (a >= 0) { string t = SqlType(Str(nx.Kids, a + 1, nx.Kids.Count).Trim()); nx.Kids.RemoveRange(a + 1, nx.Kids.Count - a - 1); nx.Kids.Add(new N('x', " " + t)); }
                }
            }
            for (int i = 0; i < l.Count; i++) if (W(l[i], "order") && W(At(l, Next(l, i)), "by")) i = NullOrder(l, Next(l, i) + 1);
            for (int i = 0; i < l.Count; i++)
            {
                if (!W(l[i], "select")) continue;
                int t = Next(l, i);
                if (W(At(l, t), "distinct") || W(At(l, t), "all")) t = Next(l, t);
                if (!W(At(l, t), "top")) continue;
                int c = Next(l, t);
                string count = Str(l, c, c + 1);
                l.RemoveRange(t, Next(l, c) - t);
                int e = l.FindIndex(t, k => O(k, ";"));
                l.Insert(e < 0 ? l.Count : e, new N('x', " limit " + count));
            }
        }

        // SQL Server sorts NULL first ascending and last descending; PostgreSQL the other way.
        static int NullOrder(List<N> l, int i)
        {
            int last = -1;
            for (; ; i++)
            {
                N n = At(l, i);
                bool end = n == null || O(n, ";") || (n.K == 'w' && Regex.IsMatch(n.T, "^(limit|offset|for|union|except|intersect|fetch)$", RegexOptions.IgnoreCase));
                if (end || O(n, ","))
                {
                    if (last >= 0 && !W(l[last], "first") && !W(l[last], "last"))
                    { l.Insert(last + 1, new N('x', W(l[last], "desc") ? " nulls last" : " nulls first")); i++; }
                    if (end) return i;
                    last = -1;
                    continue;
                }
                if (n.K != ' ') last = i;
            }
        }

        static string SqlType(string t)
        {
            var m = Regex.Match(t.ToLowerInvariant().Replace(" ", ""), @"^(\w+)(\((.*)\))?$");
            if (!m.Success) return t;
            string len = m.Groups[3].Value == "max" ? "" : m.Groups[2].Value;
            switch (m.Groups[1].Value)
            {
                case "varchar": case "nvarchar": return "varchar" + len;
                case "char": case "nchar": return "char" + len;
                case "ntext": return "text";
                case "datetime": case "datetime2": case "smalldatetime": return "timestamp";
                case "tinyint": case "bit": return "smallint";
                case "money": case "smallmoney": return "numeric(19,4)";
                case "float": return "float8";
                case "uniqueidentifier": return "uuid";
                default: return t;
            }
        }

        // A batch with IF … BEGIN … END runs as one PL/pgSQL DO block.
        static string Block(List<N> l)
        {
            var sb = new StringBuilder("DO $sqlsrv$ BEGIN");
            for (int i = 0; Skip(l, ref i) < l.Count;) sb.Append(Stmt(l, ref i));
            return sb.Append(" END $sqlsrv$").ToString();
        }
        static int Skip(List<N> l, ref int i) { while (i < l.Count && (l[i].K == ' ' || O(l[i], ";"))) i++; return i; }
        static string Stmt(List<N> l, ref int i)
        {
            if (Skip(l, ref i) >= l.Count) return "";
            if (W(l[i], "if"))
            {
                int s = ++i;
                while (i < l.Count && !(l[i].K == 'w' && Starters.Contains(l[i].T))) i++;
                string r = " IF " + Str(l, s, i) + " THEN" + Stmt(l, ref i);
                int k = i;
                if (Skip(l, ref k) < l.Count && W(l[k], "else")) { i = k + 1; r += " ELSE" + Stmt(l, ref i); }
                return r + " END IF;";
            }
            if (W(l[i], "begin"))
            {
                var sb = new StringBuilder();
                for (i++; Skip(l, ref i) < l.Count && !W(l[i], "end");) sb.Append(Stmt(l, ref i));
                i++;
                return sb.ToString();
            }
            int st = i, cases = 0;
            bool ins = W(l[i], "insert");
            for (i++; i < l.Count && !O(l[i], ";"); i++)
            {
                if (W(l[i], "case")) cases++;
                else if (cases > 0 && W(l[i], "end")) cases--;
                else if (cases == 0 && l[i].K == 'w' && Starters.Contains(l[i].T) && !(ins && W(l[i], "select"))) break;
            }
            string t = Str(l, st, i).Trim();
            return " " + (W(l[st], "select") ? "perform" + t.Substring(6) : t) + ";";
        }
    }
}
