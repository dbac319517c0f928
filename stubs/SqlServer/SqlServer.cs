// Stand-in for SQL Server, which cannot run here. An ADO.NET provider, registered by config under
// the invariant names System.Data.Odbc and System.Data.SqlClient, that reads either form of SQL
// Server connection string, connects to PostgreSQL through Npgsql and rewrites each T-SQL text
// into PostgreSQL. Parameters are inlined as quoted literals: "?" by position, "@name" by name.
// What PostgreSQL can host itself (isnull, getdate, dateadd, datediff, stuff, "+" on text, the
// dbo system views) is in prelude.sql. Run as a program it loads the prelude and applies T-SQL
// files: SqlServerStandIn.exe "connection string" prelude.sql schema.sql seed.sql
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection() { return new SqlServerConnection(); }
        public override DbCommand CreateCommand() { return new SqlServerCommand(); }
        public override DbParameter CreateParameter() { return new NpgsqlParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new SqlServerDataAdapter(); }

        public static int Main(string[] args)
        {
            using (SqlServerConnection conn = new SqlServerConnection())
            {
                conn.ConnectionString = args[0];
                conn.Open();
                for (int i = 1; i < args.Length; i++)
                {
                    string text = File.ReadAllText(args[i]);
                    using (NpgsqlCommand cmd = new NpgsqlCommand(i == 1 ? text : TSql.Translate(text, null), conn.Inner))
                        cmd.ExecuteNonQuery();
                }
            }
            return 0;
        }
    }

    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
        /// <summary>
        /// PostgreSQL folds unquoted names to lower case; SQL Server keeps the spelling the query
        /// wrote, so each such column takes its first spelling in the SQL text.
        /// </summary>
        protected override int Fill(DataTable[] dataTables, int startRecord, int maxRecords, IDbCommand command, CommandBehavior behavior)
        {
            int rows = base.Fill(dataTables, startRecord, maxRecords, command, behavior);
            foreach (DataTable dt in dataTables)
                foreach (DataColumn col in dt.Columns)
                {
                    if (col.ColumnName != col.ColumnName.ToLowerInvariant())
                        continue;
                    Match m = Regex.Match(command.CommandText, @"(?<![\w@])" + Regex.Escape(col.ColumnName) + @"(?!\w)", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        // A change of case alone leaves the old name registered in the table (a
                        // later Reset and Fill then finds it taken), so the name passes another first.
                        col.ColumnName = m.Value + "\u0001";
                        col.ColumnName = m.Value;
                    }
                }
            return rows;
        }
    }

    public sealed class SqlServerConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner = new NpgsqlConnection();
        private string m_ConnectionString = "";

        /// <summary>
        /// Driver=…;Server=host[,port];Database=…;Uid=…;Pwd=… or Data Source=…;Initial Catalog=…;User ID=…;Password=…
        /// </summary>
        public override string ConnectionString
        {
            get { return this.m_ConnectionString; }
            set
            {
                this.m_ConnectionString = value ?? "";
                NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder();
                // Only the host, port, database, user and password keys are read. Any other key,
                // Driver included, is dropped without error, whereas SqlClient rejects a keyword
                // it does not know.
                foreach (string part in this.m_ConnectionString.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq < 0) continue;
                    string val = part.Substring(eq + 1).Trim();
                    switch (part.Substring(0, eq).Trim().ToLowerInvariant())
                    {
                        case "server":
                        case "data source":
                            string[] hostPort = val.Split(',');
                            csb.Host = hostPort[0];
                            // Without a port after the comma, Npgsql's default PostgreSQL port
                            // applies, not the 1433 a SQL Server client assumes.
                            if (hostPort.Length > 1) csb.Port = int.Parse(hostPort[1]);
                            break;
                        case "database":
                        case "initial catalog":
                            csb.Database = val;
                            break;
                        case "uid":
                        case "user id":
                            csb.Username = val;
                            break;
                        case "pwd":
                        case "password":
                            csb.Password = val;
                            break;
                    }
                }
                this.Inner.ConnectionString = csb.ConnectionString;
            }
        }

        public override string Database { get { return this.Inner.Database; } }
        public override string DataSource { get { return this.Inner.DataSource; } }
        public override string ServerVersion { get { return this.Inner.ServerVersion; } }
        public override ConnectionState State { get { return this.Inner.State; } }
        public override void ChangeDatabase(string databaseName) { this.Inner.ChangeDatabase(databaseName); }
        public override void Open() { this.Inner.Open(); }
        public override void Close() { this.Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return this.Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new SqlServerCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) this.Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlServerCommand : DbCommand
    {
        private readonly NpgsqlCommand m_Params = new NpgsqlCommand();

        public override string CommandText { get; set; }
        /// <summary>
        /// Stored but never passed to the NpgsqlCommand that runs, so a timeout set here has no
        /// effect, unlike SqlCommand.
        /// </summary>
        public override int CommandTimeout { get; set; }
        /// <summary>
        /// Never read either: a StoredProcedure command runs its text as a statement, whereas
        /// SqlCommand would call the procedure by that name.
        /// </summary>
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return this.m_Params.Parameters; } }

        /// <summary>
        /// Does nothing, whereas SqlCommand.Cancel tries to stop a running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new NpgsqlParameter(); }

        private NpgsqlCommand Translated()
        {
            List<DbParameter> prms = new List<DbParameter>();
            foreach (DbParameter p in this.m_Params.Parameters) prms.Add(p);
            return new NpgsqlCommand(TSql.Translate(this.CommandText, prms), ((SqlServerConnection)this.DbConnection).Inner, (NpgsqlTransaction)this.DbTransaction);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return this.Translated().ExecuteReader(behavior); }
        public override int ExecuteNonQuery() { return this.Translated().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return this.Translated().ExecuteScalar(); }
    }

    /// <summary>
    /// T-SQL to PostgreSQL. String literals and parameter values are set aside as \u0001n\u0001
    /// marks while the text is rewritten, so no rule touches what they hold.
    /// </summary>
    public static class TSql
    {
        private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string Translate(string sql, IList<DbParameter> prms)
        {
            List<string> literals = new List<string>();
            StringBuilder sb = new StringBuilder();
            int next = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int end = i + 1;
                    StringBuilder lit = new StringBuilder();
                    while (end < sql.Length && !(sql[end] == '\'' && (end + 1 >= sql.Length || sql[end + 1] != '\'')))
                    {
                        lit.Append(sql[end]);
                        end += sql[end] == '\'' ? 2 : 1;
                    }
                    sb.Append(Mark(literals, lit.ToString()));
                    i = end;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i + 1 < sql.Length && sql[i + 1] != '\n') i++;
                }
                else if (c == 'N' && i + 1 < sql.Length && sql[i + 1] == '\'' && (i == 0 || !char.IsLetterOrDigit(sql[i - 1])))
                {
                }
                else if (c == '?' && prms != null)
                {
                    sb.Append(next < prms.Count ? Mark(literals, prms[next++].Value) : "NULL");
                }
                else if (c == '@' && prms != null)
                {
                    Match m = Regex.Match(sql.Substring(i), @"^@\w+");
                    DbParameter p = null;
                    foreach (DbParameter q in prms)
                        if (string.Equals(q.ParameterName.TrimStart('@'), m.Value.Substring(1), StringComparison.OrdinalIgnoreCase)) p = q;
                    sb.Append(p == null ? m.Value : Mark(literals, p.Value));
                    i += m.Value.Length - 1;
                }
                else
                {
                    sb.Append(c);
                }
            }

            string s = sb.ToString();
            s = Regex.Replace(s, @"\[(\w+)\]", "\"$1\"");
            Match top = Regex.Match(s, @"\bselect\s+top\s+(\d+)\b", I);
            if (top.Success)
                s = s.Remove(top.Index, top.Length).Insert(top.Index, "select") + " limit " + top.Groups[1].Value;
            s = Regex.Replace(s, @"([\w\.]+)\s+collate\s+\w+_CS_\w+", "$1::text", I);
            s = Regex.Replace(s, @"\bconvert\s*\(\s*n?varchar\s*\(\s*\d+\s*\)\s*,\s*([\w\.]+)\s*,\s*111\s*\)", "to_char($1, 'YYYY/MM/DD')", I);
            s = Regex.Replace(s, @"\b(dateadd|datediff)\s*\(\s*(\w+)\s*,", "$1('$2',", I);
            // Unlike FOR XML PATH in SQL Server, string_agg neither escapes characters such as &
            // and < nor wraps rows in an element named by the path argument, which is dropped.
            s = Regex.Replace(s, @"\(\s*select\s+(.+?)\s+from\s+(.+?)\s+for\s+xml\s+path\s*\(\s*\u0001\d+\u0001\s*\)(\s*,\s*elements)?\s*\)", "(select string_agg($1, '') from $2)", I);
            s = Regex.Replace(s, @"\bn?varchar\s*\(\s*max\s*\)", "text", I);
            s = Regex.Replace(s, @"\bdatetime\b", "timestamp", I);
            StringBuilder domains = new StringBuilder();
            // Each char(n) type becomes a citext domain. Unlike SQL Server, no length limit is
            // enforced and char(n) values are not padded with spaces.
            s = Regex.Replace(s, @"\b(n?(?:var)?char)\s*\(\s*(\d+)\s*\)", m =>
            {
                string name = (m.Groups[1].Value + "_" + m.Groups[2].Value).ToLowerInvariant();
                domains.Append("DO $$BEGIN CREATE DOMAIN " + name + " AS citext; EXCEPTION WHEN duplicate_object THEN NULL; END$$;\n");
                return name;
            }, I);

            MatchCollection declares = Regex.Matches(s, @"\bdeclare\s+@(\w+)\s+(\w+)", I);
            if (declares.Count > 0)
            {
                StringBuilder vars = new StringBuilder();
                foreach (Match d in declares) vars.Append("v_" + d.Groups[1].Value + " " + d.Groups[2].Value + "; ");
                s = Regex.Replace(s, @"\bdeclare\s+@\w+\s+\w+", "", I);
                s = Regex.Replace(s, @"\bset\s+@(\w+)\s*=", "v_$1 :=", I);
                s = Regex.Replace(s, @"\bif\b(.+?)\bbegin\b", "; IF $1 THEN", I);
                s = Regex.Replace(s, @"\bend\s+else\s+begin\b", "; ELSE", I);
                s = Regex.Replace(s, @"\bend\b", "; END IF;", I);
                s = Regex.Replace(s, @"@(\w+)", "v_$1");
                s = "DO $$ DECLARE " + vars + "BEGIN " + s + " END $$";
            }

            s = Regex.Replace(s, @"\u0001(\d+)\u0001", m =>
            {
                string v = literals[int.Parse(m.Groups[1].Value)];
                return v == null ? "NULL" : "'" + v.Replace("'", "''") + "'";
            });
            return domains.ToString() + s;
        }

        private static string Mark(List<string> literals, object value)
        {
            string s;
            if (value == null || value == DBNull.Value) s = null;
            else if (value is DateTime) s = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            else if (value is bool) s = (bool)value ? "1" : "0";
            else if (value is IFormattable) s = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            else s = value.ToString();
            literals.Add(s);
            return "\u0001" + (literals.Count - 1) + "\u0001";
        }
    }
}
