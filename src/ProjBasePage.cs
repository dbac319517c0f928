/*
 * Serves as the shared base for the site's Web Forms pages: it gates each page on the user's group
 * authority, loads the page's program record, logs the visit, and builds the client bootstrap
 * script in the page head. The constructor reads the program id from ProgramAttribute. OnInit then
 * uses the lazily created Ap_SqlDB to check SYS_PGMGRP, read SYS_PGM and write SYS_LOG, ending the
 * response with an error region on denial or query failure. OnLoad turns off caching and inserts
 * one script block that registers styles, scripts, project settings, localized JSON and the theme
 * list through a client RegistScript function. The remaining members are helpers for request
 * values, encryption, client scripts, and export to Excel, Word and PDF.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.Web.Caching;
using System.Security.Principal;
using System.Data.SqlClient;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;

/// <summary>
/// Derived pages get the authority check, program lookup and visit logging only when they carry a
/// ProgramAttribute. With no program id, OnInit does no database work at all.
/// </summary>
public abstract class ProjBasePage : System.Web.UI.Page
{
    /// <summary>
    /// Filled by the constructor from ProgramAttribute. When null or empty, every query in OnInit
    /// is skipped.
    /// </summary>
    public string Ap_ProgramId { get; set; }

    /// <summary>
    /// Filled from SYS_PGM.PGM_NAME in OnInit and copied into the page Title. It stays null when no
    /// SYS_PGM row matches.
    /// </summary>
    public string Ap_ProgramName { get; set; }

    /// <summary>
    /// Filled from SYS_PGM.PGM_URL in OnInit, after ProjSettings.ResoveURL has been applied to it.
    /// </summary>
    public string Ap_ProgramUrl { get; set; }

    /// <summary>
    /// Chooses between AES with ProjSettings.SystemEncryptkey and plain URL encoding in UrlEncode,
    /// UrlDecode and GetQueryString with urldecode set.
    /// </summary>
    protected bool EnableEncryption { get; set; }

    protected bool EnableCSS { get; set; }

    /// <summary>
    /// When true, OnLoad registers the submit-time HTML escape and the load-time unescape for text,
    /// hidden and textarea fields.
    /// </summary>
    protected bool EnableClientHtmlEncode { get; set; }

    //
    public ProjBasePage()
    {
        // All three switches start out true. A derived constructor body runs after this one, so it
        // can turn any of them off before OnLoad reads them.
        this.EnableClientHtmlEncode = true;
        this.EnableEncryption = true;
        this.EnableCSS = true;

        // Inherited attributes are included. If more than one ProgramAttribute comes back, the
        // loop keeps the last one it assigns.
        foreach (ProgramAttribute idAttr in this.GetType().GetCustomAttributes(typeof(ProgramAttribute), true))
        {
            this.Ap_ProgramId = idAttr.ProgramId;
        }
    }

    #region DB
    /// <summary>
    /// Backing field for Ap_SqlDB. The OnInit error paths read m_SqlDB.Exception directly, which
    /// works because Ap_SqlDB has already created the object by that point.
    /// </summary>
    private BaseClass.Data.DB m_SqlDB;
    //
    public BaseClass.Data.DB Ap_SqlDB
    {
        // The DB object is created on first access with ProjSettings.SystemID and kept for the
        // rest of the request. Its Error event is wired to WriteErrorLog, so database failures are
        // logged without each caller doing it.
        get
        {
            if (this.m_SqlDB == null)
            {

                this.m_SqlDB = BaseClass.Data.DB.CreateDB(ProjSettings.SystemID);
                this.m_SqlDB.Error += new BaseClass.Data.DB.ErrorEventHandler(Ap_SqlDB_Error);
            }
            return m_SqlDB;
        }
    }

    /// <summary>
    /// Forwards the exception carried by a DB Error event to the project error log.
    /// </summary>
    void Ap_SqlDB_Error(object sender, BaseClass.Data.DBEventArgs e)
    {
        this.WriteErrorLog(e.Exception);
    }
    #endregion
    //
    protected override void OnPreInit(EventArgs e)
    {
        base.OnPreInit(e);
    }
    /// <summary>
    /// base.OnInit runs first, then the authority check, then the program lookup and visit log. A
    /// denial or query failure ends the response before the later steps run.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);

        DataTable dt = null;
        if (!string.IsNullOrEmpty(this.Ap_ProgramId))
        {
            // IsCheckLogin is true unless a derived page overrides it. Overriding it to false
            // skips only the group check; the name lookup and visit logging still run.
            if (this.IsCheckLogin)
            {
                //須包PG_PGMID的值，授權群組改為in多群組權限模式
                string sql = @"
                select 
                PG_PGMID,PG_GRPID 
                from SYS_PGMGRP
                where PG_SYSTYPE = ?
                and PG_PGMID = ?
                and PG_GRPID in (%group%)
                ";
                // The ? markers are positional, so parameters must be added in the order the
                // markers appear: system type first, then program id.
                BaseClass.Data.DBParams ndbp = new BaseClass.Data.DBParams();
                ndbp.Add(new BaseClass.Data.DBParam("@PG_SYSTYPE", UserInfo.GetCurrent().login_SysType));
                ndbp.Add(new BaseClass.Data.DBParam("@PG_PGMID", this.Ap_ProgramId));
                // The %group% token is replaced with the text of login_Authority. When that is
                // null it becomes '' instead, which keeps the in clause valid and matches only an
                // empty group id. GetDataTable returns false on failure, which leads to the
                // database error branch.
                if (this.Ap_SqlDB.GetDataTable(ref dt, sql.Replace("%group%", UserInfo.GetCurrent().login_Authority == null ? "''" : UserInfo.GetCurrent().login_Authority), ndbp.ToArray()))
                {
                    // Zero rows means none of the user's groups is granted this program. The
                    // response is replaced with an access-denied region and ended.
                    if (dt.Rows.Count == 0)
                    {
                        Response.Clear();
                        Response.Write(this.MakeAnErrorRegion(@"{l10n_Common.accessDeny}", ""));
                        // Response.End stops the request here; the return only leaves OnInit.
                        Response.End();
                        return;
                    }
                }
                else
                {
                    Response.Clear();
                    // The error region shows the localized database error key together with the
                    // exception message held by the DB object.
                    Response.Write(this.MakeAnErrorRegion(@"{l10n_Common.dbError}", m_SqlDB.Exception.Message));
                    Response.End();
                    return;
                }
            }

            // This query runs even when IsCheckLogin is false, because it only needs the program
            // id.
            string sql2 = "";
            sql2 += " select ";
            sql2 += " PGM_NAME,PGM_URL ";
            sql2 += " from SYS_PGM";
            sql2 += " where PGM_ID = ?";
            BaseClass.Data.DBParams ndbp2 = new BaseClass.Data.DBParams();
            ndbp2.Add(new BaseClass.Data.DBParam("@PGM_ID", this.Ap_ProgramId));
            if (this.Ap_SqlDB.GetDataTable(ref dt, sql2, ndbp2.ToArray()))
            {
                // When no SYS_PGM row matches, the program name, URL and title keep their earlier
                // values, and visit logging below still runs.
                if (dt.Rows.Count > 0)
                {
                    this.Ap_ProgramName = dt.Rows[0]["PGM_NAME"].ToString().Trim();
                    this.Ap_ProgramUrl = ProjSettings.ResoveURL(dt.Rows[0]["PGM_URL"].ToString().Trim());
                    this.Title = this.Ap_ProgramName;
                }
                // Each visit of a signed-in user is logged; UserInfo.WriteLog and DoStatistics fold these rows.
                // The user's open row ends as the new one starts, so each user keeps one open row.
                if (UserInfo.IsLogin)
                {
                    // Five parameters fill the five ? markers across both statements, in order.
                    // System type and user id serve the update; system type, user id and program
                    // id serve the insert. That is why the first pair is added twice.
                    BaseClass.Data.DBParams ndbp3 = new BaseClass.Data.DBParams();
                    ndbp3.Add(new BaseClass.Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
                    ndbp3.Add(new BaseClass.Data.DBParam("@LOG_USERID", UserInfo.GetCurrent().login_UserId));
                    ndbp3.Add(new BaseClass.Data.DBParam("@LOG_SYSTYPE", ProjSettings.SystemKind));
                    ndbp3.Add(new BaseClass.Data.DBParam("@LOG_USERID", UserInfo.GetCurrent().login_UserId));
                    ndbp3.Add(new BaseClass.Data.DBParam("@LOG_VISITPAGENO", this.Ap_ProgramId));
                    this.Ap_SqlDB.ExecuteSQL(" update SYS_LOG set LOG_END=getdate() where LOG_SYSTYPE=? and LOG_USERID=? and LOG_END is null;"
                        + " insert into SYS_LOG (LOG_SYSTYPE, LOG_USERID, LOG_START, LOG_END, LOG_VISITPAGENO) values (?, ?, getdate(), null, ?)", ndbp3.ToArray(), true);
                }
            }
            else
            {
                // A failed name query also ends the response. No return follows because nothing
                // comes after it in OnInit.
                Response.Clear();
                Response.Write(this.MakeAnErrorRegion(@"{l10n_Common.dbError}", m_SqlDB.Exception.Message));
                Response.End();
            }
        }

    }
    //
    protected override void OnLoad(EventArgs e)
    {
        //set no cache
        int i = (this.Header.Controls.Count > 0) ? 1 : 0;
        // The index i puts the expires meta right after the first header control when there is
        // one, otherwise at the top. For example, a head that already holds a title gets the meta
        // at 1 and the bootstrap script at 2.
        HtmlMeta hm = new HtmlMeta();
        hm.HttpEquiv = "expires";
        hm.Content = "0";
        this.Header.Controls.AddAt(i, hm);

        // Server caching, client caching and storage are all switched off, and the expiry is set
        // in the past, so every visit fetches the page again.
        Response.Cache.SetNoServerCaching();
        Response.Cache.SetCacheability(HttpCacheability.NoCache);
        Response.Cache.SetNoStore();
        Response.Cache.SetExpires(new DateTime(1900, 1, 1));



        // Everything below is collected as calls to the client RegistScript function. RegistFunc
        // must therefore run first, because the JavaScript it emits defines that function for
        // every later line.
        StringBuilder sb = new StringBuilder();
        this.RegistFunc(ref sb);
        this.RegistStyle("Css/reset.css", ref sb);
        // The theme folder comes from GetThemeName. The ".min" variant of the stylesheet is chosen
        // when ClientDebugMode is true, and the plain one otherwise.
        this.RegistStyle("Css/JQueryUI/" + this.GetThemeName() + "/jquery-ui-official.custom" + (ProjSettings.ClientDebugMode == true ? ".min" : "") + ".css", ref sb);
        this.RegistStyle("Css/Import.css", ref sb);
        // A stylesheet with the same name as the page, such as Order.css next to Order.aspx, is
        // included only when that file exists on disk.
        if (File.Exists(this.Request.PhysicalPath.Replace(".aspx", ".css")))
        {
            this.RegistStyle(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", "").Replace(".aspx", ".css"), ref sb);
        }
        // Outside debug mode, one bundled script is served through the js.axd handler. In debug
        // mode, each library file is registered on its own, with jQuery core first and the plugins
        // after it.
        if (ProjSettings.ClientDebugMode == false)
        {
            this.RegistScript("Scripts/js.axd?path=script.js", ref sb);
            if (File.Exists(this.Request.PhysicalPath.Replace(".aspx", ".js")))
            {
                // Page name example: FilePath "/App/Order-Edit.aspx" gives "Order-Edit". The
                // directory part and the trailing ".aspx" are removed. Only that file name is
                // swapped for the js.axd handler path, so the folder is kept.
                string pageName = Regex.Replace(this.Request.FilePath, @"(.*\/)|(\.aspx$)", string.Empty);
                // Traced: an app-relative path of "~/App/Order-Edit.aspx" becomes
                // "App/js.axd?path=Order-Edit.js".
                this.RegistScript(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", "").Replace(pageName + ".aspx", "js.axd?path=" + pageName + ".js"), ref sb);
            }
        }
        else
        {
            this.RegistScript("Scripts/jquery-core.min.js", ref sb);
            this.RegistScript("Scripts/jquery-ui.min.js", ref sb);
            this.RegistScript("Scripts/jquery.history.js", ref sb);
            this.RegistScript("Scripts/jquery.ui.timepicker.js", ref sb);
            this.RegistScript("Scripts/jquery.ui.datepicker.l10n.js", ref sb);
            this.RegistScript("Scripts/jquery.ui.timepicker.l10n.js", ref sb);
            this.RegistScript("Scripts/jquery.ui.pagination.js", ref sb);
            this.RegistScript("Scripts/jquery.cookie.js", ref sb);
            this.RegistScript("Scripts/jquery.noty.js", ref sb);
            this.RegistScript("Scripts/jquery.validate.js", ref sb);
            this.RegistScript("Scripts/jquery.ui.custom.js", ref sb);
            if (File.Exists(this.Request.PhysicalPath.Replace(".aspx", ".js")))
            {
                // In debug mode, the page's own script is loaded directly as a .js file next to
                // the .aspx, instead of through js.axd.
                this.RegistScript(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", "").Replace(".aspx", ".js"), ref sb);
            }
        }
        // The project object and addLoadEvent are defined here. The decode script registered next
        // is appended to the end of the header, while this bootstrap block is inserted at i+1
        // below, so the bootstrap still comes before it in the head.
        this.SetDocReadyScript(ref sb);
        this.RegisterClientHtmlEncodeAndDecode();
        // Four localization tables are published: Language from the Localize root, then Common and
        // Menu from the current language folder. The empty type selects the page's own
        // l10n_<page>.json.
        this.SetLocalizedJSON(@"Language", ref sb);
        this.SetLocalizedJSON(@"Common", ref sb);
        this.SetLocalizedJSON(@"Menu", ref sb);
        this.SetLocalizedJSON(@"", ref sb);
        this.SetThemeJSON(ref sb);
        // The whole bootstrap goes in as one inline script placed right after the expires meta.
        this.Page.Header.Controls.AddAt(i + 1, new LiteralControl("<script>\n" + sb.ToString() + "<" + ("/") + "script>"));

        // base.OnLoad raises the page's Load event after the head is built, so a derived page's
        // Load handlers can add more header scripts on top of it.
        base.OnLoad(e);
    }
    /// <summary>
    /// Emits the client RegistScript(id, html) function, defined only once. It does nothing when an
    /// element with that id already exists, so each resource is added at most once per document.
    /// With jQuery loaded, it places scripts after the last head script that has a src, and links
    /// after the last link. Without jQuery, it falls back to document.write. It also loads json2.js
    /// when the browser has no JSON object.
    /// </summary>
    private void RegistFunc(ref StringBuilder sb)
    {
        sb.AppendLine("if(typeof RegistScript !== 'function'){");
        sb.AppendLine("    function RegistScript(id,html){");
        sb.AppendLine("        if(document.getElementById(id)===null){");
        sb.AppendLine("            if(window.jQuery){");
        sb.AppendLine("                if(html.indexOf('script')>-1){");
        sb.AppendLine("                     if($('head>script[src]').length>0){$('head>script[src]:last').after(html);}");
        sb.AppendLine("                     else{$('head').append(html);}");
        sb.AppendLine("                }");
        sb.AppendLine("                else{");
        sb.AppendLine("                     if($('head>link').length>0){$('head>link:last').after(html);}");
        sb.AppendLine("                     else{$('head').append(html);}");
        sb.AppendLine("                }");
        sb.AppendLine("            }else{");
        sb.AppendLine("                document.write(html);");
        sb.AppendLine("            }");
        sb.AppendLine("        }");
        sb.AppendLine("    };");
        sb.AppendLine("}");
        sb.AppendLine("if(typeof JSON === 'undefined'){");
        sb.AppendLine("     var s = document.createElement('script');");
        sb.AppendLine("     s.src = '" + ProjSettings.ResoveURL("Scripts/json2.js") + "';");
        sb.AppendLine("     document.getElementsByTagName('head')[0].appendChild(s);");
        sb.AppendLine("}");
    }
    /// <summary>
    /// The element id is the file name with its directory, dashes, dots and css extension removed.
    /// CSS_ is prefixed when the path contains the page name stripped the same way. For example, on
    /// /App/Order.aspx, "App/Order.css" gets the id CSS_Order and "Css/reset.css" gets reset. The
    /// prefix keeps the page's style id apart from its script id.
    /// </summary>
    private void RegistStyle(string sFileName, ref StringBuilder sb)
    {
        string pageName = Regex.Replace(this.Request.FilePath, @"(.*\/)|(-)|(\.)|(aspx$)", string.Empty);
        string name = ((sFileName.Contains(pageName) == true) ? "CSS_" : "") + Regex.Replace(sFileName, @"(.*\/)|(-)|(\.)|(css$)|(css\.axd\?name\=)", string.Empty);
        string link = "<link rel='stylesheet' href='" + ProjSettings.ResoveURL(sFileName) + "' id='" + name + "'/>";
        sb.AppendLine("RegistScript(\"" + name + "\",\"" + link + "\");");
    }
    /// <summary>
    /// Ids are built as in RegistStyle, but with a JS_ prefix, and the js extension and js.axd
    /// query prefix are also removed. For example, "Scripts/js.axd?path=script.js" gets the id
    /// script. The closing tag is written as &lt;\/script&gt; because this markup sits inside a
    /// JavaScript string within a script element, and a literal end tag would close that element
    /// early.
    /// </summary>
    private void RegistScript(string sFileName, ref StringBuilder sb)
    {
        string pageName = Regex.Replace(this.Request.FilePath, @"(.*\/)|(-)|(\.)|(aspx$)", string.Empty);
        string name = ((sFileName.Contains(pageName) == true) ? "JS_" : "") + Regex.Replace(sFileName, @"(.*\/)|(-)|(\.)|(js$)|(js\.axd\?path\=)", string.Empty);
        string link = "<script src='" + ProjSettings.ResoveURL(sFileName) + "' id='" + name + "'><\\/script>";
        sb.AppendLine("RegistScript(\"" + name + "\",\"" + link + "\");");
    }
    /// <summary>
    /// Publishes the project settings object (debug flag, timeout, theme, language) and defines
    /// addLoadEvent. addLoadEvent chains window.onload handlers so that every registered function
    /// runs after the ones registered before it. The doubled backslash n puts an escaped newline
    /// into the JavaScript string.
    /// </summary>
    private void SetDocReadyScript(ref StringBuilder sb)
    {
        /*set project*/
        StringBuilder sScript = new StringBuilder(512);
        sScript.Append("var project={};");
        sScript.Append("project.debug=" + (ProjSettings.ClientDebugMode == true ? "true" : "false") + ";");
        // TimeOut is written as is. SetDefaultTimeOut treats the same setting as minutes.
        sScript.Append("project.timeout=" + ProjSettings.TimeOut + ";");
        sScript.Append("project.currentTheme='" + this.GetThemeName() + "';");
        sScript.Append("project.currentLang='" + this.GetLangName() + "';\\n");

        /*add default event*/
        sScript.Append("function addLoadEvent(func) {\\n");
        sScript.Append("    var oldfunc = window.onload;\\n");
        sScript.Append("    if (typeof window.onload !== 'function') {\\n");
        sScript.Append("        window.onload = func;\\n");
        sScript.Append("    } else {\\n");
        sScript.Append("        window.onload = function() {\\n");
        sScript.Append("            oldfunc();\\n");
        sScript.Append("            func();\\n");
        sScript.Append("        }\\n");
        sScript.Append("    }\\n");
        sScript.Append("};\\n");

        /*output*/
        string link = "<script id='SetDocReadyScript'>\\n" + sScript.ToString() + "<\\/script>";
        sb.AppendLine("RegistScript(\"SetDocReadyScript\",\"" + link + "\");");
    }
    /// <summary>
    /// The theme cookie is used only when it is non-empty, has no invalid file-name characters, is
    /// not . or .., equals its own file name, and names an existing folder under Css\JQueryUI.
    /// Otherwise the configured JQueryTheme applies. Both stylesheet URLs and folder paths are
    /// built from the result.
    /// </summary>
    private string GetThemeName()
    {
        HttpCookie cookie = Request.Cookies["theme"];
        if (cookie != null)
        {
            string theme = cookie.Value;
            if (!string.IsNullOrEmpty(theme) && theme.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && theme != "." && theme != ".."
                && theme == Path.GetFileName(theme) && Directory.Exists(Request.PhysicalApplicationPath + @"Css\JQueryUI\" + theme))
            {
                return theme;
            }
        }
        return ProjSettings.JQueryTheme;
    }
    /// <summary>
    /// The language cookie is accepted only when CultureInfo resolves it to a culture with the same
    /// name, ignoring case. The cookie text itself is returned, so "zh-tw" comes back in lower
    /// case. An unknown name throws CultureNotFoundException, which is caught, and the current UI
    /// culture name is used instead. An empty value resolves to the invariant culture, whose name
    /// is also empty, so it is returned as is.
    /// </summary>
    private string GetLangName()
    {
        HttpCookie cookie = Request.Cookies["lang"];
        if (cookie != null)
        {
            string lang = cookie.Value;
            if (lang != null && lang.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                try
                {
                    System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.GetCultureInfo(lang);
                    if (string.Equals(ci.Name, lang, StringComparison.OrdinalIgnoreCase))
                    {
                        return lang;
                    }
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                }
            }
        }
        return System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
    }
    /// <summary>
    /// Reads Localize\&lt;lang&gt;\l10n_&lt;type&gt;.json; Language is read from the Localize root
    /// instead. When the file is absent, nothing is emitted. For example, on /App/Order-Edit.aspx
    /// the empty type reads l10n_OrderEdit.json and publishes project.l10n_orderedit.
    /// </summary>
    private void SetLocalizedJSON(string type, ref StringBuilder sb)
    {
        string nowLang = this.GetLangName();
        string basePath = Request.PhysicalApplicationPath + @"Localize\" + nowLang + @"\";

        string pageName = @"l10n_" + (type == "" ? Regex.Replace(this.Request.FilePath, @"(.*\/)|(-)|(\.)|(aspx$)", string.Empty) : type);
        string jsFile = basePath + pageName + ".json";
        if (type == @"Language")
        {
            jsFile = Request.PhysicalApplicationPath + @"Localize\" + pageName + ".json";
        }

        if (File.Exists(jsFile))
        {
            StreamReader fr = new StreamReader(jsFile);
            string json = Regex.Replace(fr.ReadToEnd(), @"(\/\/.*\r\n)|(\/\*.*\*\/)|(\r\n)", string.Empty).Replace(@"""", @"'").Trim();
            fr.Close();

            string link = "<script id='" + pageName + "'>project." + pageName.ToLower() + "=" + (json == "" ? "{}" : json) + ";<\\/script>";
            sb.AppendLine("RegistScript(\"" + pageName + "\",\"" + link + "\");");
        }
    }
    /// <summary>
    /// Each subfolder name under Css\JQueryUI becomes both key and value. For example, folders a
    /// and b give project.JQueryUI={'a':'a','b':'b'}.
    /// </summary>
    private void SetThemeJSON(ref StringBuilder sb)
    {
        /*Css/themes*/
        string[] files = Directory.GetDirectories(Request.PhysicalApplicationPath + @"Css\JQueryUI");
        for (int i = 0; i < files.Length; i++)
        {
            string f = "'" + Path.GetFileName(files[i]) + "'";
            files[i] = f + ":" + f;
        }
        string link = "<script id='JQueryUI'>project.JQueryUI={" + string.Join(",", files) + "};<\\/script>";
        sb.AppendLine("RegistScript(\"JQueryUI\",\"" + link + "\");");
    }
    /// <summary>
    /// Builds a self-contained error response for use after Response.Clear. It carries a minimal
    /// script set, the Common strings, a hidden error div, and a script that removes itself after
    /// running. When the browser's path equals this request's path, the response is the page being
    /// viewed, so the top window goes to LoginUrl. Otherwise the markup was loaded into another
    /// page, and the div is shown there. LoginUrl throws when no login URL is configured.
    /// </summary>
    private string MakeAnErrorRegion(string sL10N, string sError)
    {
        StringBuilder sb = new StringBuilder();
        this.RegistFunc(ref sb);
        if (ProjSettings.ClientDebugMode == false)
        {
            this.RegistScript("Scripts/js.axd?path=script.js", ref sb);
        }
        else
        {
            this.RegistScript("Scripts/jquery-core.min.js", ref sb);
            this.RegistScript("Scripts/jquery-ui.min.js", ref sb);
            this.RegistScript("Scripts/jquery.ui.custom.js", ref sb);
        }
        this.SetDocReadyScript(ref sb);
        this.SetLocalizedJSON(@"Common", ref sb);

        string s = "";
        s += "<script>\n" + sb.ToString() + "<" + ("/") + "script>";
        s += "<div class='divErrorRegion' style='display:none'><span l10n='" + sL10N + "'></span>" + sError + "</div>";
        s += @"<script id='scriptErrorRegion'>";
        s += @"if(document.location.pathname==='" + HttpContext.Current.Request.Url.LocalPath + "'){window.open('" + this.LoginUrl + "','_top');}";
        s += @"else{$('.divErrorRegion').setPage().show();}";
        s += @"$('#scriptErrorRegion').remove();";
        s += "<" + ("/") + "script>";
        return s;
    }


    //
    protected override void OnSaveStateComplete(EventArgs e)
    {
        base.OnSaveStateComplete(e);
    }
    //
    protected override void OnError(EventArgs e)
    {
        base.OnError(e);
        WriteErrorLog(Server.GetLastError());
    }
    //
    public void WriteErrorLog(Exception ex)
    {
        ProjSettings.WriteErrorLog(ex);
    }
    //


    protected virtual bool IsCheckLogin
    {
        get { return true; }
    }
    /// <summary>
    /// 登入網址
    /// </summary>
    public virtual string LoginUrl
    {
        get
        {
            string loginUrl = ProjSettings.LoginUrl;
            if (string.IsNullOrEmpty(loginUrl))
            {
                throw new Exception("web.config 尚未設定登入頁面網址 [Web_LoginUrl] 參數");
            }
            return ProjSettings.ResoveURL(loginUrl.Replace("~/", ""), this.Page);
        }
    }
    /// <summary>
    /// 登出網址
    /// </summary>
    public virtual string LogoutUrl
    {
        get
        {
            string logoutUrl = ProjSettings.LogoutUrl;
            if (string.IsNullOrEmpty(logoutUrl))
            {
                throw new Exception("web.config 尚未設定登入頁面網址 [Web_LogoutUrl] 參數");
            }
            return ProjSettings.ResoveURL(logoutUrl.Replace("~/", ""), this.Page);
        }
    }
    /// <summary>
    /// 錯誤網址
    /// </summary>
    public virtual string ErrorUrl
    {
        get
        {
            string errorUrl = ProjSettings.ErrorUrl;
            if (string.IsNullOrEmpty(errorUrl))
            {
                throw new Exception("web.config 尚未設定錯誤頁面網址 [Web_ErrorUrl] 參數");
            }
            return ProjSettings.ResoveURL(errorUrl.Replace("~/", ""), this.Page);
        }
    }
    /// <summary>
    /// 頁面檔名
    /// </summary>
    public virtual string GetPageFileName()
    {
        return System.IO.Path.GetFileName(this.Context.Request.Path);
    }
    /// <summary>
    /// 頁面網址
    /// </summary>
    public virtual string GetPageUrl()
    {
        return this.Context.Request.Url.OriginalString;
    }
    /// <summary>
    /// 檢查一天時間
    /// </summary>
    /// <param name="Time"></param>
    public static bool ChkTimePermission(string Time)
    {
        bool blnOk = false;
        DateTime result;

        if (DateTime.TryParseExact(Time, "MMddHHmm", new System.Globalization.CultureInfo("zh-TW"), System.Globalization.DateTimeStyles.None, out result))
        {
            DateTime Today = DateTime.Now;
            int InValue = (int)new TimeSpan(result.Ticks - Today.Ticks).TotalMinutes;
            if (InValue >= -5 && InValue <= 5) blnOk = true;
        }

        return blnOk;
    }
    /// <summary>
    /// 檢查程式權限
    /// </summary>
    /// <param name="ProgramId"></param>
    /// <param name="IDorGroup"></param>
    public static bool ChkAuthority(string ProgramId, string IDorGroup)
    {
        //按鈕層級的權限,檢查客戶端的Authority

        BaseClass.Data.DB db = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));

        string sql = "";
        sql += " select ";
        sql += " count(PG_PGMID) ";
        sql += " from SYS_PGMGRP";
        sql += " where PG_SYSTYPE = ?";
        sql += " and PG_PGMID = ?";
        sql += " and PG_GRPID =? ";

        BaseClass.Data.DBParams dbParams = new BaseClass.Data.DBParams();
        dbParams.Add(new BaseClass.Data.DBParam("@PG_SYSTYPE", ProjSettings.SystemKind));
        dbParams.Add(new BaseClass.Data.DBParam("@PG_PGMID", ProgramId));
        dbParams.Add(new BaseClass.Data.DBParam("@PG_GRPID", IDorGroup));

        int iRecords = db.QueryFld<int>(sql, dbParams.ToArray(), 0);
        if (iRecords > 0) return true;
        return false;
    }
    //
    //<function_note>取得登入帳號授權的群組編號</function_note>
    public static string GetAuthorityQueryString(string sOnlyID)
    {
        string sReturn = "";
        string sessionName = "AuthorityQueryString" + sOnlyID;
        if (BaseClass.Convert.NullToEmpty(HttpContext.Current.Session[sessionName]) == "")
        {
            List<string> lst = new List<string>();
            DataTable dt = new DataTable();
            BaseClass.Data.DB ndb;
            BaseClass.Data.DBParams ndbp;
            string nsql;
            // An empty id means the signed-in user. The cache key was built before the id is
            // filled in, so this case is stored under the bare AuthorityQueryString key.
            if (sOnlyID == "")
            {
                sOnlyID = UserInfo.GetCurrent().login_UserId;
                lst.Add(sOnlyID);
                lst.Add(UserInfo.GetCurrent().login_Group);

                ndb = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                nsql = "";
                nsql += " select ";
                nsql += " GU_GRPID";
                nsql += " from SYS_GRPUSER A";
                nsql += " join SYS_GRP B ";
                nsql += " on A.GU_SYSTYPE=B.GRP_SYSTYPE ";
                nsql += " and A.GU_GRPID=B.GRP_ID";
                // Type 0 groups always apply. Type 1 groups apply only inside their date window. A
                // null start date counts as 0, so it is always on or before today, and a null or 0
                // end date leaves the window open. Today's value comes from
                // BaseClass.Date.GetCurrentRocDate.
                nsql += " and (GRP_TYPE=0 or (GRP_TYPE=1 and isnull(GRP_STARTDATE,0)<= ? and (isnull(GRP_ENDDATE,0)=0 or GRP_ENDDATE>=?)))";
                nsql += " where GU_SYSTYPE = ?";
                nsql += " and GU_USERID = ?";
                ndbp = new BaseClass.Data.DBParams();
                ndbp.Add(new BaseClass.Data.DBParam("@GRP_STARTDATE", BaseClass.Date.GetCurrentRocDate()));
                ndbp.Add(new BaseClass.Data.DBParam("@GRP_ENDDATE", BaseClass.Date.GetCurrentRocDate()));
                ndbp.Add(new BaseClass.Data.DBParam("@GU_SYSTYPE", ProjSettings.SystemKind));
                ndbp.Add(new BaseClass.Data.DBParam("@GU_USERID", sOnlyID));
                if (ndb.Query(ref dt, nsql, ndbp.ToArray()))
                {
                    foreach (DataRow ndr in dt.Rows)
                    {
                        lst.Add(ndr["GU_GRPID"].ToString());
                    }
                }
            }
            else
            {
                // For another user, the list holds that id, the UB_GROUP attribute, and every
                // SYS_GRPUSER group. No system-type or date filter is applied here.
                lst.Add(sOnlyID);
                lst.Add(UserInfo.GetUserAttr(sOnlyID, "UB_GROUP"));
   
                ndb = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
                nsql = "";
                nsql += " select ";
                nsql += " GU_GRPID";
                nsql += " from SYS_GRPUSER ";
                nsql += " where GU_USERID = ?";
                ndbp = new BaseClass.Data.DBParams();
                ndbp.Add(new BaseClass.Data.DBParam("@GU_USERID", sOnlyID));
                if (ndb.Query(ref dt, nsql, ndbp.ToArray()))
                {
                    foreach (DataRow ndr in dt.Rows)
                    {
                        lst.Add(ndr["GU_GRPID"].ToString());
                    }
                }
            }
            sReturn = "'" + string.Join("','", lst.ToArray()) + "'";
            HttpContext.Current.Session[sessionName] = sReturn;
        }
        else
        {
            sReturn = (string)HttpContext.Current.Session[sessionName];
        }
        return sReturn;
    }
    //
    //<infkey_note>取得其他功能網證擷取(舊有程式使用)
    public string GetOtherProgramUrl(string ProgramId)
    {
        string vsql = "";
        vsql += " select ";
        vsql += " PGM_URL ";
        vsql += " from SYS_PGM";
        vsql += " where PGM_ID = ?";
        BaseClass.Data.DBParams dbParams = new BaseClass.Data.DBParams();
        dbParams.Add(new BaseClass.Data.DBParam("@PGM_ID", ProgramId));
        string sUrlOut = ProjSettings.ResoveURL(Ap_SqlDB.QueryFld<string>(vsql, dbParams.ToArray(), ""), this.Page);
        return sUrlOut;
    }


    #region 客戶端權限常用
    //取得解密程式
    protected string GetEncryptKey()
    {
        return ProjSettings.SystemEncryptkey;
    }
    //
    //<infkey_note>返回UI日期格式yyyy-MM-dd</infkey_note>
    public DateTime GetSysDate()
    {
        return DateTime.Now.Date;
    }
    //
    //<infkey_note>返回UI日期格式yyyy-MM-dd hh24:mi:ss</infkey_note>
    public DateTime GetSysDateTime()
    {
        return DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
    }
    //
    //<infkey_note>返回格式yyyy/MM/dd hh:mi:ss</infkey_note> 
    public string GetSysDateTimeString()
    {
        return BaseClass.Convert.ConvDateTimeString(System.DateTime.Now);
    }
    #endregion



    //
    //<convert_note>取得AppSettings值</convert_note>
    public string GetAppSetting(string key)
    {
        return GetAppSetting(key, "");
    }
    //
    public string GetAppSetting(string key, string defaultValue)
    {
        string value = WebConfigurationManager.AppSettings[key];
        if (value == null)
            return defaultValue;
        return value;
    }
    //
    //<convert_note>取得QueryString值</convert_note>
    public V GetQueryString<V>(string name, V defaultValue)
    {
        return GetQueryString<V>(name, defaultValue, false);
    }
    //
    public V GetQueryString<V>(string name, V defaultValue, bool urldecode)
    {
        string value = Request.QueryString[name];
        if (Request.HttpMethod == "POST")
        {
            value = ((Request[name] == "undefined" || Request[name] == "null") ? null : Request[name]);
        }
        if (urldecode)
            value = UrlDecode(value);
        else
        {
            if (value != null)
            {
                value = value.Replace("+", "%2b");
            }
            value = Server.UrlDecode(value);
        }
        if (string.IsNullOrEmpty(value) || value.Contains("無效長度"))
            return defaultValue;

        return (V)Convert.ChangeType(value, typeof(V));
    }
    //
    //<convert_note>取得Session值</convert_note>
    public V GetSession<V>(string name, V nullValue)
    {
        if (Session[name] == null)
        {
            return nullValue;
        }
        return (V)Session[name];
    }
    //
    //<convert_note>設定Session值</convert_note>
    public void SetSession<V>(string name, V value)
    {
        Session[name] = value;
    }
    //
    //<convert_note>解碼網址字串(依據web.config參數，是否采AES解密)(text 資料輸入值)</convert_note>  
    public string UrlDecode(object text)
    {
        string sTextEncryption = Convert.ToString(text);
        if (this.EnableEncryption)
        {
            if (sTextEncryption != null)
            {
                sTextEncryption = sTextEncryption.Replace(" ", "+");
            }
            sTextEncryption = BaseClass.Text.Encryption.AESDecode(sTextEncryption, ProjSettings.SystemEncryptkey);
        }
        else
        {
            sTextEncryption = Server.UrlDecode(sTextEncryption);
        }

        return sTextEncryption;
    }
    //
    //<convert_note>編碼網址字串(依據web.config參數，是否采AES編碼)(text 資料輸入值)</convert_note>  
    public string UrlEncode(object text)
    {
        string sTextEncryption = Convert.ToString(text);
        if (this.EnableEncryption)
        {
            sTextEncryption = BaseClass.Text.Encryption.AESEncode(sTextEncryption, ProjSettings.SystemEncryptkey);
        }
        else
        {
            sTextEncryption = Server.UrlEncode(sTextEncryption);
        }
        return sTextEncryption;
    }
    //
    //<convert_note>讀取多語系的json檔值</convert_note>  
    public string localizedValue(string key, string table)
    {
        string v = "";
        string nowLang = this.GetLangName();
        string basePath = Request.PhysicalApplicationPath + @"Localize\" + nowLang + @"\";
        string jsFile = basePath + table + ".json";

        Dictionary<string, string> lang = new Dictionary<string, string>();
        if (Cache[nowLang + table] == null)
        {
            if (File.Exists(jsFile))
            {
                StreamReader fr = new StreamReader(jsFile);
                string json = Regex.Replace(fr.ReadToEnd(), @"(\/\/.*\r\n)|(\/\*.*\*\/)|(\r\n)", string.Empty).Replace(@"""", @"'").Trim();
                fr.Close();
                lang = ParseJSON(json == "" ? "{}" : json);
            }
            // The cache entry uses a one-minute sliding expiration, so it is dropped only after a
            // minute without reads, and edits to the file show up after that.
            Cache.Insert(nowLang + table, lang, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
            v = lang.ContainsKey(key) ? lang[key] : key;
        }
        else
        {
            lang = (Dictionary<string, string>)Cache[nowLang + table];
            v = lang.ContainsKey(key) ? lang[key] : key;
        }
        return v;
    }
    //
    private Dictionary<string, string> ParseJSON(string s)
    {
        //Group 1: key  Group 2:value
        Regex reg = new Regex(@"'(?<Key>[\w]*)':'?(?<Value>([\s\w\d\.\\\-/:_\+]+(,[,\s\w\d\.\\\-/:_\+]*)?)*)'?");

        MatchCollection mc = reg.Matches(s);

        Dictionary<string, string> result = new Dictionary<string, string>();

        foreach (Match m in mc)
        {
            result.Add(m.Groups["Key"].Value, m.Groups["Value"].Value);
        }
        return result;
    }
    //
    //<convert_note>轉換眷屬在ASPX中顯示的名稱</convert_note>  
    public string FilterL10nColumn(string sColumn, string sL10n)
    {
        string sOut = Regex.Replace(Regex.Replace(sColumn, @"(_L]|_R])", "]", RegexOptions.IgnoreCase), @"([[]{1})([^]]*)([]]){1}", @"{" + sL10n + @".$2}");
        sOut = Regex.Replace(sOut, @"{" + sL10n + @".function}", @"{l10n_Common.function}", RegexOptions.IgnoreCase);
        return sOut;
    }
    //
    //<function_note>通常用寫入類型的頁面</function_note>
    private void RegisterClientHtmlEncodeAndDecode()
    {
        if (this.EnableClientHtmlEncode)
        {
            StringBuilder sCheckControlEncode = new StringBuilder(256);
            sCheckControlEncode.AppendLine("$(':text, input:hidden, textarea').each(function() {");
            sCheckControlEncode.AppendLine("  var str = $(this).val();");
            sCheckControlEncode.AppendLine("  if (str) {");
            sCheckControlEncode.AppendLine("    this.value = str.replace(/\\&/g, '&amp;').replace(/\\</g, '&lt;').replace(/\\>/g, '&gt;');");
            sCheckControlEncode.AppendLine("  }");
            sCheckControlEncode.AppendLine("});");
            sCheckControlEncode.AppendLine("$(':input').removeAttr('disabled');");
            ClientScript.RegisterOnSubmitStatement(this.GetType(), "Page_RegisterClientHtmlEncode", sCheckControlEncode.ToString());

            StringBuilder sCheckControlDecode = new StringBuilder(256);
            sCheckControlDecode.AppendLine("try{");
            sCheckControlDecode.AppendLine("    $(':text, input:hidden, textarea').each(function() {");
            sCheckControlDecode.AppendLine("        var str = $(this).val();");
            sCheckControlDecode.AppendLine("        if (str) {");
            sCheckControlDecode.AppendLine("            this.value = str.replace(/\\&amp;/g, '&').replace(/\\&lt;/g, '<').replace(/\\&gt;/g, '>');");
            sCheckControlDecode.AppendLine("        }");
            sCheckControlDecode.AppendLine("    });");
            sCheckControlDecode.AppendLine("}");
            sCheckControlDecode.AppendLine("catch(e){}");
            RegisterDocReadyScript("Page_RegisterClientHtmlDecode", sCheckControlDecode.ToString());
        }
    }
    //
    public bool IsInAsyncPostBack
    {
        get
        {
            ScriptManager manager = ScriptManager.GetCurrent(this);
            return ((manager != null) && manager.IsInAsyncPostBack);
        }
    }
    //
    public void RegisterStartupScript(string key, string script, bool addScriptTags)
    {
        Type t = this.GetType();
        if (this.IsInAsyncPostBack)
        {
            ScriptManager.RegisterStartupScript(this, t, key, script, addScriptTags);
        }
        else
        {
            if (!this.ClientScript.IsStartupScriptRegistered(t, key))
            {
                this.ClientScript.RegisterStartupScript(t, key, script, addScriptTags);
            }
        }
    }
    //
    //<convert_note>會依每一個控制項，註冊ready-event

    public void RegisterDocReadyScript(string key, string script)
    {
        StringBuilder sScript = new StringBuilder(512);
        sScript.AppendLine("addLoadEvent(function() {");
        sScript.AppendLine(script);
        sScript.AppendLine("});");
        Page.Header.Controls.Add(new LiteralControl("<script>\n" + sScript.ToString() + "<" + ("/") + "script>\n"));
    }

    //
    //<function_note>跳出警示窗</function_note>
    //<notice>(必需搭配Method-Params「alert.js」)</notice>   
    public void ShowMsgbox(string message)
    {
        string strSript = string.Format("newAlert('{0}');return false;", BaseClass.Html.ConvertJSString(message, false));
        RegisterDocReadyScript("newAlert", strSript);
    }

    /// <summary>
    /// 跳出非阻斷式(自動淡出)視窗
    /// </summary>
    /// <param name="message"></param>
    public void ShowMsgbox(string message, int iTime)
    {
        string strSript = string.Format(@"newCommercial(""{0}"",{1});", BaseClass.Html.ConvertJSString(message, false), iTime);
        RegisterDocReadyScript("newCommercial", strSript);
    }
    /// <summary>
    /// 產生遮罩
    /// </summary>
    public void ShowBlockUI()
    {
        string strSript = "showBlockUI()";
        RegisterDocReadyScript("showBlock", strSript);
    }
    /// <summary>
    /// 移除遮罩
    /// </summary>
    public void CloseBlockUI()
    {
        string strSript = "closeBlockUI()";
        RegisterDocReadyScript("closeBlock", strSript);
    }
    //
    //<function_note>跳出session size</function_note>
    //<notice>(必需搭配Method-Params「alert.js」)</notice>   
    public void ShowSessionSize()
    {
        StringBuilder sRet = new StringBuilder();
        long nSize = 0;
        long nTotalSize = 0;
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        for (int i = 0; i < Session.Count; i += 1)
        {
            if (Session[i] != null)
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    bf.Serialize(ms, Session[i]);
                    ms.Flush();
                    nSize = ms.Length;
                    nTotalSize += ms.Length;
                    string strSessionV = (Session[i].ToString().Contains("JSON")) ? ("JSON") : Session[i].ToString();
                    sRet.Append(Session.Keys[i] + "：" + strSessionV + "(" + BaseClass.Convert.ConvSize(nSize) + ")" + "\\r\\n");
                    nSize = 0;
                }
            }
        }
        sRet.Append("Total：" + BaseClass.Convert.ConvSize(nTotalSize));
        RegisterDocReadyScript("session", "alert(\"" + sRet.ToString() + "\");");
    }
    //
    //<function_note>窗體導向-在原頁面</function_note>
    public void OpenUrl(string url)
    {
        OpenUrl(url, "_self");
    }
    //
    //<function_note>窗體導向-在指定的視窗或窗格</function_note>
    public void OpenUrl(string url, string target)
    {
        StringBuilder sScript = new StringBuilder(512);
        sScript.Append(string.Format(@"var win = window.open('{0}', '{1}');", url, target));
        sScript.Append(@"if (win == null) {");
        sScript.Append(@"  newAlert('彈出式視窗被攔截，<br/>請確保瀏覽器允許彈出式視窗。');");
        sScript.Append(@"}");
        RegisterDocReadyScript(Guid.NewGuid().ToString(), sScript.ToString());
    }
    //
    //<function_note>主頁面刷新</function_note>
    public void Refresh(string frameName)
    {
        string sScript = "if(parent && parent." + frameName + "){ parent." + frameName + ".location.replace(parent." + frameName + ".location.href);};";
        RegisterDocReadyScript(Guid.NewGuid().ToString(), sScript);
    }
    //
    //<function_note>設定timeOut</function_note>
    public void SetDefaultTimeOut()
    {
        StringBuilder sScript = new StringBuilder(128);
        sScript.AppendLine("setDefaultTimeOut(" + Convert.ToInt16(ProjSettings.TimeOut) * 60 * 1000 + @");");//UI-Minute
        RegisterDocReadyScript(@"setDefaultTimeOut", sScript.ToString());
    }

    /* Html-Render-Methods001：EXCEL-RENDER
     * ------------------------------------ */
    //
    //<deta_note>輸出3：直接由記憶體版的模板輸出串流(DataTable一維)</deta_note> 
    //<notice>類型適合一般reset-table-format</notice> 
    public static Stream RenderDataTableToExcel(DataTable SourceTable)
    {
        HSSFWorkbook workbook = new HSSFWorkbook();
        MemoryStream ms = new MemoryStream();
        HSSFSheet sheet;

        //产生Sheet1
        if (SourceTable.TableName != "")
        {
            sheet = (HSSFSheet)workbook.CreateSheet(SourceTable.TableName);
        }
        else
        {
            sheet = (HSSFSheet)workbook.CreateSheet();
        }

        /*字型*/
        HSSFFont fontInfo = (HSSFFont)workbook.CreateFont(); //產生字型
        fontInfo.FontName = "微軟正黑體";
        fontInfo.FontHeightInPoints = 12;

        /*欄位格式*/
        HSSFCellStyle style_a = (HSSFCellStyle)workbook.CreateCellStyle();
        style_a.SetFont(fontInfo);
        style_a.WrapText = true;//自動換行
        style_a.DataFormat = HSSFDataFormat.GetBuiltinFormat("@");

        /*欄位標題格式*/
        HSSFCellStyle style_h = (HSSFCellStyle)workbook.CreateCellStyle();
        style_h.SetFont(fontInfo);
        style_h.WrapText = true;//自動換行
        style_h.Alignment = HorizontalAlignment.CenterSelection;
        style_h.FillForegroundColor = HSSFColor.LightOrange.Index;

        /*數值格式*/
        HSSFCellStyle style_i = (HSSFCellStyle)workbook.CreateCellStyle();
        style_i.DataFormat = HSSFDataFormat.GetBuiltinFormat("0");
        style_i.SetFont(fontInfo);

        //产生Sheet1的Header行
        HSSFRow headerRow = (HSSFRow)sheet.CreateRow(0);
        foreach (DataColumn column in SourceTable.Columns)
        {
            headerRow.CreateCell(column.Ordinal).SetCellValue(column.ColumnName);
            headerRow.GetCell(column.Ordinal).CellStyle = style_h;

            switch (column.DataType.Name)
            {
                case "Int32":
                    sheet.SetDefaultColumnStyle(column.Ordinal, style_i);
                    break;
                default:
                    sheet.SetDefaultColumnStyle(column.Ordinal, style_a);
                    break;
            }
        }

        // 产生资料的行                  
        int rowIndex = 1;
        // Data rows start at index 1, right below the header row.
        foreach (DataRow row in SourceTable.Rows)
        {
            HSSFRow newRow = (HSSFRow)sheet.CreateRow(rowIndex);/*新增ROW*/
            foreach (DataColumn column in SourceTable.Columns)
            {
                // The cell kind follows each value's runtime type. Byte and Int32 become numbers.
                // Everything else, DBNull included, becomes text, with HTML line breaks turned
                // into CRLF and &nbsp; into a space.
                switch (row[column].GetType().Name)
                {
                    case "Byte":
                        newRow.CreateCell(column.Ordinal).SetCellValue(Convert.ToDouble(row[column].ToString()));
                        newRow.GetCell(column.Ordinal).SetCellType(CellType.Numeric);
                        break;
                    case "Int32":
                        newRow.CreateCell(column.Ordinal).SetCellValue(Convert.ToDouble(row[column].ToString()));
                        break;
                    default:
                        newRow.CreateCell(column.Ordinal).SetCellValue(row[column].ToString().Replace("<br/>", "\r\n").Replace("<br>", "\r\n").Replace("<BR/>", "\r\n").Replace("<BR>", "\r\n").Replace("&nbsp;", " "));
                        break;
                }
            }
            rowIndex++;
        }

        int columnNum, rowNum;
        // Each column's width is the longest byte count of its header or any cell under
        // Encoding.Default, plus 6, times 276 in 1/256-character units. For example, 7 bytes gives
        // 13 × 276 = 3588, about 14 characters. NPOI rejects widths above 255 characters, so a
        // value longer than 230 bytes makes this throw.
        for (columnNum = 0; columnNum < SourceTable.Columns.Count; columnNum++)
        {
            int columnWidth = System.Text.ASCIIEncoding.Default.GetBytes(SourceTable.Columns[columnNum].ColumnName).Length;
            for (rowNum = 0; rowNum < SourceTable.Rows.Count; rowNum++)
            {
                if (System.Text.ASCIIEncoding.Default.GetBytes(SourceTable.Rows[rowNum][columnNum].ToString()).Length > columnWidth)
                    columnWidth = System.Text.ASCIIEncoding.Default.GetBytes(SourceTable.Rows[rowNum][columnNum].ToString()).Length;
            }
            sheet.SetColumnWidth(columnNum, (columnWidth + 6) * 276);
        }
        // Row height is in twentieths of a point, so 300 is 15 points.
        sheet.DefaultRowHeight = 300;

        workbook.Write(ms);
        ms.Flush();
        // The stream is rewound so callers can read or copy it from the start.
        ms.Position = 0;

        sheet = null;
        headerRow = null;
        workbook = null;
        return ms;
    }
    //
    //<deta_note>輸出4：直接由記憶體版的模板輸出串流(DataSet多維)</deta_note> 
    //<notice>類型Null</notice> 
    public static Stream RenderDataSetToExcel(DataSet SourceSet)
    {
        HSSFWorkbook workbook = new HSSFWorkbook();
        MemoryStream ms = new MemoryStream();

        foreach (DataTable SourceTable in SourceSet.Tables)
        {
            HSSFSheet sheet;

            //产生Sheet1
            if (SourceTable.TableName != "")
            {
                sheet = (HSSFSheet)workbook.CreateSheet(SourceTable.TableName);
            }
            else
            {
                sheet = (HSSFSheet)workbook.CreateSheet();
            }

            HSSFFont fontInfo = (HSSFFont)workbook.CreateFont(); //產生字型
            fontInfo.FontName = "微軟正黑體";
            fontInfo.FontHeightInPoints = 12;

            HSSFCellStyle style_a = (HSSFCellStyle)workbook.CreateCellStyle();
            style_a.SetFont(fontInfo);
            style_a.WrapText = true;//自動換行
            style_a.DataFormat = HSSFDataFormat.GetBuiltinFormat("@");

            HSSFCellStyle style_h = (HSSFCellStyle)workbook.CreateCellStyle();
            style_h.SetFont(fontInfo);
            style_h.WrapText = true;//自動換行
            style_h.Alignment = HorizontalAlignment.CenterSelection;
            style_h.FillForegroundColor = HSSFColor.LightOrange.Index;

            HSSFCellStyle style_i = (HSSFCellStyle)workbook.CreateCellStyle();
            style_i.DataFormat = HSSFDataFormat.GetBuiltinFormat("#");
            style_i.SetFont(fontInfo);

            //产生Sheet1的Header行
            HSSFRow headerRow = (HSSFRow)sheet.CreateRow(0);
            foreach (DataColumn column in SourceTable.Columns)
            {
                headerRow.CreateCell(column.Ordinal).SetCellValue(column.ColumnName);
                headerRow.GetCell(column.Ordinal).CellStyle = style_h;

                switch (column.DataType.Name)
                {
                    case "Int32":
                        sheet.SetDefaultColumnStyle(column.Ordinal, style_i);
                        break;
                    default:
                        sheet.SetDefaultColumnStyle(column.Ordinal, style_a);
                        break;
                }
            }

            // 产生资料的行                  
            int rowIndex = 1;
            foreach (DataRow row in SourceTable.Rows)
            {
                HSSFRow newRow = (HSSFRow)sheet.CreateRow(rowIndex);
                foreach (DataColumn column in SourceTable.Columns)
                {
                    switch (row[column].GetType().Name)
                    {
                        case "Byte":
                            newRow.CreateCell(column.Ordinal).SetCellValue(Convert.ToDouble(row[column].ToString()));
                            newRow.GetCell(column.Ordinal).SetCellType(CellType.Numeric);
                            break;
                        case "Int32":
                            newRow.CreateCell(column.Ordinal).SetCellValue(Convert.ToDouble(row[column].ToString()));
                            break;
                        default:
                            newRow.CreateCell(column.Ordinal).SetCellValue(row[column].ToString().Replace("<br/>", "\r\n").Replace("<br>", "\r\n").Replace("<BR/>", "\r\n").Replace("<BR>", "\r\n").Replace("&nbsp;", " "));
                            break;
                    }
                }
                rowIndex++;
            }

            int columnNum, rowNum;
            for (columnNum = 0; columnNum < SourceTable.Columns.Count; columnNum++)
            {
                int columnWidth = System.Text.ASCIIEncoding.Default.GetBytes(SourceTable.Columns[columnNum].ColumnName).Length;
                for (rowNum = 0; rowNum < SourceTable.Rows.Count; rowNum++)
                {
                    if (System.Text.ASCIIEncoding.Default.GetBytes(SourceTable.Rows[rowNum][columnNum].ToString()).Length > columnWidth)
                        columnWidth = System.Text.ASCIIEncoding.Default.GetBytes(SourceTable.Rows[rowNum][columnNum].ToString()).Length;
                }
                sheet.SetColumnWidth(columnNum, (columnWidth + 6) * 276);
            }
            sheet.DefaultRowHeight = 300;
            sheet = null;
            headerRow = null;
        }

        workbook.Write(ms);
        ms.Flush();
        ms.Position = 0;
        workbook = null;
        return ms;
    }
    //
    //<deta_note>輸出5：直接由記憶體版的模板輸出檔案(DataTable一維)</deta_note> 
    //<notice>類型Null</notice> 
    public static void RenderDataTableToExcel(DataTable SourceTable, string FileName)
    {
        MemoryStream ms = RenderDataTableToExcel(SourceTable) as MemoryStream;
        FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write);
        byte[] newdata = ms.ToArray();
        fs.Write(newdata, 0, newdata.Length);
        fs.Flush();
        fs.Close();

        newdata = null;
        ms = null;
        fs = null;
    }
    //
    //<deta_note>輸出6：讀取EXCEL檔案轉換成DataTable(定點-複數)</deta_note> 
    //<notice>類型Null</notice> 
    public static DataTable RenderDataTableFromExcel(Stream ExcelFileStream, string SheetName, int HeaderRowIndex)
    {
        HSSFWorkbook workbook = new HSSFWorkbook(ExcelFileStream);
        HSSFSheet sheet = (HSSFSheet)workbook.GetSheet(SheetName);
        DataTable table = new DataTable();
        HSSFRow headerRow = (HSSFRow)sheet.GetRow(HeaderRowIndex);
        int cellCount = headerRow.LastCellNum;

        // LastCellNum is one past the last cell, so header cells 0 to 2 give LastCellNum 3 and
        // three columns.
        for (int j = headerRow.FirstCellNum; j < cellCount; j++)
        {
            if (headerRow.GetCell(j) != null)
            {
                DataColumn column = new DataColumn(headerRow.GetCell(j).StringCellValue);
                table.Columns.Add(column);
            }
        }
        // The data loop is capped at the column count. For example, with header cells at A and C
        // and B blank, there are two columns; data from A and B is read, and C is never read.
        cellCount = table.Columns.Count;

        // Data rows start after HeaderRowIndex. Empty rows still add a blank DataRow. Cell positions
        // map straight to column indexes, so a gap in the header moves later columns.
        for (int i = (HeaderRowIndex + 1); i < sheet.LastRowNum + 1; i++)
        {
            HSSFRow row = (HSSFRow)sheet.GetRow(i);
            DataRow dataRow = table.NewRow();

            if (row != null)
            {
                for (int j = row.FirstCellNum; j < cellCount; j++)
                {
                    if (row.GetCell(j) != null)
                        dataRow[j] = row.GetCell(j).ToString();
                }
            }

            table.Rows.Add(dataRow);
        }
        ExcelFileStream.Close();
        workbook = null;
        sheet = null;
        return table;
    }
    //
    //<deta_note>輸出7：讀取EXCEL檔案轉換成DataTable(Index-單一)</deta_note> 
    //<notice>類型Null</notice> 
    public static DataTable RenderDataTableFromExcel(Stream ExcelFileStream, int SheetIndex, int HeaderRowIndex)
    {
        HSSFWorkbook workbook = new HSSFWorkbook(ExcelFileStream);
        HSSFSheet sheet = (HSSFSheet)workbook.GetSheetAt(SheetIndex);
        DataTable table = new DataTable();
        HSSFRow headerRow = (HSSFRow)sheet.GetRow(HeaderRowIndex);
        int cellCount = headerRow.LastCellNum;

        for (int j = headerRow.FirstCellNum; j < cellCount; j++)
        {
            if (headerRow.GetCell(j) != null)
            {
                DataColumn column = new DataColumn(headerRow.GetCell(j).StringCellValue);
                table.Columns.Add(column);
            }
        }
        cellCount = table.Columns.Count;

        for (int i = (HeaderRowIndex + 1); i < sheet.LastRowNum + 1; i++)
        {
            HSSFRow row = (HSSFRow)sheet.GetRow(i);
            DataRow dataRow = table.NewRow();

            if (row != null)
            {
                for (int j = row.FirstCellNum; j < cellCount; j++)
                {
                    if (row.GetCell(j) != null)
                        dataRow[j] = row.GetCell(j).ToString();
                }
            }

            table.Rows.Add(dataRow);
        }
        ExcelFileStream.Close();
        workbook = null;
        sheet = null;
        return table;
    }
    //
    //<deta_note>輸出8：輸出EXCEL檔案(DataTable單維版)</deta_note> 
    //<notice>類型Null</notice> 
    public static void ExportExcel(string sFileName, DataTable dt)
    {
        Page page = HttpContext.Current.Handler as Page;

        MemoryStream output = RenderDataTableToExcel(dt) as MemoryStream;
        page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
        page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".xls", "") + ".xls\"");
        page.Response.BinaryWrite(output.ToArray());
        output.Close();
        output.Dispose();
    }
    //
    //<deta_note>輸出9：輸出EXCEL檔案(DataSet多維版)</deta_note> 
    //<notice>類型Null</notice>     
    public static void ExportExcel(string sFileName, DataSet ds)
    {
        Page page = HttpContext.Current.Handler as Page;

        MemoryStream output = RenderDataSetToExcel(ds) as MemoryStream;
        page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
        page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".xls", "") + ".xls\"");
        page.Response.BinaryWrite(output.ToArray());
        output.Close();
        output.Dispose();
    }

    /* Html-Render-Methods002：WORD-RENDER
     * ------------------------------------ */
    //
    //<deta_note>輸出1：以Text-轉成Word-轉成Byte-以串流輸出(依據PhysicalApplicationPath的相對檔徑檔名。)</deta_note> 
    public static void ExportWord(string sFileName, Dictionary<string, string> lstParam, Page page, ProjBasePage bpage)
    {
        string sPath = "";
        string tsFileName = System.DateTime.Now.ToString(@"yyyyMMddHHmmssffff");
        string sPath2 = "";
        string sPath3 = "";

        try
        {
            sPath = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + sFileName;
            sPath2 = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + tsFileName + "_" + sFileName;
            sPath3 = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + tsFileName + "_" + sFileName.Replace(".xml", ".doc");
        }
        catch (Exception ee)
        {
            bpage.ShowMsgbox(ee.Message);
        }

        Microsoft.Office.Interop.Word.Application appWord = null;
        try
        {
            //<reado>讀取</reado>
            string text = "";
            StreamReader Sr = new StreamReader(sPath);
            text = Sr.ReadToEnd();
            if (lstParam != null)
            {
                foreach (KeyValuePair<string, string> kvp in lstParam)
                {
                    text = text.Replace(kvp.Key, kvp.Value.ToString());
                }
            }
            Sr.Close();

            //<writw>轉存到新檔</writw>
            object File = sPath2;

            StreamWriter fs = new StreamWriter(sPath2);
            fs.Write(text);
            fs.Close();

            //<conver>轉換成word</conver>
            Microsoft.Office.Interop.Word.Document doc;

            appWord = new Microsoft.Office.Interop.Word.Application();
            appWord.Visible = false;
            object missing = System.Reflection.Missing.Value;
            object isVisible = false;

            doc = appWord.Documents.Open(ref File, ref isVisible, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref missing);

            object FileName = sPath3;
            object FileFormat = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatDocument;
            doc.SaveAs(ref FileName, ref FileFormat, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);

            doc.Close(ref missing, ref missing, ref missing);
            appWord.Quit(ref missing, ref missing, ref missing);

            doc = null;
            appWord = null;

            //<export>以串流輸出-轉成byte</export>
            FileStream fileopen = new FileStream(sPath3, FileMode.Open);
            byte[] filebyte = new byte[fileopen.Length];
            fileopen.Read(filebyte, 0, Convert.ToInt32(fileopen.Length));
            int iLen = Convert.ToInt32(fileopen.Length);
            fileopen.Close();
            fileopen.Dispose();

            //<delet>刪除暫存檔</delet>
            if (System.IO.File.Exists(sPath2))
            {
                System.IO.File.Delete(sPath2);
            }

            if (System.IO.File.Exists(sPath3))
            {
                System.IO.File.Delete(sPath3);
            }

            page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
            page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.ToLower().Replace(".xml", "").Replace(".doc", "") + ".doc\"");
            // A zero-length result is sent as a single space instead of an empty body.
            if (iLen == 0)
            {
                page.Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(" "));
            }
            else
            {
                page.Response.BinaryWrite(filebyte);
            }
        }
        catch (Exception ee)
        {
            // Word is closed if it was left running by a failed open or save.
            if (appWord != null)
            {
                object missing = System.Reflection.Missing.Value;
                appWord.Quit(ref missing, ref missing, ref missing);
            }
            if (System.IO.File.Exists(sPath2))
            {
                System.IO.File.Delete(sPath2);
            }

            if (System.IO.File.Exists(sPath3))
            {
                System.IO.File.Delete(sPath3);
            }
            bpage.ShowMsgbox(ee.Message.Replace("\\", "\\\\"));
        }
    }
    //
    //<deta_note>輸出2：轉成PDF(依據PhysicalApplicationPath的相對檔徑檔名)</deta_note> 
    public void ExportCrystalReport(string sFileName, string sExportFileName, DataTable dt, Dictionary<string, string> lstParam, string sOpenMode, Page page, ProjBasePage bpage)
    {
        string sPath = "";

        try
        {
            sPath = page.Request.PhysicalApplicationPath + @"\" + page.Request.Url.ToString().Split('/')[4] + @"\" + page.Request.Url.ToString().Split('/')[5] + @"\rpt\" + sFileName;
        }
        catch (Exception ee)
        {
            bpage.ShowMsgbox(ee.Message);
        }

        //<作法2>實體化
        CrystalDecisions.CrystalReports.Engine.ReportDocument r1 = new CrystalDecisions.CrystalReports.Engine.ReportDocument();
        try
        {
            r1.Load(sPath);
            if (dt != null)
            {
                r1.SetDataSource(dt);
            }
            if (lstParam != null)
            {
                foreach (KeyValuePair<string, string> kvp in lstParam)
                {
                    r1.SetParameterValue(kvp.Key, kvp.Value.ToString());
                }
            }

            //<export>以串流輸出-轉成byte</export>
            Stream stream = r1.ExportToStream(CrystalDecisions.Shared.ExportFormatType.PortableDocFormat);
            byte[] brarPDF = new byte[stream.Length];
            stream.Read(brarPDF, 0, Convert.ToInt32(stream.Length));
            int iLen = Convert.ToInt32(stream.Length);
            stream.Close();
            stream.Dispose();

            page.Response.Clear();
            page.Response.ClearHeaders();
            page.Response.Buffer = true;
            page.Response.ContentType = "application/pdf";
            
            page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
            page.Response.AddHeader("Content-Length", iLen.ToString());
            if (iLen == 0)
            {
                page.Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(" "));
            }
            else
            {
                page.Response.BinaryWrite(brarPDF);
            }

            // Buffering is on, so the Content-Disposition header added after the body write is
            // still sent with the response.
            switch (sOpenMode)
            {
                case "attach":
                    //<output-blank>出現另存新檔和開啟選單</output-blank> 
                    page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sExportFileName.Replace(".pdf", "") + ".pdf\"");
                    break;
                case "blank":
                case "blockUI":
                    //<output-blank>出現選單</output-blank> 
                    page.Response.AddHeader("Content-Disposition", "inline; filename=\"" + sExportFileName.Replace(".pdf", "") + ".pdf\"");
                    break;
                default:
                    break;
            }
        }
        catch (Exception ee)
        {
            // With attach, the error is shown as a message box and logged. With blank or blockUI,
            // it is logged and the response is replaced by an HTML message, then ended. Any other
            // mode drops the exception without logging it.
            switch (sOpenMode)
            {
                case "attach":
                    bpage.ShowMsgbox(ee.Message);
                    bpage.WriteErrorLog(ee);
                    break;
                case "blank":
                case "blockUI":
                    bpage.WriteErrorLog(ee);
                    page.Response.Clear();
                    page.Response.Write(@"<table style='width:100%;height:100%;font-family: 微軟正黑體,Arial;font-size:16px;' ><tr><td style='text-align:center'>" + ee.Message + "</td></tr></table>");
                    page.Response.End();
                    break;
            }
        }
        finally
        {
            // The report is released on every path, so its engine job does not stay open.
            r1.Close();
            r1.Dispose();
        }
    }
    //
    //<deta_note>輸出3：轉成PDF(依據URl網址撈資料)</deta_note> 
    public static void ExportUrlPdf(string sFileName, string sUrl, Page page, ProjBasePage bpage)
    {
        #region 輸出2：轉成PDF(依據URl網址撈資料)
        if (sUrl.IndexOf("http") < 0)
        {
            bpage.ShowMsgbox(@"網址請加http");
            return;
        }

        try
        {
            EO.Pdf.Runtime.AddLicense(ProjSettings.EOPdfLicense);
            EO.Pdf.PdfDocument _PDFDocument = new EO.Pdf.PdfDocument();
            MemoryStream stream = new MemoryStream();
            // RectangleF takes x, y, width and height, giving the HTML render area on each page.
            EO.Pdf.HtmlToPdf.Options.OutputArea = new RectangleF(0.5f, 0.5f, 7.5f, 10f);//上、左、寬、高
            EO.Pdf.HtmlToPdf.Options.NoCache = true;
            EO.Pdf.HtmlToPdf.Options.NoLink = true;
            EO.Pdf.HtmlToPdf.ConvertUrl(sUrl, _PDFDocument);
            _PDFDocument.Save(stream);
            byte[] brarPDF = stream.ToArray();
            stream.Read(brarPDF, 0, Convert.ToInt32(stream.Length));
            int iLen = Convert.ToInt32(stream.Length);
            stream.Close();
            stream.Dispose();

            page.Response.Clear();
            page.Response.ClearHeaders();
            page.Response.Buffer = true;
            page.Response.ContentType = "application/octet-stream";
            page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
            page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".pdf", "") + ".pdf\"");
            page.Response.AddHeader("Content-Length", iLen.ToString());
            if (iLen == 0)
            {
                page.Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(" "));
            }
            else
            {
                page.Response.BinaryWrite(brarPDF);
            }
        }
        catch (Exception ee)
        {
            bpage.ShowMsgbox(ee.Message);
        }
        #endregion
    }
    //
    //<deta_note>輸出4：轉成PDF(依據HTML表格匯出-文件向-橫看)</deta_note>
    public static void ExportHtmlPdf(string sFileName, string sText, docOrientation docOrien, float fMargin, Page page, ProjBasePage bpage)
    {
        try
        {
            #region 作法
            byte[] brarPDF = GetHtmlPdfContent(sText, docOrien, fMargin, page);
            int iLen = brarPDF.Length;

            page.Response.Clear();
            page.Response.ClearHeaders();
            page.Response.Buffer = true;
            page.Response.ContentType = "application/octet-stream";
            page.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("big5");
            page.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + sFileName.Replace(".pdf", "") + ".pdf\"");
            page.Response.AddHeader("Content-Length", iLen.ToString());
            if (iLen == 0)
            {
                page.Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(" "));
            }
            else
            {
                page.Response.BinaryWrite(brarPDF);
            }
            #endregion
        }
        catch (Exception ee)
        {
            bpage.ShowMsgbox(ee.Message);
            bpage.WriteErrorLog(ee);
        }
    }
    //
    //<deta_note>輸出5：轉成PDF位元組(依據HTML內容)</deta_note> 
    public static byte[] GetHtmlPdfContent(string sText, docOrientation docOrien, float fMargin, Page page)
    {
        try
        {
            EO.Pdf.Runtime.AddLicense(ProjSettings.EOPdfLicense);
            EO.Pdf.PdfDocument _PDFDocument = new EO.Pdf.PdfDocument();
            MemoryStream stream = new MemoryStream();

            //Orientation
            float w = 0;
            float h = 0;
            switch (docOrien)
            {
                case docOrientation.Vertical:
                    w = EO.Pdf.PdfPageSizes.A4.Width;
                    h = EO.Pdf.PdfPageSizes.A4.Height;
                    break;
                case docOrientation.Horizontal:
                    w = EO.Pdf.PdfPageSizes.A4.Height;
                    h = EO.Pdf.PdfPageSizes.A4.Width;
                    break;
            }

            EO.Pdf.HtmlToPdf.Options.PageSize = new SizeF(w, h);

            EO.Pdf.HtmlToPdf.Options.OutputArea = new RectangleF(fMargin, fMargin, w - (fMargin * 2), h - (fMargin * 2));//上、左、寬、高
            EO.Pdf.HtmlToPdf.Options.NoCache = true;
            EO.Pdf.HtmlToPdf.Options.NoLink = true;
            string Css = "";
            Css += "<link type='text/css' rel='stylesheet' href='" + ProjSettings.ResoveURL("Common/Css/reset.css", page) + "' />";
            Css += "<link type='text/css' rel='stylesheet' href='" + ProjSettings.ResoveURL("Common/Css/JQueryUI/" + ProjSettings.JQueryTheme + "/jquery-ui-1.8.4.custom.css", page) + "' />";
            EO.Pdf.HtmlToPdf.ConvertHtml(Css + sText.Replace("@amp;", "&").Replace("@lt;", "<").Replace("@gt;", ">"), _PDFDocument);
            _PDFDocument.Save(stream);

            byte[] brarPDF = stream.ToArray();
            stream.Read(brarPDF, 0, Convert.ToInt32(stream.Length));
            stream.Close();
            stream.Dispose();
            return brarPDF;
        }
        catch
        {
            return null;
        }
    }
    //
    public enum docOrientation
    {
        Vertical,
        Horizontal,
    }
}
