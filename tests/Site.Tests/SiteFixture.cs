using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}

/// <summary>
/// The site under /App in this process (ApplicationHost over src/), with debug on; Release() gives
/// a copy with debug off. The database is the one db/setup.sh prepared.
/// </summary>
public class SiteFixture
{
    public static readonly string SitePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src"));
    public readonly SiteHost Host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/App", SitePath);
    private SiteHost m_Release;

    /// <summary>Today's error log that ProjSettings.WriteErrorLog appends to.</summary>
    public static string ErrorLog
    {
        get { return SitePath + "/Data/Log/Error" + DateTime.Now.ToString("yyyyMMdd") + ".log"; }
    }

    public SiteHost Release()
    {
        if (this.m_Release == null)
        {
            string copy = Path.Combine(Path.GetTempPath(), "site-release-" + Guid.NewGuid().ToString("N"));
            foreach (string f in Directory.GetFiles(SitePath, "*", SearchOption.AllDirectories))
            {
                string target = copy + f.Substring(SitePath.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target);
            }
            File.WriteAllText(copy + "/web.config", File.ReadAllText(copy + "/web.config").Replace("debug=\"true\"", "debug=\"false\""));
            this.m_Release = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/App", copy);
        }
        return this.m_Release;
    }

    /// <summary>Runs T-SQL on the site's database through the SQL Server stand-in.</summary>
    public static DataTable Sql(string sql)
    {
        string conn = Regex.Match(File.ReadAllText(SitePath + "/web.config"), "connectionString=\"([^\"]*)\"").Groups[1].Value;
        using (SqlServerStandIn.SqlServerConnection c = new SqlServerStandIn.SqlServerConnection())
        {
            c.ConnectionString = conn;
            c.Open();
            SqlServerStandIn.SqlServerDataAdapter da = new SqlServerStandIn.SqlServerDataAdapter();
            da.SelectCommand = c.CreateCommand();
            da.SelectCommand.CommandText = sql;
            DataTable dt = new DataTable();
            da.Fill(dt);
            return dt;
        }
    }
    /// <summary>The first value of a query's first row, as text.</summary>
    public static string Scalar(string sql)
    {
        return Sql(sql).Rows[0][0].ToString();
    }
}

/// <summary>
/// A browser's session on the site: keeps the session cookie between requests.
/// </summary>
public class Browser
{
    private readonly SiteHost m_Host;
    public string Cookie = "";
    public string RemoteAddress = "127.0.0.1";

    public Browser(SiteHost host)
    {
        this.m_Host = host;
    }

    public Reply Get(string url, Func<ProjBasePage, string> job = null)
    {
        return this.Send("GET", url, null, job);
    }

    public Reply Send(string method, string url, string body, Func<ProjBasePage, string> job)
    {
        Reply r = this.m_Host.Send(method, url, body, this.Cookie, this.RemoteAddress, job);
        foreach (Match m in Regex.Matches(r.Headers, @"Set-Cookie: ([^;\n]+)"))
            this.Cookie = (this.Cookie == "" ? "" : this.Cookie + "; ") + m.Groups[1].Value;
        return r;
    }

    /// <summary>Runs a job inside a request to the probe page (a ProjBasePage) and gives back what it returned.</summary>
    public string Run(Func<ProjBasePage, string> job, string query = "")
    {
        Reply r = this.Get("Test/Probe/Probe.aspx?" + query, job);
        Assert.True(r.Job != null, r.Status + " " + r.Text);
        return r.Job;
    }

    /// <summary>Posts the sign-in form of index.aspx as a user would.</summary>
    public Reply SignIn(string userId, string password)
    {
        string page = this.Get("index.aspx").Text;
        string body = "";
        foreach (string field in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
            body += field + "=" + HttpUtility.UrlEncode(Regex.Match(page, "id=\"" + field + "\" value=\"([^\"]*)\"").Groups[1].Value) + "&";
        body += "txtUserId=" + HttpUtility.UrlEncode(userId) + "&txtPwd=" + HttpUtility.UrlEncode(password) + "&btnLogin=" + HttpUtility.UrlEncode("登入");
        return this.Send("POST", "index.aspx", body, null);
    }
}
