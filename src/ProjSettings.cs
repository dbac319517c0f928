/*
 * Resolves the project's shared settings and helpers for an ASP.NET site. Connection settings for
 * a named DSN are read from the SYS_CONN table through the system connection, with a 1-minute
 * sliding expiry in HttpContext.Cache. Page URLs and the timeout come from appSettings and are
 * held in Application state, filled on first read. The file also looks up code-name tables, builds
 * absolute URLs and JSON message objects, and writes exception logs to a daily file and to
 * SYS_ERRORLOG. Every member reads HttpContext.Current, so calls need an active request.
 */
using System;
using System.Linq;
using System.Web;
using System.Configuration;
using System.IO;
using System.Text;

using BaseClass.Data;

/*
 * 此Class用來存取專案共用之屬性以及方法
 */

public class ProjSettings
{
    #region "Odbc連線資訊"

    /// <summary>
    /// 取得ODBC連線資訊
    /// </summary>
    /// <param name="kind">DSN類型</param>
    /// <returns></returns>
    public static ConnectionStringSettings GetOdbcConnSettings(DsnKinds kind)
    {
        // Checks the cache under kind + "ODBC" first. On a miss it opens the system database,
        // reads the SYS_CONN row whose CONN_DSNNAME is the enum name, and builds the settings. It
        // then caches the result. The enum and string overloads build the same key for the same
        // name, so they share one cache entry.
        ConnectionStringSettings csets;
        string connstr = "";

        //優先執行cache中的資料
        if (HttpContext.Current.Cache[kind + "ODBC"] == null)
        {
            // The DSN table is always read through the fixed SystemID connection, whatever kind is
            // asked for.
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string cmdText;

                System.Data.DataTable tblDsns = null;

                cmdText = "";
                cmdText += " select";
                // top 1 limits the loop below to at most one row, so at most one connection string
                // is produced.
                cmdText += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                cmdText += " from SYS_CONN";
                cmdText += " where CONN_DSNNAME=?";
                DBParams prms = new DBParams();
                prms.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref tblDsns, cmdText, prms.ToArray()))
                {
                    foreach (System.Data.DataRow drDsn in tblDsns.Rows)
                    {
                        // A non-empty CONN_DSN is used as it stands. The field-by-field string is
                        // built only when CONN_DSN is blank.
                        connstr = drDsn["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(connstr))
                        {
                            // Builds an ODBC string from the separate columns. For example, server
                            // S, database D, user U, password P and flag F give "Driver={SQL
                            // Server};Server=S;Database=D;Uid=U;Pwd=P|||F". The flag rides after
                            // "|||" for whatever later reads this string.
                            connstr = @"Driver={SQL Server};" + String.Format("Server={0};Database={1};Uid={2};Pwd={3}|||{4}", drDsn["CONN_SERVER"].ToString().Trim(), drDsn["CONN_DATABASE"].ToString().Trim(), drDsn["CONN_UID"].ToString().Trim(), drDsn["CONN_PWD"].ToString().Trim(), drDsn["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }
                // When the query fails or finds no row, connstr is still "". Settings with an
                // empty connection string are then built and cached like any other.
                csets = new ConnectionStringSettings();
                csets.ConnectionString = connstr;
                csets.ProviderName = "System.Data.Odbc";
                //以html.config的data source=改變連線資訊
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    // SystemID is "ProjSystemConnectionString", so for DsnKinds.ProjSystem the
                    // Contains test is true. The DB object's own connection string and provider
                    // then replace the SYS_CONN values.
                    csets.ConnectionString = db.ConnectionString;
                    csets.ProviderName = db.ProviderName;
                }
                // The sliding expiry keeps the entry while it is read at least once a minute. For
                // ProjSystem the key is "ProjSystemODBC".
                HttpContext.Current.Cache.Insert(kind + "ODBC", csets, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            csets = (ConnectionStringSettings)HttpContext.Current.Cache[kind + "ODBC"];
        }

        return csets;
    }//:
    /// <summary>
    /// 取得ODBC連線資訊
    /// </summary>
    /// <param name="kind">DSN類型</param>
    /// <returns></returns>
    public static ConnectionStringSettings GetOdbcConnSettings(string kind)
    {
        // Same steps as the enum overload, but kind is any text. ToString on a string returns the
        // same text, so "ProjSystem" hits the same cache entry as DsnKinds.ProjSystem.
        ConnectionStringSettings csets;
        string connstr = "";

        //優先執行cache中的資料
        if (HttpContext.Current.Cache[kind + "ODBC"] == null)
        {
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string cmdText;

                System.Data.DataTable tblDsns = null;

                cmdText = "";
                cmdText += " select";
                cmdText += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                cmdText += " from SYS_CONN";
                cmdText += " where CONN_DSNNAME=?";
                DBParams prms = new DBParams();
                prms.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref tblDsns, cmdText, prms.ToArray()))
                {
                    foreach (System.Data.DataRow drDsn in tblDsns.Rows)
                    {
                        connstr = drDsn["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(connstr))
                        {
                            connstr = @"Driver={SQL Server};" + String.Format("Server={0};Database={1};Uid={2};Pwd={3}|||{4}", drDsn["CONN_SERVER"].ToString().Trim(), drDsn["CONN_DATABASE"].ToString().Trim(), drDsn["CONN_UID"].ToString().Trim(), drDsn["CONN_PWD"].ToString().Trim(), drDsn["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }
                csets = new ConnectionStringSettings();
                csets.ConnectionString = connstr;
                csets.ProviderName = "System.Data.Odbc";
                //以html.config的data source=改變連線資訊
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    // The override applies to any text contained in SystemID, so "ProjSystem",
                    // "System" or "Connection" all take the DB's own connection string and
                    // provider instead of the SYS_CONN row.
                    csets.ConnectionString = db.ConnectionString;
                    csets.ProviderName = db.ProviderName;
                }
                // Cached under the caller's text plus "ODBC", so differently spelled kinds get
                // separate entries.
                HttpContext.Current.Cache.Insert(kind + "ODBC", csets, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            csets = (ConnectionStringSettings)HttpContext.Current.Cache[kind + "ODBC"];
        }

        return csets;
    }//:
    #endregion
    #region "SqlClient連線資訊"
    /// <summary>
    /// 取得SqlClient連線資訊
    /// </summary>
    /// <param name="kind">DSN類型</param>
    /// <returns></returns>
    public static ConnectionStringSettings GetSqlClientConnSettings(DsnKinds kind)
    {
        // SqlClient version of the lookup. It caches under kind + "SqlClient", apart from the ODBC
        // entry, and writes SqlClient keywords (Data Source, Initial Catalog, User ID, Password)
        // instead of ODBC ones.
        ConnectionStringSettings csets;
        string connstr = "";

        //優先執行cache中的資料
        if (HttpContext.Current.Cache[kind + "SqlClient"] == null)
        {
            
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string cmdText;

                System.Data.DataTable tblDsns = null;

                cmdText = "";
                cmdText += " select";
                cmdText += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                cmdText += " from SYS_CONN";
                cmdText += " where CONN_DSNNAME=?";
                DBParams prms = new DBParams();
                prms.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref tblDsns, cmdText, prms.ToArray()))
                {
                    foreach (System.Data.DataRow drDsn in tblDsns.Rows)
                    {
                        connstr = drDsn["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(connstr))
                        {
                            // Same column order as the ODBC builder, still with the "|||" flag
                            // suffix, but no Driver part.
                            connstr = String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}|||{4}", drDsn["CONN_SERVER"].ToString().Trim(), drDsn["CONN_DATABASE"].ToString().Trim(), drDsn["CONN_UID"].ToString().Trim(), drDsn["CONN_PWD"].ToString().Trim(), drDsn["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }
                csets = new ConnectionStringSettings();
                csets.ConnectionString = connstr;
                csets.ProviderName = "System.Data.SqlClient";
                //以html.config的data source=改變連線資訊
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    string sSet = "";
                    // Rebuilds the DB's ODBC-style string with SqlClient keywords. For example,
                    // "Driver={SQL Server};Server=S;Database=D;Uid=U;Pwd=P" becomes "Data
                    // Source=S;Initial Catalog=D;User ID=U;Password=P".
                    foreach (string s in db.ConnectionString.Split(';'))
                    {
                        // Only the four exact, case-sensitive key names are matched. Any other
                        // part, such as Driver, is dropped, and the value is what follows the
                        // first '='.
                        switch (s.Split('=')[0].Trim())
                        {
                            case "Server":
                                // A ';' is put before every part except the first, so the result
                                // has no leading separator.
                                if (sSet == "")
                                    sSet += "Data Source=" + s.Split('=')[1];
                                else
                                    sSet += ";Data Source=" + s.Split('=')[1];
                                break;
                            case "Database":
                                if (sSet == "")
                                    sSet += "Initial Catalog=" + s.Split('=')[1];
                                else
                                    sSet += ";Initial Catalog=" + s.Split('=')[1];
                                break;
                            case "Uid":
                                if (sSet == "")
                                    sSet += "User ID=" + s.Split('=')[1];
                                else
                                    sSet += ";User ID=" + s.Split('=')[1];
                                break;
                            case "Pwd":
                                if (sSet == "")
                                    sSet += "Password=" + s.Split('=')[1];
                                else
                                    sSet += ";Password=" + s.Split('=')[1];
                                break;
                        }
                    }
                    // The rewritten string fully replaces the SYS_CONN value. The provider stays
                    // SqlClient.
                    csets.ConnectionString = sSet;
                    csets.ProviderName = "System.Data.SqlClient";
                }
                // For ProjSystem the key is "ProjSystemSqlClient".
                HttpContext.Current.Cache.Insert(kind + "SqlClient", csets, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            csets = (ConnectionStringSettings)HttpContext.Current.Cache[kind + "SqlClient"];
        }

        return csets;
    }//:
    /// <summary>
    ///  取得SqlClient連線資訊
    /// </summary>
    /// <param name="kind">DSN類型</param>
    /// <returns></returns>
    public static ConnectionStringSettings GetSqlClientConnSettings(string kind)
    {
        // Text-keyed twin of the enum SqlClient overload. It uses the same cache key scheme and
        // the same substring test against SystemID.
        ConnectionStringSettings csets;
        string connstr = "";

        //優先執行cache中的資料
        if (HttpContext.Current.Cache[kind + "SqlClient"] == null)
        {
            
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string cmdText;

                System.Data.DataTable tblDsns = null;

                cmdText = "";
                cmdText += " select";
                cmdText += " top 1 CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN,CONN_FLAG";
                cmdText += " from SYS_CONN";
                cmdText += " where CONN_DSNNAME=?";
                DBParams prms = new DBParams();
                prms.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref tblDsns, cmdText, prms.ToArray()))
                {
                    foreach (System.Data.DataRow drDsn in tblDsns.Rows)
                    {
                        connstr = drDsn["CONN_DSN"].ToString().Trim();

                        if (string.IsNullOrEmpty(connstr))
                        {
                            connstr = String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}|||{4}", drDsn["CONN_SERVER"].ToString().Trim(), drDsn["CONN_DATABASE"].ToString().Trim(), drDsn["CONN_UID"].ToString().Trim(), drDsn["CONN_PWD"].ToString().Trim(), drDsn["CONN_FLAG"].ToString().Trim());
                        }
                    }
                }
                csets = new ConnectionStringSettings();
                csets.ConnectionString = connstr;
                csets.ProviderName = "System.Data.SqlClient";
                //以html.config的data source=改變連線資訊
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    string sSet = "";
                    // Same keyword rewrite as in the enum overload: Server, Database, Uid and Pwd
                    // map to Data Source, Initial Catalog, User ID and Password.
                    foreach (string s in db.ConnectionString.Split(';'))
                    {
                        switch (s.Split('=')[0].Trim())
                        {
                            case "Server":
                                if (sSet == "")
                                    sSet += "Data Source=" + s.Split('=')[1];
                                else
                                    sSet += ";Data Source=" + s.Split('=')[1];
                                break;
                            case "Database":
                                if (sSet == "")
                                    sSet += "Initial Catalog=" + s.Split('=')[1];
                                else
                                    sSet += ";Initial Catalog=" + s.Split('=')[1];
                                break;
                            case "Uid":
                                if (sSet == "")
                                    sSet += "User ID=" + s.Split('=')[1];
                                else
                                    sSet += ";User ID=" + s.Split('=')[1];
                                break;
                            case "Pwd":
                                if (sSet == "")
                                    sSet += "Password=" + s.Split('=')[1];
                                else
                                    sSet += ";Password=" + s.Split('=')[1];
                                break;
                        }
                    }
                    csets.ConnectionString = sSet;
                    csets.ProviderName = "System.Data.SqlClient";
                }
                HttpContext.Current.Cache.Insert(kind + "SqlClient", csets, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            csets = (ConnectionStringSettings)HttpContext.Current.Cache[kind + "SqlClient"];
        }

        return csets;
    }//:
    #endregion

    #region "Odbc連線資訊"
    /// <summary>
    /// 取得ODBC連線資訊
    /// </summary>
    /// <param name="kind">DSN類型</param>
    /// <param name="sPath">mapPath路徑</param>
    /// <returns></returns>
    public static ConnectionStringSettings GetOdbcConnSettings(DsnKinds kind, string sPath)
    {
        // Path-aware variant. The provider comes from the CONN_PROVIDER column rather than a fixed
        // name, and "~" in CONN_DSN is replaced by sPath. The result is cached under kind +
        // "Other".
        ConnectionStringSettings csets;
        string connstr = "";
        string connprovider = "";

        //優先執行cache中的資料
        if (HttpContext.Current.Cache[kind + "Other"] == null)
        {
            
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string cmdText;

                System.Data.DataTable tblDsns = null;

                cmdText = "";
                cmdText += " select";
                // There is no top 1 here, so every matching row is read, and the last row's values
                // are the ones kept.
                cmdText += " CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN, CONN_PROVIDER";
                cmdText += " from SYS_CONN";
                cmdText += " where CONN_DSNNAME=?";
                DBParams prms = new DBParams();
                prms.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref tblDsns, cmdText, prms.ToArray()))
                {
                    foreach (System.Data.DataRow drDsn in tblDsns.Rows)
                    {
                        // Each "~" is replaced with sPath. For example, "Data
                        // Source=~App_Data\\db.mdb" with sPath "C:\\site\\" gives "Data
                        // Source=C:\\site\\App_Data\\db.mdb".
                        connstr = drDsn["CONN_DSN"].ToString().Trim().Replace("~", sPath);
                        connprovider = drDsn["CONN_PROVIDER"].ToString().Trim();

                        if (string.IsNullOrEmpty(connstr))
                        {
                            // The fallback string has no "|||" flag suffix, unlike the ODBC and
                            // SqlClient builders.
                            connstr = @"Driver={SQL Server};" + String.Format("Server={0};Database={1};Uid={2};Pwd={3}", drDsn["CONN_SERVER"].ToString().Trim(), drDsn["CONN_DATABASE"].ToString().Trim(), drDsn["CONN_UID"].ToString().Trim(), drDsn["CONN_PWD"].ToString().Trim());
                        }
                    }
                }
                csets = new ConnectionStringSettings();
                csets.ConnectionString = connstr;
                // When no row is read, both the provider and the connection string are "".
                csets.ProviderName = connprovider;
                //以html.config的data source=改變連線資訊
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    // Only the connection string is taken from the DB here. The provider read from
                    // CONN_PROVIDER is kept.
                    csets.ConnectionString = db.ConnectionString;
                }
                // The key does not include sPath. Within the expiry window, a later call with a
                // different sPath gets the entry built with the first path.
                HttpContext.Current.Cache.Insert(kind + "Other", csets, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            csets = (ConnectionStringSettings)HttpContext.Current.Cache[kind + "Other"];
        }

        return csets;
    }//:
    /// <summary>
    /// 取得ODBC連線資訊
    /// </summary>
    /// <param name="kind">DSN類型</param>
    /// <param name="sPath">mapPath路徑</param>
    /// <returns></returns>
    public static ConnectionStringSettings GetOdbcConnSettings(string kind, string sPath)
    {
        // Text-keyed twin of the path-aware overload. It has the same row handling, "~"
        // replacement and "Other" cache key.
        ConnectionStringSettings csets;
        string connstr = "";
        string connprovider = "";

        //優先執行cache中的資料
        if (HttpContext.Current.Cache[kind + "Other"] == null)
        {
            
            using (DB db = DB.CreateDB(ProjSettings.SystemID))
            {
                string cmdText;

                System.Data.DataTable tblDsns = null;

                cmdText = "";
                cmdText += " select";
                cmdText += " CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD, CONN_DSN, CONN_PROVIDER";
                cmdText += " from SYS_CONN";
                cmdText += " where CONN_DSNNAME=?";
                DBParams prms = new DBParams();
                prms.Add(new DBParam("@CONN_DSNNAME", kind.ToString()));

                if (db.Query(ref tblDsns, cmdText, prms.ToArray()))
                {
                    foreach (System.Data.DataRow drDsn in tblDsns.Rows)
                    {
                        // The path replacement and provider read follow the enum overload, and the
                        // last matching row wins.
                        connstr = drDsn["CONN_DSN"].ToString().Trim().Replace("~", sPath);
                        connprovider = drDsn["CONN_PROVIDER"].ToString().Trim();

                        if (string.IsNullOrEmpty(connstr))
                        {
                            connstr = @"Driver={SQL Server};" + String.Format("Server={0};Database={1};Uid={2};Pwd={3}", drDsn["CONN_SERVER"].ToString().Trim(), drDsn["CONN_DATABASE"].ToString().Trim(), drDsn["CONN_UID"].ToString().Trim(), drDsn["CONN_PWD"].ToString().Trim());
                        }
                    }
                }
                csets = new ConnectionStringSettings();
                csets.ConnectionString = connstr;
                csets.ProviderName = connprovider;
                //以html.config的data source=改變連線資訊
                if (ProjSettings.SystemID.Contains(kind.ToString()))
                {
                    csets.ConnectionString = db.ConnectionString;
                }
                // Cached under the caller's text plus "Other", still without sPath in the key.
                HttpContext.Current.Cache.Insert(kind + "Other", csets, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            }
        }
        else
        {
            csets = (ConnectionStringSettings)HttpContext.Current.Cache[kind + "Other"];
        }

        return csets;
    }//:
    #endregion

    #region "系統/專案設定"
    /// <summary>
    /// 系統連線ID
    /// </summary>
    /// <value></value>
    public static string SystemID
    {
        get
        {
            // This value names the connection for DB.CreateDB. Each connection lookup also tests
            // it with Contains against the kind, to decide whether the DB's own connection string
            // wins.
            return "ProjSystemConnectionString";//資料庫連線位置
        }
    }

    /// <summary>
    /// 專案名稱
    /// </summary>
    /// <value></value>
    //在Global.asax中想取得此值，需使用HttpRuntime.AppDomainAppVirtualPath
    public static string SystemProjectName
    {
        get
        {
            // Drops the leading "/" of the virtual path. For example, "/MyApp" gives "MyApp", and
            // an app at the site root ("/") gives "".
            return HttpRuntime.AppDomainAppVirtualPath.Substring(1);
        }
    }

    /// <summary>
    /// 加密key
    /// </summary>
    /// <value></value>
    public static string SystemEncryptkey
    {
        get
        {
            // This value is passed as the AES key when ShowInIframe encodes its target URL.
            return "YOUR_ENCRYPT_KEY";//加密key設定 AES與DES
        }
    }

    /// <summary>
    /// 取得EO pdf license
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public static string EOPdfLicense
    {
        get
        {
            return "YOUR_EO_PDF_LICENSE_KEY";
        }
    }
    /// <summary>
    /// 是否為偵錯模式
    /// </summary>
    /// <returns></returns>
    public static bool ClientDebugMode
    {
        get
        {
            // Reflects whether debug compilation is on for the current request's application.
            return (HttpContext.Current.IsDebuggingEnabled);
        }
    }//:

    /// <summary>
    /// 設定專案預設值
    /// </summary>
    public static void SetProjSetting()
    {
        //JQuery Theme
        SetApplication("JQueryTheme", GetAppSetting("Web_JQueryTheme", "Blue-Effie"));
        //登入頁
        SetApplication("LoginUrl", GetAppSetting("Web_LoginUrl", "~/index.aspx"));
        //登出頁
        SetApplication("LogoutUrl", GetAppSetting("Web_LogoutUrl", "~/Common/LogOut.aspx"));
        //錯誤頁
        SetApplication("ErrorUrl", GetAppSetting("Web_ErrorUrl", "~/Common/Error.aspx"));
        //Timeout
        SetApplication("TimeOut", GetAppSetting("Web_Timeout", "20"));
        //檔案上傳 Uplodify
        SetApplication("FileUplodifyFolder", GetAppSetting("Web_FileUploadify", "~/Data/FileManager/"));
        
    }
    /// <summary>
    /// Jquery Theme
    /// </summary>
    public static string JQueryTheme
    {
        get
        {
            // The first read finds no value in Application state, so SetProjSetting fills all six
            // settings at once. Later reads go straight to Application state.
            if (GetApplication("JQueryTheme", "") == "")
                SetProjSetting();
            return GetApplication("JQueryTheme", "");
        }
    }
    /// <summary>
    /// 登入頁
    /// </summary>
    public static string LoginUrl
    {
        get
        {
            if (GetApplication("LoginUrl", "") == "")
                SetProjSetting();
            return GetApplication("LoginUrl", "");
        }
    }
    /// <summary>
    /// 登出頁
    /// </summary>
    public static string LogoutUrl
    {
        get
        {
            if (GetApplication("LogoutUrl", "") == "")
                SetProjSetting();
            return GetApplication("LogoutUrl", "");
        }
    }
    /// <summary>
    /// 錯誤頁
    /// </summary>
    public static string ErrorUrl
    {
        get
        {
            if (GetApplication("ErrorUrl", "") == "")
                SetProjSetting();
            return GetApplication("ErrorUrl", "");
        }
    }
    /// <summary>
    /// TimeOut
    /// </summary>
    public static string TimeOut
    {
        get
        {
            if (GetApplication("TimeOut", "") == "")
                SetProjSetting();

            string timeOut = GetApplication("TimeOut", "");

            // A logged-in user's login_TimeOut replaces the application-wide value, so the result
            // can differ per user.
            if (UserInfo.IsLogin)
                timeOut = UserInfo.GetCurrent().login_TimeOut;

            return timeOut;
        }
    }
    /// <summary>
    /// 檔案上傳 -Uplodify
    /// </summary>
    public static string FileUplodifyFolder
    {
        get
        {
            if (GetApplication("FileUplodifyFolder", "") == "")
                SetProjSetting();
            return GetApplication("FileUplodifyFolder", "");
        }
    }
    /// <summary>
    ///  Get by App Setting
    /// </summary>
    /// <param name="key"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public static string GetAppSetting(string key, string defaultValue)
    {
        // The default is used only when the key is absent. A key present with an empty value
        // returns "".
        string s = System.Web.Configuration.WebConfigurationManager.AppSettings[key];
        if (s == null)
            return defaultValue;
        else
            return s;
    }
    /// <summary>
    /// 取得Application資料
    /// </summary>
    /// <typeparam name="V"></typeparam>
    /// <param name="name">名稱</param>
    /// <param name="nullValue">預設值</param>
    /// <returns>Application中指定的內容</returns>
    private static V GetApplication<V>(string name, V nullValue)
    {
        // A stored value of another type makes the cast throw. A missing entry returns nullValue.
        if (HttpContext.Current.Application[name] == null)
            return nullValue;
        else
            return ((V)HttpContext.Current.Application[name]);
    }
    /// <summary>
    /// 寫入Application資料
    /// </summary>
    /// <typeparam name="V"></typeparam>
    /// <param name="name">名稱</param>
    /// <param name="value">內容值 </param>
    private static void SetApplication<V>(string name, V value)
    {
        // Lock and UnLock serialize writers across requests. Reads in GetApplication take no lock.
        HttpContext.Current.Application.Lock();
        HttpContext.Current.Application[name] = value;
        HttpContext.Current.Application.UnLock();
    }

    #endregion


    #region "查詢高層代碼資訊"

    /// <summary>
    /// 依代碼類型及代碼值取得代碼名稱
    /// </summary>
    /// <param name="sPrefix">前綴碼</param>
    /// <param name="sType">代碼類型</param>
    /// <param name="sValue">代碼值</param>
    /// <returns>代碼名稱</returns>
    public static string GetWordType(string sPrefix, string sType, string sValue)
    {
        string result = "";
        // Looks up one code name in the prefix's _WORD table, using the ProjSystem ODBC settings
        // and their cache.
        DB db = DB.CreateDB(GetOdbcConnSettings(DsnKinds.ProjSystem));
        string cmdText = "";

        cmdText += " select ";
        cmdText += " WD_NAME ";
        // The prefix is upper-cased and stripped to A–Z, 0–9 and '_' before it becomes the table
        // name. For example, "sys-a" gives "SYSA_WORD".
        cmdText += " from " + System.Text.RegularExpressions.Regex.Replace(sPrefix.ToUpper(), "[^A-Z0-9_]", "") + "_WORD ";
        cmdText += " where WD_TYPE=?";
        cmdText += " and WD_CODE=? ";

        DBParams prms = new DBParams();
        prms.Add(new DBParam("@WD_TYPE", sType));
        prms.Add(new DBParam("@WD_CODE", sValue));
        // "" is passed as the fallback value to QueryFld.
        result = db.QueryFld<string>(cmdText, prms.ToArray(), "");

        return result;

    }//:
    /// <summary>
    /// 依代碼類型取得所有代碼Table
    /// </summary>
    /// <param name="sPrefix">前綴碼</param>
    /// <param name="sType">代碼類型</param>
    /// <returns>代碼Table</returns>
    public static System.Data.DataTable GetWordTypeTable(string sPrefix, string sType)
    {
        System.Data.DataTable result = new System.Data.DataTable();
        // Returns every code of one type from the prefix's _WORD table, using the same table-name
        // rule as GetWordType.
        DB db = DB.CreateDB(GetOdbcConnSettings(DsnKinds.ProjSystem));
        string cmdText = "";
        cmdText += " select ";
        // The columns are aliased to value, text, order and display. order is bracketed because it
        // is an SQL keyword.
        cmdText += " WD_CODE as value , WD_NAME as text, WD_ORDER as [order], WD_DISPLAY as display";
        cmdText += " from " + System.Text.RegularExpressions.Regex.Replace(sPrefix.ToUpper(), "[^A-Z0-9_]", "") + "_WORD ";
        cmdText += " where WD_TYPE=?";
        cmdText += " order by WD_ORDER";
        DBParams prms = new DBParams();
        prms.Add(new DBParam("@WD_TYPE", sType));

        // The rows come back sorted by WD_ORDER.
        db.GetDataTable(ref result, cmdText, prms.ToArray());

        return result;

    }//:
    #endregion

    #region "與Web相關功能"

    /// <summary>
    /// 解析Url
    /// </summary>
    public static string ResoveURL(string sUrl)
    {
        // URLs of four characters or fewer, and "", return "".
        if (sUrl != "" && sUrl.Length > 4)
        {
            // Any URL whose first four characters contain "http" is returned unchanged, which
            // covers both http and https.
            if (sUrl.Substring(0, 4).Contains("http"))
            {
                return sUrl;
            }
            else
            {
                string sReturn = "";

                for (int i = 0; i < 4; i++)
                {
                    sReturn += HttpContext.Current.Request.Url.AbsoluteUri.Split('/')[i] + "/";
                }

                return sReturn + sUrl;
            }
        }
        else
        {
            return "";
        }

    }//:

    /// <summary>
    /// 在iframe中打開
    /// </summary>
    /// <param name="sUrl"></param>
    /// <returns></returns>
    public static string ShowInIframe(string sUrl)
    {
        // The target is first made absolute, then AES-encoded with SystemEncryptkey and placed in
        // the url query value. The wrapper page path is then resolved against the same app root.
        string Url = string.Format("Common/ShowInIframe.aspx?url={0}", BaseClass.Text.Encryption.AESEncode(ResoveURL(sUrl), ProjSettings.SystemEncryptkey));
        return ResoveURL(Url);
    }//:

    /// <summary>
    /// 產生Message Json obj
    /// </summary>
    /// <param name="kind"></param>
    /// <param name="key"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static string GenMsgObj(MsgKinds kind, string key, string msg)
    {
        System.Text.StringBuilder sbResult = new StringBuilder();

        // For example, (error, "", "Save failed") gives {"type": "error","key": "","msg": "Save
        // failed"}.
        sbResult.Append("{");
        sbResult.Append("\"type\": \"" + kind.ToString() + "\",");
        sbResult.Append("\"key\": \"" + HttpUtility.JavaScriptStringEncode(key) + "\",");
        // The key and message are JSON-escaped: quotes, backslashes and control characters alike.
        // kind is an enum name and needs none.
        sbResult.Append("\"msg\": \"" + HttpUtility.JavaScriptStringEncode(msg) + "\"");
        sbResult.Append("}");

        return sbResult.ToString();
    }//:
    /// <summary>
    /// 產生Message Json obj
    /// </summary>
    /// <param name="kind"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static string GenMsgObj(MsgKinds kind, string msg)
    {
        // Uses an empty key.
        return GenMsgObj(kind, "", msg);
    }//:
    #endregion

    #region "例外錯誤Log"
    /// <summary>
    /// 寫入例外錯誤Log，並寫入 Data\\Log\\Error{yyyyMMdd}.log
    /// </summary>
    /// <param name="ex">例外類別</param>
    public static void WriteErrorLog(Exception ex)
    {
        // A null exception writes nothing.
        if (ex != null)
        {
            string sUserName;

            try
            {
                // Any failure reading the current user, such as no login, is caught, and "unknow"
                // is recorded as the user.
                sUserName = UserInfo.GetCurrent().login_UserId;
            }
            catch
            {
                sUserName = "unknow";
            }

            string sPath = HttpContext.Current.Request.PhysicalApplicationPath + "Data\\Log\\";
            // One file per day, named "Error" plus the current AD date, and each entry is appended
            // to it.
            string sFileName = "Error" + BaseClass.Date.GetCurrentAdDate() + ".log";
            string sMsg = "";
            sMsg = sMsg + "    User：" + sUserName + Environment.NewLine;
            sMsg = sMsg + "      IP：" + HttpContext.Current.Request.UserHostAddress + Environment.NewLine;
            sMsg = sMsg + "     URL：" + HttpContext.Current.Request.Url.ToString() + Environment.NewLine;
            sMsg += "例外資訊：" + Environment.NewLine + ex.Message + Environment.NewLine;
            sMsg += "堆疊追蹤：" + Environment.NewLine + ex.StackTrace + Environment.NewLine + Environment.NewLine;

            // 把字串寫到檔案中。
            BaseClass.IO.WriteTextFile(sPath + sFileName, sMsg, System.IO.FileMode.Append, true);

            //記錄在資料庫中
            if (HttpContext.Current.Request.UserHostAddress != "127.0.0.1" &&
                HttpContext.Current.Request.UserHostAddress != "::1" &&
                HttpContext.Current.Request.UserHostAddress != HttpContext.Current.Request.Url.Host)
            {
                DB db = DB.CreateDB(GetOdbcConnSettings(DsnKinds.ProjSystem));
                DBParams prms = new DBParams();

                string cmdText;
                cmdText = "";
                cmdText += " insert into SYS_ERRORLOG ( ";
                cmdText += " EL_SYSTYPE, EL_SN, EL_RESPONSER, EL_NOTE, EL_PHONE, ";
                cmdText += " EL_DATE, EL_TIME, EL_IP,EL_URL, EL_EXCEPTION,  ";
                cmdText += " EL_STACKTRACE,EL_UPDDATE, EL_UPDUSER ";
                cmdText += " ) values (";
                // EL_SN is the highest serial for this EL_SYSTYPE plus 1, or 1 when none exist
                // yet.
                cmdText += " ?,isnull((select max(EL_SN) from SYS_ERRORLOG where EL_SYSTYPE=?),0)+1,?,?,?,";
                cmdText += " ?,?,?,?,?,";
                cmdText += " ?,?,?";
                cmdText += " ) ; ";
                // SystemKind is added twice because the statement has two markers for it: the
                // inserted EL_SYSTYPE and the subquery filter. Parameters are added in the same
                // order as the ? markers.
                prms.Add(new DBParam("@EL_SYSTYPE", SystemKind));
                prms.Add(new DBParam("@EL_SYSTYPE", SystemKind));
                prms.Add(new DBParam("@EL_RESPONSER", sUserName));
                prms.Add(new DBParam("@EL_NOTE", ""));
                prms.Add(new DBParam("@EL_PHONE", ""));
                prms.Add(new DBParam("@EL_DATE", BaseClass.Date.GetCurrentRocDate()));
                prms.Add(new DBParam("@EL_TIME", BaseClass.Date.GetCurrentTime()));
                prms.Add(new DBParam("@EL_IP", HttpContext.Current.Request.UserHostAddress));
                prms.Add(new DBParam("@EL_URL",  HttpContext.Current.Request.Url.ToString()));
                prms.Add(new DBParam("@EL_EXCEPTION", ex.Message));
                prms.Add(new DBParam("@EL_STACKTRACE", ex.StackTrace));
                // Formatting to seconds and parsing back drops the sub-second part of the
                // timestamp.
                prms.Add(new DBParam("@EL_UPDDATE", DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))));
                prms.Add(new DBParam("@EL_UPDUSER", "admin"));

                // This opens a DB from the ProjSystem ODBC settings, the same path GetWordType
                // uses.
                db.ExecuteSQL(cmdText, prms.ToArray(), true);
            }
        }
    }//:

    #endregion

    /// <summary>
    /// 系統種類
    /// </summary>
    public static string SystemKind
    {
        get
        {
            // Always "", so every error row shares one EL_SYSTYPE, and EL_SN counts across all of
            // them.
            return "";
        }
    }

    /// <summary>
    /// 解析Url
    /// </summary>
    /// <param name="page">指定頁次</param>
    public static string ResoveURL(string sUrl, System.Web.UI.Page page)
    {
        // Same rules as ResoveURL(string), but the base URL comes from the given page's request
        // instead of HttpContext.Current.
        if (sUrl != "" && sUrl.Length > 4)
        {
            if (sUrl.Substring(0, 4).Contains("http"))
            {
                return sUrl;
            }
            else
            {
                string sReturn = "";

                for (int i = 0; i < 4; i++)
                {
                    sReturn += page.Request.Url.AbsoluteUri.Split('/')[i] + "/";
                }

                return sReturn + sUrl;
            }
        }
        else
        {
            return "";
        }
    }//:
    #region 基本

    /// <summary>
    /// ODBC連線
    /// </summary>
    public enum DsnKinds
    {
        /// <summary>
        /// The member name is the CONN_DSNNAME looked up in SYS_CONN and the start of each cache
        /// key. It is also the text that is tested for containment in SystemID.
        /// </summary>
        ProjSystem,  //專案使用
    }
    /// <summary>
    /// Message種類
    /// </summary>
    public enum MsgKinds
    {
        /// <summary>
        /// alert box
        /// </summary>
        alert,
        /// <summary>
        /// notification box
        /// </summary>
        notification,
        /// <summary>
        /// warning box
        /// </summary>
        warning,
        /// <summary>
        /// error box
        /// </summary>
        error,
        /// <summary>
        /// information box
        /// </summary>
        information,
        /// <summary>
        /// success box
        /// </summary>
        success,
    }
    #endregion
}
