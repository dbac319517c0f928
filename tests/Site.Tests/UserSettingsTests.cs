/*
 * Runs UserInfo and ProjSettings calls as jobs inside requests to the probe page, so they see a
 * live request, session and database. Each test then checks the results and the rows or log text
 * the calls leave behind. Before each test the constructor reseeds users, profiles, departments,
 * attachments, code words, a small program tree and grants. Some tests sign in first because the
 * calls read the signed-in user or values kept per session. Results are joined with '|' so one
 * assertion checks many values in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// UserInfo and ProjSettings jobs, each run inside a request to a ProjBasePage page.
/// </summary>
[Collection("site")]
public class UserSettingsTests
{
    private readonly Browser m_Browser;

    /// <summary>
    /// xUnit creates a new instance for each test, so this reseeding runs before every test and
    /// each test gets a fresh Browser with no session.
    /// </summary>
    public UserSettingsTests(SiteFixture site)
    {
        this.m_Browser = new Browser(site.Host);
        SiteFixture.Sql(@"
            delete from SYS_USERBASE where UB_USERID not in ('admin', 'guest');
            delete from SYS_USERPROFILE; delete from SYS_DEPT; delete from SYS_USERATTACH; delete from BSC_WORD;
            delete from SYS_PGM where PGM_SYSTYPE='T'; delete from SYS_PGMGRP where PG_SYSTYPE='T';
            insert into SYS_USERPROFILE (UPF_USERID, UPF_TITLE, UPF_ROCID, UPF_GENDER) values ('admin', 'chief', 'jRdwa9YUd+6WWeYC/RIAsQ==', '1');
            insert into SYS_DEPT values ('D01', 'Surgery'), ('D02', 'ICU');
            insert into SYS_USERATTACH values ('', 'admin', 'ATT1'), ('X', 'admin', 'ATT2');
            insert into BSC_WORD values ('SEX', 'M', 'Male', 2, 'Y'), ('SEX', 'F', 'Female', 1, 'Y'), ('RACE', 'A', 'Asian', 1, 'Y');
            insert into SYS_PGM values ('T', 'R', '', 'Root', ''), ('T', 'B', 'R', 'Branch', ''), ('T', 'A', 'B', 'Leaf A', ''), ('T', 'C', 'B', 'Leaf C', '');
            insert into SYS_PGMGRP values ('', 'P1', 'G01', getdate(), 'admin'), ('', 'P1', 'u01', getdate(), 'admin');");
    }

    [Fact]
    public void Permissions_by_grant_group_and_authority_list()
    {
        this.m_Browser.SignIn("admin", "admin123");
        // P1 is granted to G01 and u01, so the first two checks pass and G02 fails. admin's
        // authority list is its id and its group, quoted and comma-joined. Group membership is
        // matched whole, so G0 does not match G01.
        Assert.Equal("True|True|False|'admin','G01'|True|False", this.m_Browser.Run(p => string.Join("|",
            ProjBasePage.ChkAuthority("P1", "G01"), ProjBasePage.ChkAuthority("P1", "u01"), ProjBasePage.ChkAuthority("P1", "G02"),
            ProjBasePage.GetAuthorityQueryString(""), UserInfo.InAuthorityGroup("G01"), UserInfo.InAuthorityGroup("G0"))));
    }

    [Fact]
    public void Authority_list_of_another_user_is_kept_for_the_session()
    {
        SiteFixture.Sql("delete from SYS_GRPUSER where GU_USERID='u02'; insert into SYS_GRPUSER values ('', 'G05', 'u02'), ('', 'G06', 'u02'); insert into SYS_USERBASE (UB_USERID, UB_GROUP) values ('u02', 'G04')");
        // Another user's list is its id, its UB_GROUP and its SYS_GRPUSER groups.
        Assert.Equal("'u02','G04','G05','G06'", this.m_Browser.Run(p => ProjBasePage.GetAuthorityQueryString("u02")));
        SiteFixture.Sql("delete from SYS_GRPUSER where GU_USERID='u02'");
        // The group rows are gone, yet the same list comes back, so it was kept from the earlier
        // request in this session.
        Assert.Equal("'u02','G04','G05','G06'", this.m_Browser.Run(p => ProjBasePage.GetAuthorityQueryString("u02")));
    }

    [Fact]
    public void Error_log_file_always_and_a_row_only_for_other_hosts()
    {
        SiteFixture.Sql("delete from SYS_ERRORLOG");
        this.m_Browser.Run(p => { ProjSettings.WriteErrorLog(new Exception("local-fault")); return ""; });
        Assert.Contains("local-fault", File.ReadAllText(SiteFixture.ErrorLog));
        Assert.Equal("0", SiteFixture.Scalar("select count(*) from SYS_ERRORLOG"));

        this.m_Browser.RemoteAddress = "127.0.0.2";
        this.m_Browser.Run(p => { p.WriteErrorLog(new Exception("remote-fault")); return ""; });
        this.m_Browser.Run(p => { p.WriteErrorLog(new Exception("remote-again")); return ""; });
        // From another address each fault adds a row with the client IP, and two faults in a row
        // get serial numbers that differ by 1.
        Assert.Equal("1", SiteFixture.Scalar("select (select EL_SN from SYS_ERRORLOG where EL_EXCEPTION='remote-again') - (select EL_SN from SYS_ERRORLOG where EL_EXCEPTION='remote-fault')"));
        Assert.Equal("127.0.0.2", SiteFixture.Scalar("select EL_IP from SYS_ERRORLOG where EL_EXCEPTION='remote-fault'"));

        this.m_Browser.RemoteAddress = "192.0.2.10";
        // An exception thrown inside the page's job ends in a redirect to the error page and a log
        // entry.
        Reply r = this.m_Browser.Get("Test/Probe/Probe.aspx", p => { throw new Exception("page-fault"); });
        Assert.Contains("/App/Common/Error.aspx", r.Headers);
        Assert.Contains("page-fault", File.ReadAllText(SiteFixture.ErrorLog));
    }

    [Fact]
    public void Db_errors_of_the_page_reach_the_error_log()
    {
        // The failing statement does not throw out of the job, because Run needs the job's result;
        // the error is expected in the log file.
        this.m_Browser.Run(p => p.Ap_SqlDB.ExecuteSQL("update no_such_table_x set a=1", null).ToString());
        Assert.Contains("no_such_table_x", File.ReadAllText(SiteFixture.ErrorLog));
    }

    [Fact]
    public void Connection_settings_from_web_config_and_SYS_CONN()
    {
        SiteFixture.Sql(@"delete from SYS_CONN; insert into SYS_CONN values ('K1', 'srv', 'db1', 'u', 'p', '', 'F1', 'System.Data.OleDb'),
            ('K2', '', '', '', '', 'Provider=x;Data Source=~data.mdb', '', 'System.Data.OleDb'), ('ProjSystem', '', '', '', '', '', '', 'System.Data.Odbc')");
        // The first four values come from web.config's ProjSystem settings, once as an ODBC string
        // and once as a SqlClient string. K1 is built from the server, database, user and password
        // fields of SYS_CONN. K2 keeps its full string and has its ~ replaced only when a root
        // such as /site/ is passed. An unknown key gives an empty string.
        string s = this.m_Browser.Run(p => string.Join("|",
            ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem).ConnectionString, ProjSettings.GetOdbcConnSettings("ProjSystem").ProviderName,
            ProjSettings.GetSqlClientConnSettings(ProjSettings.DsnKinds.ProjSystem).ConnectionString, ProjSettings.GetSqlClientConnSettings("ProjSystem").ProviderName,
            ProjSettings.GetOdbcConnSettings("K1").ConnectionString, ProjSettings.GetOdbcConnSettings("K2").ConnectionString, ProjSettings.GetSqlClientConnSettings("K1").ConnectionString,
            ProjSettings.GetOdbcConnSettings("K2", "/site/").ConnectionString, ProjSettings.GetOdbcConnSettings("K2", "/site/").ProviderName,
            ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem, "/site/").ProviderName, ProjSettings.GetOdbcConnSettings("none").ConnectionString));
        Assert.Equal("Driver={SQL Server};Server=127.0.0.1;Database=registry;Uid=registry;Pwd=registry|System.Data.Odbc|"
            + "Data Source=127.0.0.1;Initial Catalog=registry;User ID=registry;Password=registry|System.Data.SqlClient|"
            + "Driver={SQL Server};Server=srv;Database=db1;Uid=u;Pwd=p|||F1|Provider=x;Data Source=~data.mdb|Data Source=srv;Initial Catalog=db1;User ID=u;Password=p|||F1|"
            + "Provider=x;Data Source=/site/data.mdb|System.Data.OleDb|System.Data.Odbc|", s);

        SiteFixture.Sql("update SYS_CONN set CONN_SERVER='moved'");
        // After the row changes, K1 still shows the old server, so the setting is kept from the
        // earlier read.
        Assert.Contains("Server=srv;", this.m_Browser.Run(p => ProjSettings.GetOdbcConnSettings("K1").ConnectionString));
    }

    [Fact]
    public void Settings_and_urls()
    {
        // Before sign-in TimeOut is 20. Relative URLs resolve to absolute ones under /App, an
        // absolute URL passes through unchanged, and abcd or an empty string give empty text.
        Assert.Equal("Blue-Effie|~/index.aspx|~/Common/LogOut.aspx|~/Common/Error.aspx|20|~/Data/FileManager/|d|App|True|"
            + "http://127.0.0.1/App/Common/Error.aspx|https://x.org/a|||http://127.0.0.1/App/Common/Error.aspx|http://127.0.0.1/App/index.aspx",
            this.m_Browser.Run(p => string.Join("|", ProjSettings.JQueryTheme, ProjSettings.LoginUrl, ProjSettings.LogoutUrl, ProjSettings.ErrorUrl,
                ProjSettings.TimeOut, ProjSettings.FileUplodifyFolder, ProjSettings.GetAppSetting("none", "d"), ProjSettings.SystemProjectName, ProjSettings.ClientDebugMode,
                ProjSettings.ResoveURL("Common/Error.aspx"), ProjSettings.ResoveURL("https://x.org/a"), ProjSettings.ResoveURL("abcd"), ProjSettings.ResoveURL(""),
                ProjSettings.ResoveURL("Common/Error.aspx", p), p.LoginUrl)));
        this.m_Browser.SignIn("admin", "admin123");
        // With admin signed in, TimeOut becomes 30.
        Assert.Equal("30", this.m_Browser.Run(p => ProjSettings.TimeOut));
    }

    [Fact]
    public void ShowInIframe_opens_the_target_in_its_page()
    {
        // The returned link points at ShowInIframe.aspx with the target in url; requesting it
        // gives an iframe on the resolved target.
        string url = this.m_Browser.Run(p => ProjSettings.ShowInIframe("Common/Error.aspx"));
        Assert.StartsWith("http://127.0.0.1/App/Common/ShowInIframe.aspx?url=", url);
        Reply r = this.m_Browser.Get(url.Substring("http://127.0.0.1/App/".Length));
        Assert.Contains("<iframe src=\"http://127.0.0.1/App/Common/Error.aspx\"", r.Text);
    }

    [Fact]
    public void Code_words_by_type()
    {
        Assert.Equal("Female|Male,Female,Asian|order:1,2|value,text,order,display|F,M|",
            this.m_Browser.Run(p =>
            {
                // b-sc still reaches the BSC words here; rows come sorted by order, so F (order 1)
                // comes before M (order 2).
                System.Data.DataTable dt = ProjSettings.GetWordTypeTable("b-sc", "SEX");
                string cols = "";
                foreach (System.Data.DataColumn c in dt.Columns) cols += (cols == "" ? "" : ",") + c.ColumnName;
                // System names match in any case (BSC and bsc), and an unknown code gives empty
                // text.
                return string.Join("|", ProjSettings.GetWordType("BSC", "SEX", "F"),
                    ProjSettings.GetWordType("BSC", "SEX", "M") + "," + ProjSettings.GetWordType("bsc", "SEX", "F") + "," + ProjSettings.GetWordType("BSC", "RACE", "A"),
                    "order:" + dt.Rows[0]["order"] + "," + dt.Rows[1]["order"], cols, dt.Rows[0]["value"] + "," + dt.Rows[1]["value"], ProjSettings.GetWordType("BSC", "SEX", "X"));
            }));
    }

    [Fact]
    public void User_lookups()
    {
        // Expects the department name for D01 and empty text for D09, and attachment ids chosen by
        // system type. guest has no attachment or profile, so those values are empty; admin's
        // profile id comes back readable and admin's gender is 1.
        Assert.Equal("Surgery||ATT1|ATT2||A123456789||1",
            this.m_Browser.Run(p => string.Join("|", UserInfo.GetDeptName("D01"), UserInfo.GetDeptName("D09"), UserInfo.GetAttachID("admin", ""), UserInfo.GetAttachID("admin", "X"),
                UserInfo.GetAttachID("guest", ""), UserInfo.GetRocId("admin"), UserInfo.GetRocId("guest"), UserInfo.GetUserAttr("admin", "UPF_GENDER"))));
        // An unknown column gives empty text and writes the failure to the log file.
        Assert.Equal("|系統管理者", this.m_Browser.Run(p => UserInfo.GetUserAttr("admin", "NO_SUCH_COLUMN") + "|" + UserInfo.GetUserAttr("admin", "UB_NAME")));
        Assert.Contains("NO_SUCH_COLUMN", File.ReadAllText(SiteFixture.ErrorLog));
    }

    [Fact]
    public void Accounts_new_id_create_extend_and_close()
    {
        // The new id is the first letter, the last four digits 6789 and a two-digit sequence that
        // starts at 01.
        Assert.Equal("A678901", this.m_Browser.Run(p => UserInfo.GetNewID("A123456789")));
        SiteFixture.Sql("insert into SYS_USERBASE (UB_USERID) values ('A678901'), ('A678907'), ('A6789012')");
        // With A678901 and A678907 taken, the next id is 08, one past the highest; the
        // eight-character A6789012 is not counted.
        Assert.Equal("A678908", this.m_Browser.Run(p => UserInfo.GetNewID("A123456789")));

        this.m_Browser.SignIn("admin", "admin123");
        string id = this.m_Browser.Run(p => UserInfo.CreateNewID("B223456789", new Dictionary<string, string> { { "@UB_NAME", "Wang" }, { "@UB_STARTDATE", "1000101" }, { "@UB_ENDDATE", "1991231" } }));
        Assert.Equal("B678901", id);
        // The new account gets the given name and start date and system type staff, plus a profile
        // with gender 0 and the signed-in admin as updater.
        Assert.Equal("Wang|staff|1000101|0|admin", string.Join("|", SiteFixture.Sql("select UB_NAME, UB_SYSTYPE, UB_STARTDATE, UPF_GENDER, UPF_UPDUSER from SYS_USERBASE join SYS_USERPROFILE on UPF_USERID=UB_USERID where UB_USERID='B678901'").Rows[0].ItemArray));
        // The same ROC id again returns the existing account instead of making a second one.
        Assert.Equal("B678901", this.m_Browser.Run(p => UserInfo.CreateNewID("B223456789", new Dictionary<string, string>())));

        SiteFixture.Sql("insert into SYS_USERBASE (UB_USERID, UB_SYSTYPE, UB_BASETYPE, UB_STARTDATE, UB_ENDDATE) values ('C678905', 'staff', 'passistant', '1000101', '1000102');"
            + "insert into SYS_USERPROFILE (UPF_USERID, UPF_ROCID) values ('C678905', '" + EncodedRocId("C123456789") + "')");
        // An existing account found by its encoded ROC id keeps its id and takes the new start and
        // end dates.
        Assert.Equal("C678905", this.m_Browser.Run(p => UserInfo.CreateNewID("C123456789", new Dictionary<string, string> { { "@UB_STARTDATE", "1150101" }, { "@UB_ENDDATE", "1161231" } })));
        Assert.Equal("1150101|1161231", string.Join("|", SiteFixture.Sql("select UB_STARTDATE, UB_ENDDATE from SYS_USERBASE where UB_USERID='C678905'").Rows[0].ItemArray));

        this.m_Browser.Run(p => { UserInfo.CloseID("B678901"); return ""; });
        // Closing sets the end date to yesterday, written as a ROC date string.
        Assert.Equal(BaseClass.Date.GetAddDays(BaseClass.Date.GetCurrentRocDate(), -1), SiteFixture.Scalar("select UB_ENDDATE from SYS_USERBASE where UB_USERID='B678901'"));
    }

    private static string EncodedRocId(string rocId)
    {
        return BaseClass.Text.Encryption.AESEncode(rocId, ProjSettings.SystemEncryptkey);
    }

    [Fact]
    public void Grants_take_their_ancestors_and_keep_those_still_needed()
    {
        Func<string> grants = () => string.Join(",", Array.ConvertAll(SiteFixture.Sql("select PG_PGMID from SYS_PGMGRP where PG_SYSTYPE='T' and PG_GRPID='u09' order by PG_PGMID").Select(), r => r[0].ToString()));
        // Granting A and C also grants their parent B and B's parent R, taken from SYS_PGM.
        this.m_Browser.Run(p => { UserInfo.CreateAuthority("u09", "A,C", "T"); return ""; });
        Assert.Equal("A,B,C,R", grants());
        // Empty lists change nothing.
        this.m_Browser.Run(p => { UserInfo.CreateAuthority("u09", "", "T"); UserInfo.DeleteAuthority("u09", "", "T"); return ""; });
        Assert.Equal("A,B,C,R", grants());
        this.m_Browser.Run(p => { UserInfo.DeleteAuthority("u09", "A", "T"); return ""; });
        // Removing A keeps B and R because C still sits under them.
        Assert.Equal("B,C,R", grants());
        this.m_Browser.Run(p => { UserInfo.DeleteAuthority("u09", "C", "T"); return ""; });
        // Removing C, the last leaf, drops its ancestors too.
        Assert.Equal("", grants());
    }

    [Fact]
    public void Usage_statistics_kick_count_and_fold()
    {
        string today = DateTime.Now.ToString("yyyyMMdd");
        SiteFixture.Sql(@"delete from SYS_LOG; delete from SYS_COUNT; delete from SYS_COUNTUSER; delete from SYS_COUNTPAGE;
            insert into SYS_COUNT values ('', '20000101', 9, 4, 40, 0);
            insert into SYS_LOG values ('', 'idle', dateadd(minute, -50, getdate()), dateadd(minute, -45, getdate()), 'P1'), ('', 'idle', dateadd(minute, -45, getdate()), null, 'P2'),
                ('', 'busy', dateadd(minute, -5, getdate()), dateadd(minute, -3, getdate()), 'P1'), ('', 'busy', dateadd(minute, -3, getdate()), null, 'P1');");
        // idle's open row is 45 minutes old and gets folded away, while busy's 3-minute-old row
        // stays open.
        this.m_Browser.Run(p => { UserInfo.WriteLog(); return ""; });
        Assert.Equal("0", SiteFixture.Scalar("select count(*) from SYS_LOG where LOG_USERID='idle'"));
        // idle's two rows become one visit covering two pages.
        Assert.Equal("1|2|25", string.Join("|", SiteFixture.Sql("select CU_VISIT, CU_PAGE, CU_VISITTIME from SYS_COUNTUSER where CU_USERID='idle'").Rows[0].ItemArray));
        // Today's row shows a total of 41, one more than the 40 seeded for the older day, and one
        // user online.
        Assert.Equal("1|1|41|1", string.Join("|", SiteFixture.Sql("select COUNT_MAXONLINE, COUNT_TODAYTOTAL, COUNT_TOTAL, COUNT_ONLINE from SYS_COUNT where COUNT_DATE='" + today + "'").Rows[0].ItemArray));
        this.m_Browser.Run(p => { UserInfo.WriteLog(); return ""; });
        // A second WriteLog adds one more to today's total and to the running total.
        Assert.Equal("2|42", string.Join("|", SiteFixture.Sql("select COUNT_TODAYTOTAL, COUNT_TOTAL from SYS_COUNT where COUNT_DATE='" + today + "'").Rows[0].ItemArray));

        this.m_Browser.Run(p => { UserInfo.DoStatistics("busy", "logout"); return ""; });
        Assert.Equal("0", SiteFixture.Scalar("select count(*) from SYS_LOG"));
        // At sign-out busy's two rows fold into one visit of two pages, which leaves SYS_LOG
        // empty.
        Assert.Equal("1|2", string.Join("|", SiteFixture.Sql("select CU_VISIT, CU_PAGE from SYS_COUNTUSER where CU_USERID='busy'").Rows[0].ItemArray));
        // Page counts add up every folded row: P1 once from idle and twice from busy, and P2 once.
        Assert.Equal("P1:3,P2:1", string.Join(",", Array.ConvertAll(SiteFixture.Sql("select CP_PAGENO, CP_VISIT from SYS_COUNTPAGE order by CP_PAGENO").Select(), r => r[0] + ":" + r[1])));
        // The online count falls to 0 while the day's maximum stays at 1.
        Assert.Equal("1|0", string.Join("|", SiteFixture.Sql("select COUNT_MAXONLINE, COUNT_ONLINE from SYS_COUNT where COUNT_DATE='" + today + "'").Rows[0].ItemArray));
    }
}
