/*
 * Checks ProjBasePage through the Probe page of the test site. Browser.Get and Send fetch a page
 * and can run a job against it, while Run returns only the job's string. Tests inspect the reply's
 * headers, text, body bytes or job result. Some tests edit site files or create folders under
 * SiteFixture.SitePath and restore them in finally blocks, because every test in the site
 * collection shares that site.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web;
using Xunit;

/// <summary>
/// ProjBasePage's bootstrap, client scripts, request helpers and exports, from the probe page.
/// </summary>
[Collection("site")]
public class PageTests
{
    private readonly SiteFixture m_Site;
    private readonly Browser m_Browser;

    public PageTests(SiteFixture site)
    {
        this.m_Site = site;
        this.m_Browser = new Browser(site.Host);
    }

    [Fact]
    public void Bootstrap_registers_styles_scripts_tables_and_themes()
    {
        Reply r = this.m_Browser.Get("Test/Probe/Probe.aspx");
        // The page must forbid caching; the meta check accepts "/>" with or without a space before
        // it.
        Assert.Contains("Cache-Control: no-cache, no-store", r.Headers);
        Assert.Contains("<meta http-equiv=\"expires\" content=\"0\" />", r.Text.Replace("\"/>", "\" />"));
        foreach (string s in new[] { "Css/reset.css' id='reset'", "Blue-Effie/jquery-ui-official.custom.min.css'", "Css/Import.css'",
            "Test/Probe/Probe.css' id='CSS_Probe'", "Scripts/jquery.ui.custom.js'", "Test/Probe/Probe.js' id='JS_Probe'",
            "project.l10n_language={'zh-TW':'繁體中文'", "project.l10n_common={'accessDeny'", "project.l10n_probe={'title':'Probe page'",
            "project.JQueryUI={'Blue-Effie':'Blue-Effie'}", "project.currentTheme='Blue-Effie';project.currentLang='zh-TW';", "project.timeout=20;" })
            Assert.Contains(s, r.Text);

        // In release mode, page scripts are linked through js.axd?path= instead of directly, and
        // the jQuery UI stylesheet link is the .custom.css one rather than the .min.css link
        // above. js.axd then serves the script's content, which here contains probeLoaded.
        string release = new Browser(this.m_Site.Release()).Get("Test/Probe/Probe.aspx").Text;
        Assert.Contains("Test/Probe/js.axd?path=Probe.js' id='JS_Probe'", release);
        Assert.Contains("Blue-Effie/jquery-ui-official.custom.css'", release);
        Assert.Contains("Test/Probe/js.axd?path=Probe-Edit.js'", new Browser(this.m_Site.Release()).Get("Test/Probe/Probe-Edit.aspx").Text);
        Assert.Contains("probeLoaded", new Browser(this.m_Site.Release()).Get("Test/Probe/js.axd?path=Probe.js").Text);
    }

    [Fact]
    public void Theme_and_language_cookies_count_only_when_valid()
    {
        // Creating the Green folder makes Green a valid theme for this test. The finally block
        // removes it because the bootstrap test expects Blue-Effie to be the only theme.
        Directory.CreateDirectory(SiteFixture.SitePath + "/Css/JQueryUI/Green");
        try
        {
            this.m_Browser.Cookie = "theme=Green; lang=en-US";
            string page = this.m_Browser.Get("Test/Probe/Probe.aspx").Text;
            Assert.Contains("project.currentTheme='Green';project.currentLang='en-US';", page);
            Assert.Contains("project.l10n_common={'accessDeny':'You do not have permission", page);
            Assert.Contains("Css/JQueryUI/Green/jquery-ui-official.custom.min.css", page);
            // A path-like theme and an unknown language both fall back to the defaults Blue-Effie
            // and zh-TW, and so does a theme without a folder.
            this.m_Browser.Cookie = "theme=..; lang=xx-nowhere";
            Assert.Contains("project.currentTheme='Blue-Effie';project.currentLang='zh-TW';", this.m_Browser.Get("Test/Probe/Probe.aspx").Text);
            this.m_Browser.Cookie = "theme=Red";
            Assert.Contains("project.currentTheme='Blue-Effie';", this.m_Browser.Get("Test/Probe/Probe.aspx").Text);
        }
        finally
        {
            Directory.Delete(SiteFixture.SitePath + "/Css/JQueryUI/Green");
        }
    }

    [Fact]
    public void Client_scripts_reach_the_page()
    {
        Reply r = this.m_Browser.Get("Test/Probe/Probe.aspx", p =>
        {
            p.Session["k"] = "v";
            p.ShowMsgbox("It's <b>done</b>");
            p.ShowMsgbox("saved", 3000);
            p.ShowBlockUI();
            p.CloseBlockUI();
            p.OpenUrl("a.aspx");
            p.OpenUrl("b.aspx", "_blank");
            p.Refresh("main");
            p.SetDefaultTimeOut();
            p.RegisterStartupScript("once", "var startupOnce=1;", true);
            p.RegisterStartupScript("once", "var startupTwice=1;", true);
            p.RegisterDocReadyScript("mine", "var ready=1;");
            p.ShowSessionSize();
            return "";
        });
        // Message text is escaped for a single-quoted script string, down to <\/ for a closing
        // tag, and a timed message goes through newCommercial. 1200000 ms is 20 × 60 × 1000, the
        // same 20 minutes the page sets as project.timeout. ShowSessionSize writes a total and
        // each session key with its value.
        foreach (string s in new[] { "newAlert('It\\'s <b>done<\\/b>');return false;", "newCommercial(\"saved\",3000);", "showBlockUI()", "closeBlockUI()",
            "window.open('a.aspx', '_self');", "window.open('b.aspx', '_blank');", "parent.main.location.replace(parent.main.location.href)",
            "setDefaultTimeOut(1200000);", "var startupOnce=1;", "addLoadEvent(function() {\nvar ready=1;", "Total：", "k：v(",
            "this.value = str.replace(/\\&amp;/g, '&')", "this.value = str.replace(/\\&/g, '&amp;')" })
            Assert.Contains(s, r.Text);
        // A second startup script registered under a key already used is dropped, not appended.
        Assert.DoesNotContain("startupTwice", r.Text);
    }

    [Fact]
    public void Query_string_session_and_url_coding()
    {
        // From the query string, %2B decodes to +, a number is read against an int default, and a
        // missing key gives its default. "undefined" is passed through as text, while an empty
        // value falls back to the default. With the third argument true, the AES-encoded value is
        // decrypted, and text that cannot be decrypted falls back to the default.
        Assert.Equal("1+1|5|7|undefined|dflt|http://x/?a=1&b=2|dflt|v|none", this.m_Browser.Run(p => string.Join("|",
            p.GetQueryString("plus", ""), p.GetQueryString("n", 0), p.GetQueryString("missing", 7), p.GetQueryString("u", "dflt"), p.GetQueryString("empty", "dflt"),
            p.GetQueryString("enc", "", true), p.GetQueryString("bad", "dflt", true), Session(p), p.GetSession("other", "none")),
            "plus=1%2B1&n=5&u=undefined&empty=&bad=garbage&enc=" + HttpUtility.UrlEncode(BaseClass.Text.Encryption.AESEncode("http://x/?a=1&b=2", ProjSettings.SystemEncryptkey))));

        // POST form values are read by the same method, and here both "null" and "undefined" fall
        // back to the default, unlike "undefined" in the query string above.
        Reply post = this.m_Browser.Send("POST", "Test/Probe/Probe.aspx", "a=x%2By&b=null&c=3&d=undefined",
            p => string.Join("|", p.GetQueryString("a", ""), p.GetQueryString("b", "absent"), p.GetQueryString("c", 0), p.GetQueryString("d", "absent")));
        Assert.Equal("x+y|absent|3|absent", post.Job);

        Assert.Equal("a b&c|True|a+b%26c|a b&c", this.m_Browser.Run(p =>
        {
            ProbePage probe = (ProbePage)p;
            string enc = p.UrlEncode("a b&c");
            // With encryption on, UrlEncode output differs from the plain text and UrlDecode still
            // restores it. After SetEncryption(false), both do plain URL coding, where "a b&c"
            // becomes a+b%26c.
            string s = p.UrlDecode(enc.Replace("+", " ")) + "|" + (enc != "a b&c");
            probe.SetEncryption(false);
            return s + "|" + p.UrlEncode("a b&c") + "|" + p.UrlDecode(p.UrlEncode("a b&c"));
        }));
    }

    private static string Session(ProjBasePage p)
    {
        p.SetSession("k", "v");
        return p.GetSession("k", "");
    }

    [Fact]
    public void Page_helpers()
    {
        string today = DateTime.Now.ToString("yyyy/MM/dd");
        string s = this.m_Browser.Run(p => string.Join("|", p.localizedValue("accessDeny", "l10n_Common"), p.localizedValue("nokey", "l10n_Common"),
            p.localizedValue("title", "l10n_Probe"), p.FilterL10nColumn("[Qty_R],[Name_L],[function]", "l10n_Page"), p.GetOtherProgramUrl("HOME"), p.GetOtherProgramUrl("NONE"),
            p.GetPageFileName(), p.GetPageUrl(), p.GetSysDate().ToString("yyyy/MM/dd"), p.GetSysDateTime().Millisecond, p.GetSysDateTimeString().Substring(0, 10),
            p.LoginUrl, p.LogoutUrl, p.ErrorUrl, p.GetAppSetting("none"), p.GetAppSetting("none", "d")), "x=1");
        // A missing l10n key comes back as the key itself. FilterL10nColumn drops the _R and _L
        // suffixes into keys of the given file, but maps [function] into l10n_Common. An unknown
        // program or app setting gives an empty string unless a default is passed. GetSysDateTime
        // has a zero millisecond, and the page URL carries port 80 and the query string.
        Assert.Equal("您沒有使用此功能的權限|nokey|Probe page|{l10n_Page.Qty},{l10n_Page.Name},{l10n_Common.function}|http://127.0.0.1/App/Setting/Home/Default.aspx||"
            + "Probe.aspx|http://127.0.0.1:80/App/Test/Probe/Probe.aspx?x=1|" + today + "|0|" + today
            + "|http://127.0.0.1/App/index.aspx|http://127.0.0.1/App/Common/LogOut.aspx|http://127.0.0.1/App/Common/Error.aspx||d", s);

        string file = SiteFixture.SitePath + "/Localize/zh-TW/l10n_Probe.json";
        string json = File.ReadAllText(file);
        // The title was already read once, so the edited file must not change the next request's
        // value, which shows that localized text is cached beyond one request. The finally block
        // restores the file for later tests.
        File.WriteAllText(file, json.Replace("Probe page", "Changed"));
        try
        {
            Assert.Equal("Probe page", this.m_Browser.Run(p => p.localizedValue("title", "l10n_Probe")));
        }
        finally
        {
            File.WriteAllText(file, json);
        }
    }

    [Fact]
    public void Excel_export_sends_the_workbook()
    {
        Reply r = this.m_Browser.Get("Test/Probe/Probe.aspx", p =>
        {
            DataTable dt = new DataTable("Doctors");
            dt.Columns.Add("Name");
            dt.Rows.Add("Chen");
            // The Chinese file name must reach Content-Disposition unchanged. Response.End stops
            // the page so that no markup follows the workbook bytes, which are then read back by
            // the table name Doctors.
            ProjBasePage.ExportExcel("名單.xls", dt);
            p.Response.End();
            return "";
        });
        Assert.Contains("attachment; filename=\"名單.xls\"", r.Headers);
        Assert.Equal("Chen", ProjBasePage.RenderDataTableFromExcel(new MemoryStream(r.Body), "Doctors", 0).Rows[0]["Name"]);

        r = this.m_Browser.Get("Test/Probe/Probe.aspx", p =>
        {
            DataSet ds = new DataSet();
            ds.Tables.Add("A").Columns.Add("X");
            ds.Tables.Add("B").Columns.Add("Y");
            ds.Tables["B"].Rows.Add("y1");
            // A DataSet export adds .xls to a bare name and writes one sheet per table, so sheet
            // index 1 holds table B.
            ProjBasePage.ExportExcel("two", ds);
            p.Response.End();
            return "";
        });
        Assert.Contains("attachment; filename=\"two.xls\"", r.Headers);
        Assert.Equal("y1", ProjBasePage.RenderDataTableFromExcel(new MemoryStream(r.Body), 1, 0).Rows[0]["Y"]);
    }

    [Fact]
    public void Word_export_fills_the_template()
    {
        Reply r = this.m_Browser.Get("Test/Probe/Probe.aspx", p =>
        {
            // Each dictionary key is replaced in the template text. With the Word stub, the saved
            // .doc is that text, so the body equals the filled template.
            ProjBasePage.ExportWord("letter.xml", new Dictionary<string, string> { { "{name}", "Ming" }, { "{visit}", "T100" }, { "{date}", "2026/01/02" } }, p, p);
            p.Response.End();
            return "";
        });
        Assert.Contains("attachment; filename=\"letter.doc\"", r.Headers);
        Assert.Equal("<doc>Dear Ming, T100 on 2026/01/02.</doc>\n", r.Text);
        // Only the template and the report remain in rpt, so the export leaves no working file
        // behind.
        Assert.Equal(new[] { "letter.xml", "report.rpt" }, Array.ConvertAll(Directory.GetFiles(SiteFixture.SitePath + "/Test/Probe/rpt"), Path.GetFileName));

        // A missing template produces an alert naming the file instead of a download.
        r = this.m_Browser.Get("Test/Probe/Probe.aspx", p => { ProjBasePage.ExportWord("missing.xml", null, p, p); return ""; });
        Assert.Contains("newAlert('", r.Text);
        Assert.Contains("missing.xml", r.Text);
    }

    [Fact]
    public void Crystal_export_in_each_mode()
    {
        // Every mode sends the PDF, but only attach marks it as an attachment; blank and blockUI
        // send it inline. The PDF must carry the Title parameter and the table's data.
        foreach (string mode in new[] { "attach", "blank", "blockUI" })
        {
            Reply r = this.m_Browser.Get("Test/Probe/Probe.aspx?mode=" + mode, p =>
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("Name");
                dt.Rows.Add("Chen");
                p.ExportCrystalReport("report.rpt", "summary.pdf", dt, new Dictionary<string, string> { { "Title", "Monthly" } }, p.Request.QueryString["mode"], p, p);
                p.Response.End();
                return "";
            });
            Assert.Contains((mode == "attach" ? "attachment" : "inline") + "; filename=\"summary.pdf\"", r.Headers);
            Assert.StartsWith("%PDF-", r.Text);
            Assert.Contains("(Title = Monthly)", r.Text);
            Assert.Contains("(Chen)", r.Text);
        }

        // A missing report is reported by mode: attach raises an alert, while blank writes a
        // full-size HTML table naming the report.
        Reply attach = this.m_Browser.Get("Test/Probe/Probe.aspx", p => { p.ExportCrystalReport("none.rpt", "x", null, null, "attach", p, p); return ""; });
        Assert.Contains("newAlert('Load report failed", attach.Text);
        Reply blank = this.m_Browser.Get("Test/Probe/Probe.aspx", p => { p.ExportCrystalReport("none.rpt", "x", null, null, "blank", p, p); return ""; });
        Assert.StartsWith("<table style='width:100%;height:100%;", blank.Text);
        Assert.Contains("none.rpt", blank.Text);
    }

    [Fact]
    public void Pdf_exports_end_at_the_licence_refusal()
    {
        // The log is deleted first so the final check can only find this request's entry.
        File.Delete(SiteFixture.ErrorLog);
        Reply r = this.m_Browser.Get("Test/Probe/Probe.aspx", p =>
        {
            // There is no Response.End here, so the alerts land in the page text. A non-http URL
            // gets the first alert, and an http URL reaches the PDF library and stops at its
            // licence check. ExportHtmlPdf takes markup encoded with @lt;/@gt; and logs its
            // failure, GetHtmlPdfContent gives null, and no file header is sent.
            ProjBasePage.ExportUrlPdf("a.pdf", "ftp://nowhere/a", p, p);
            ProjBasePage.ExportUrlPdf("a.pdf", "http://127.0.0.1/App/index.aspx", p, p);
            ProjBasePage.ExportHtmlPdf("b.pdf", "@lt;p@gt;x@lt;/p@gt;", ProjBasePage.docOrientation.Horizontal, 10, p, p);
            return (ProjBasePage.GetHtmlPdfContent("<p>x</p>", ProjBasePage.docOrientation.Vertical, 10, p) == null).ToString();
        });
        Assert.Equal("True", r.Job);
        Assert.Contains("newAlert('網址請加http');", r.Text);
        Assert.Contains("newAlert('EO.Pdf license key is invalid.');", r.Text);
        Assert.DoesNotContain("Content-Disposition", r.Headers);
        Assert.Contains("ExportHtmlPdf", File.ReadAllText(SiteFixture.ErrorLog));
    }
}
