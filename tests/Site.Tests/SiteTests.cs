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
        Assert.Equal(302, r.Status);
        Assert.Contains("Setting/Home/Default.aspx", r.Headers);
        r = b.Get("Setting/Home/Default.aspx");
        Assert.True(r.Status == 200, r.Text);
        Assert.Contains("<title>首頁</title>", System.Text.RegularExpressions.Regex.Replace(r.Text, @"\s", ""));
        Assert.Contains("系統管理者", r.Text);
        Assert.Contains("Scripts/jquery-core.min.js", r.Text);
        Assert.Contains("project.l10n_common=", r.Text);
        Assert.True(SiteFixture.Sql("select count(*) from SYS_LOG where LOG_USERID='admin' and LOG_VISITPAGENO='HOME' and LOG_END is null").Rows[0][0].ToString() != "0");
    }
}
