/*
 * Wraps ADO.NET so that SQL with named parameters runs through a DB object built from a configured
 * connection string. Failures are reported by a false or default return, the Exception property
 * and the Error event, not by throwing. Each public method that executes SQL goes through Run: it
 * builds a command, applies one action to it, then closes the connection unless a transaction is
 * open. Between BeginTrans and CommitTrans or RollbackTrans, m_TransConn and m_Trans hold one open
 * connection that every command reuses. Outside a transaction, each command opens and closes its
 * own connection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

/*
 * BaseClass.Data：共用資料庫存取類別。Provider 由 DbProviderFactories 依 ProviderName 決定。
 */
namespace BaseClass.Data
{
    /// <summary>
    /// 資料庫錯誤事件參數
    /// </summary>
    public class DBEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public DBEventArgs(Exception ex)
        {
            this.Exception = ex;
        }
    }

    /// <summary>
    /// SQL 參數
    /// </summary>
    public class DBParam
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public DBParam(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }
    }

    /// <summary>
    /// SQL 參數集合
    /// </summary>
    public class DBParams : List<DBParam>
    {
    }

    /// <summary>
    /// 資料庫存取
    /// </summary>
    public class DB : IDisposable
    {
        public delegate void ErrorEventHandler(object sender, DBEventArgs e);

        /// <summary>
        /// 執行失敗時觸發
        /// </summary>
        public event ErrorEventHandler Error;

        public string ConnectionString { get; private set; }

        public string ProviderName { get; private set; }

        /// <summary>
        /// 最後一次執行的錯誤，成功時為 null
        /// </summary>
        public Exception Exception { get; private set; }

        private DbProviderFactory m_Factory;
        private DbConnection m_TransConn;
        private DbTransaction m_Trans;

        /// <summary>
        /// 以 web.config 的 connectionStrings 名稱建立
        /// </summary>
        public static DB CreateDB(string name)
        {
            // An unknown name gives null settings, which throws NullReferenceException in the
            // overload below.
            return CreateDB(ConfigurationManager.ConnectionStrings[name]);
        }

        /// <summary>
        /// 以連線設定建立，連線字串 "|||" 之後的旗標不送給 provider
        /// </summary>
        public static DB CreateDB(ConnectionStringSettings settings)
        {
            DB db = new DB();
            // Only the part before the first "|||" is kept. For example,
            // "Server=x;Database=y|||flag" sends "Server=x;Database=y".
            db.ConnectionString = settings.ConnectionString.Split(new string[] { "|||" }, StringSplitOptions.None)[0];
            db.ProviderName = settings.ProviderName;
            // The config's <system.data> row decides; Mono's GetFactory answers its own built-in
            // names without reading the config, so the row is looked up first.
            DataSet ds = ConfigurationManager.GetSection("system.data") as DataSet;
            // Apostrophes are doubled so the provider name stays one string literal inside the
            // DataTable.Select filter.
            DataRow[] rows = (ds == null) ? new DataRow[0] : ds.Tables["DbProviderFactories"].Select("InvariantName='" + settings.ProviderName.Replace("'", "''") + "'");
            // When several registered rows share the name, the last one wins. With no system.data
            // section or no matching row, lookup falls back to the invariant name.
            db.m_Factory = (rows.Length > 0) ? DbProviderFactories.GetFactory(rows[rows.Length - 1]) : DbProviderFactories.GetFactory(settings.ProviderName);
            return db;
        }

        private DbCommand CreateCommand(string sql, DBParam[] prms)
        {
            // Inside a transaction the shared connection is reused. Otherwise a new connection is
            // opened here, and EndCommand closes it after the command runs.
            DbConnection conn = this.m_TransConn;
            if (conn == null)
            {
                conn = this.m_Factory.CreateConnection();
                conn.ConnectionString = this.ConnectionString;
                conn.Open();
            }
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = this.m_Trans;
            if (prms != null)
            {
                foreach (DBParam prm in prms)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = prm.Name;
                    // A null value is sent as DBNull, so the database receives SQL NULL rather
                    // than an unset parameter.
                    p.Value = prm.Value ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        private void EndCommand(DbCommand cmd)
        {
            // Only connections that CreateCommand opened are closed. The transaction's connection
            // stays open until EndTrans.
            if (cmd != null && this.m_TransConn == null)
                cmd.Connection.Close();
        }

        private void OnError(Exception ex)
        {
            // Exception is set before the event is raised, so handlers can read it. A handler that
            // throws lets that exception out of the calling method.
            this.Exception = ex;
            if (this.Error != null)
                this.Error(this, new DBEventArgs(ex));
        }

        /// <summary>
        /// 執行一個指令：失敗時記錄 Exception、觸發 Error 並傳回 false
        /// </summary>
        private bool Run(string sql, DBParam[] prms, Action<DbCommand> action)
        {
            // Cleared first so Exception describes only this call. If opening the connection
            // fails, cmd stays null and EndCommand skips it.
            this.Exception = null;
            DbCommand cmd = null;
            try
            {
                cmd = this.CreateCommand(sql, prms);
                action(cmd);
                return true;
            }
            catch (Exception ex)
            {
                this.OnError(ex);
                return false;
            }
            finally
            {
                this.EndCommand(cmd);
            }
        }

        /// <summary>
        /// 取得資料表，成功即傳回 true (可為空)
        /// </summary>
        public bool GetDataTable(ref DataTable dt, string sql, DBParam[] prms)
        {
            // Reset drops the columns, rows and constraints of the caller's table, so Fill builds
            // the schema afresh. After a failure the caller therefore gets an empty table.
            if (dt == null)
                dt = new DataTable();
            else
                dt.Reset();
            // The table is copied to a local because a lambda cannot capture a ref parameter.
            DataTable table = dt;
            return this.Run(sql, prms, cmd =>
            {
                DbDataAdapter da = this.m_Factory.CreateDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(table);
            });
        }

        /// <summary>
        /// 查詢，有資料才傳回 true
        /// </summary>
        public bool Query(ref DataTable dt, string sql, DBParam[] prms)
        {
            // An empty result and an error both give false. Exception is null only in the empty
            // case.
            return this.GetDataTable(ref dt, sql, prms) && dt.Rows.Count > 0;
        }

        /// <summary>
        /// 查詢第一筆資料
        /// </summary>
        public bool Query(ref DataRow dr, string sql, DBParam[] prms)
        {
            DataTable dt = null;
            if (!this.Query(ref dt, sql, prms))
                return false;
            // dr is assigned only on success; a false return leaves the caller's row untouched.
            dr = dt.Rows[0];
            return true;
        }

        /// <summary>
        /// 取得第一筆第一個欄位，無資料、null 或錯誤時傳回預設值
        /// </summary>
        public T QueryFld<T>(string sql, DBParam[] prms, T defaultValue)
        {
            T result = defaultValue;
            this.Run(sql, prms, cmd =>
            {
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                    result = (T)System.Convert.ChangeType(value, typeof(T));
            });
            return result;
        }

        /// <summary>
        /// 執行 SQL
        /// </summary>
        public bool ExecuteSQL(string sql, DBParam[] prms)
        {
            return this.Run(sql, prms, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// 執行 SQL，bTrans 為 true 時整批在自己的交易中執行
        /// </summary>
        public bool ExecuteSQL(string sql, DBParam[] prms, bool bTrans)
        {
            // An open transaction takes precedence: the statement joins it and is not committed
            // here, whatever bTrans says.
            if (!bTrans || this.m_Trans != null)
                return this.ExecuteSQL(sql, prms);
            this.BeginTrans();
            if (this.ExecuteSQL(sql, prms))
            {
                this.CommitTrans();
                return true;
            }
            // RollbackTrans leaves Exception alone, so it still holds the error from the failed
            // statement.
            this.RollbackTrans();
            return false;
        }

        /// <summary>
        /// 開始交易，之後的指令共用同一連線與交易
        /// </summary>
        public void BeginTrans()
        {
            // From here on, CreateCommand picks up this connection and transaction for every
            // command.
            this.m_TransConn = this.m_Factory.CreateConnection();
            this.m_TransConn.ConnectionString = this.ConnectionString;
            this.m_TransConn.Open();
            this.m_Trans = this.m_TransConn.BeginTransaction();
        }

        public void CommitTrans()
        {
            this.EndTrans(true);
        }

        public void RollbackTrans()
        {
            this.EndTrans(false);
        }

        private void EndTrans(bool bCommit)
        {
            // With no transaction open, Commit, Rollback and Dispose do nothing.
            if (this.m_Trans == null)
                return;
            try
            {
                if (bCommit)
                    this.m_Trans.Commit();
                else
                    this.m_Trans.Rollback();
            }
            finally
            {
                // The fields are cleared even when Commit or Rollback throws, and that exception
                // reaches the caller, unlike errors inside Run.
                this.m_TransConn.Close();
                this.m_Trans = null;
                this.m_TransConn = null;
            }
        }

        public void Dispose()
        {
            // Uncommitted work is discarded, so a using block that ends without CommitTrans rolls
            // its changes back.
            this.RollbackTrans();
        }
    }
}
