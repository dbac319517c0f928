/*
 * Drives the hosted site end to end through Browser sessions against the fixture's database. It
 * covers sign-in success and refusal, the home page with and without a grant, visit logging and
 * sign-out, and the bundled script served when debug is off. Several tests rewrite shared rows
 * first, so they depend on the collection running one test at a time.
 */
using System;
using Xunit;

/// <summary>
/// The start jobs through the hosted site: sign in, the example page, denial, sign out.
/// </summary>
[Collection("site")]
public class SiteTests
{
    private readonly SiteFixture m_Site;

    public SiteTests(SiteFixture site)
    {
        this.m_Site = site;
    }

    [Fact]
    public void Sign_in_shows_the_example_page_and_logs_the_visit()
    {
        Browser b = new Browser(this.m_Site.Host);
        Reply r = b.SignIn("admin", "admin123");
        // A good sign-in answers with a redirect to the home page instead of showing index.aspx
        // again.
        Assert.Equal(302, r.Status);
        Assert.Contains("Setting/Home/Default.aspx", r.Headers);
        r = b.Get("Setting/Home/Default.aspx");
        Assert.True(r.Status == 200, r.Text);
        // Whitespace is stripped so the title matches however the markup is laid out.
        Assert.Contains("<title>首頁</title>", System.Text.RegularExpressions.Regex.Replace(r.Text, @"\s", ""));
        Assert.Contains("系統管理者", r.Text);
        Assert.Contains("Scripts/jquery-core.min.js", r.Text);
        Assert.Contains("project.l10n_common=", r.Text);
        // The visit leaves an open SYS_LOG row, with no LOG_END, for page HOME.
        Assert.True(SiteFixture.Scalar("select count(*) from SYS_LOG where LOG_USERID='admin' and LOG_VISITPAGENO='HOME' and LOG_END is null") != "0");
    }

    [Fact]
    public void Wrong_empty_or_closed_sign_in_stays_on_the_page()
    {
        Browser b = new Browser(this.m_Site.Host);
        // Seeds an account named gone and closes it with UserInfo.CloseID to give the
        // closed-account case below.
        SiteFixture.Sql("delete from SYS_USERBASE where UB_USERID='gone'; insert into SYS_USERBASE (UB_USERID, UB_PWD, UB_STARTDATE, UB_ENDDATE) values ('gone', 'oqQ5kAegtMzdGfXkcc01Yg==', '1000101', '1991231')");
        b.Run(p => { UserInfo.CloseID("gone"); return ""; });
        // Covers a wrong password, an unknown id, an empty password, the id in capitals and the
        // closed account; each must stay on index.aspx with status 200 and the error text.
        foreach (string[] pair in new[] { new[] { "admin", "wrong" }, new[] { "nobody", "x" }, new[] { "admin", "" }, new[] { "ADMIN", "admin123" }, new[] { "gone", "guest123" } })
        {
            Reply r = b.SignIn(pair[0], pair[1]);
            Assert.Equal(200, r.Status);
            Assert.Contains("帳號或密碼錯誤", r.Text);
        }
    }

    [Fact]
    public void A_user_without_the_grant_gets_the_error_region()
    {
        Browser b = new Browser(this.m_Site.Host);
        Assert.Equal(302, b.SignIn("guest", "guest123").Status);
        string page = b.Get("Setting/Home/Default.aspx").Text;
        // The guest signs in but holds no grant for the page, so it gets the hidden denial region
        // and a script that sends the top window to the sign-in page, and none of the user markup.
        Assert.Contains("<div class='divErrorRegion' style='display:none'><span l10n='{l10n_Common.accessDeny}'></span></div>", page);
        Assert.True(page.Contains("window.open('http://127.0.0.1/App/index.aspx','_top')"), page);
        Assert.DoesNotContain("userName", page);
        // A browser with no session cookie is denied in the same way.
        Assert.Contains("accessDeny", new Browser(this.m_Site.Host).Get("Setting/Home/Default.aspx").Text);
    }

    [Fact]
    public void Grants_to_the_user_id_or_to_a_second_group_open_the_page()
    {
        // nurse holds the HOME grant under its own id; clerk is in two groups, and only G02 holds
        // the grant.
        SiteFixture.Sql(@"delete from SYS_USERBASE where UB_USERID in ('nurse', 'clerk'); delete from SYS_GRPUSER where GU_USERID='clerk';
            delete from SYS_GRP where GRP_ID in ('G02', 'G03_SURGICAL_WARD'); delete from SYS_PGMGRP where PG_GRPID in ('nurse', 'G02');
            insert into SYS_USERBASE (UB_USERID, UB_PWD, UB_NAME, UB_STARTDATE, UB_ENDDATE) values ('nurse', 'oqQ5kAegtMzdGfXkcc01Yg==', 'Nurse', '1000101', '1991231'), ('clerk', 'oqQ5kAegtMzdGfXkcc01Yg==', 'Clerk', '1000101', '1991231');
            insert into SYS_GRP (GRP_SYSTYPE, GRP_ID, GRP_TYPE) values ('', 'G03_SURGICAL_WARD', 'group'), ('', 'G02', 'group');
            insert into SYS_GRPUSER values ('', 'G03_SURGICAL_WARD', 'clerk'), ('', 'G02', 'clerk');
            insert into SYS_PGMGRP values ('', 'HOME', 'nurse', getdate(), 'admin'), ('', 'HOME', 'G02', getdate(), 'admin');");
        foreach (string user in new[] { "nurse", "clerk" })
        {
            Browser b = new Browser(this.m_Site.Host);
            b.SignIn(user, "guest123");
            Assert.Contains("id=\"userName\"", b.Get("Setting/Home/Default.aspx").Text);
        }
    }

    [Fact]
    public void Visits_keep_one_open_row_and_sign_out_folds_them()
    {
        SiteFixture.Sql("delete from SYS_LOG; delete from SYS_COUNTUSER where CU_USERID='admin'");
        Browser b = new Browser(this.m_Site.Host);
        b.SignIn("admin", "admin123");
        b.Get("Setting/Home/Default.aspx");
        b.Get("Setting/Home/Default.aspx");
        // Two visits to the same page still leave a single open row.
        Assert.Equal("1", SiteFixture.Scalar("select count(*) from SYS_LOG where LOG_END is null"));
        new Browser(this.m_Site.Host).SignIn("guest", "guest123");
        // Expects an online count of 1 for today after a second session signs in.
        Assert.Equal("1", SiteFixture.Scalar("select COUNT_ONLINE from SYS_COUNT where COUNT_DATE='" + DateTime.Now.ToString("yyyyMMdd") + "'"));
        Reply r = b.Get("Common/LogOut.aspx");
        Assert.Equal(302, r.Status);
        Assert.Contains("/App/index.aspx", r.Headers);
        Assert.Equal("0", SiteFixture.Scalar("select count(*) from SYS_LOG where LOG_USERID='admin'"));
        // Sign-out removes admin's open rows and folds them into one visit covering two pages.
        Assert.Equal("1|2", string.Join("|", SiteFixture.Sql("select CU_VISIT, CU_PAGE from SYS_COUNTUSER where CU_USERID='admin'").Rows[0].ItemArray));
        // The old cookie no longer opens the page.
        Assert.Contains("accessDeny", b.Get("Setting/Home/Default.aspx").Text);
    }

    [Fact]
    public void Without_debug_the_page_loads_the_bundle_through_js_axd()
    {
        // Release() is the same site with debug off, so the page points at the script bundle
        // through js.axd.
        Browser b = new Browser(this.m_Site.Release());
        b.SignIn("admin", "admin123");
        string page = b.Get("Setting/Home/Default.aspx").Text;
        Assert.Contains("<script src='http://127.0.0.1/App/Scripts/js.axd?path=script.js' id='script'>", page);
        Assert.Contains("project.debug=false", page);
        Assert.DoesNotContain("jquery-core.min.js", page);
        Reply js = b.Get("Scripts/js.axd?path=script.js");
        Assert.Equal(200, js.Status);
        Assert.Contains("$.fn.setPage", js.Text);
        // A path that climbs out of the scripts folder is refused with 404.
        Assert.Equal(404, b.Get("Scripts/js.axd?path=../web.config").Status);
    }
}
