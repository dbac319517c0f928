/*
 * Runs the site inside ASP.NET's own runtime with no web server. Send builds a WorkerRequest from
 * the method, path, body, cookie and client address, passes it to HttpRuntime.ProcessRequest and
 * waits for EndOfRequest. It then returns the collected status, headers and body as a Reply. A
 * test's delegate reaches ProbePage through the static Job field; ProbePage calls it after the
 * base OnLoad and wraps the result in job tags, which Reply.Job cuts out again.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

/// <summary>
/// Lives in the site's AppDomain (ApplicationHost) and runs one request at a time through
/// HttpRuntime, as the web server would; a test's job runs inside the request on ProbePage.
/// </summary>
public class SiteHost : MarshalByRefObject
{
    /// <summary>
    /// Send sets this for the length of one request and ProbePage.OnLoad reads it; both run in the
    /// site's AppDomain, so only one job can be pending at a time.
    /// </summary>
    public static Func<ProjBasePage, string> Job;

    /// <summary>
    /// Returning null keeps the remoting lease from expiring, so the test domain's proxy to this
    /// object stays usable for the whole run.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }

    public Reply Send(string method, string pathAndQuery, string body, string cookie, string remoteAddress, Func<ProjBasePage, string> job)
    {
        Job = job;
        // Splits at the first '?' only, so the query may itself contain '?'; with no '?' the query
        // is empty.
        string[] parts = pathAndQuery.Split(new[] { '?' }, 2);
        WorkerRequest wr = new WorkerRequest(parts[0], parts.Length > 1 ? parts[1] : "", method, body, cookie, remoteAddress);
        HttpRuntime.ProcessRequest(wr);
        // Waits up to 30 seconds for EndOfRequest; after a timeout the reply still goes back with
        // whatever output has arrived.
        wr.Done.WaitOne(30000);
        Job = null;
        wr.Reply.Body = wr.Output.ToArray();
        return wr.Reply;
    }
}

/// <summary>
/// Serializable and not MarshalByRefObject, so remoting passes it back to the test's AppDomain by
/// value.
/// </summary>
[Serializable]
public class Reply
{
    public int Status;
    public string Headers = "";
    public byte[] Body;

    public string Text
    {
        get { return Encoding.UTF8.GetString(this.Body); }
    }

    /// <summary>What the job returned, written by ProbePage between job tags.</summary>
    public string Job
    {
        get
        {
            string s = this.Text;
            int i = s.IndexOf("<job>");
            // Skips the five characters of <job> and takes the text up to the first </job>; a page
            // without the tag, such as an error page, gives null.
            return i < 0 ? null : s.Substring(i + 5, s.IndexOf("</job>") - i - 5);
        }
    }
}

class WorkerRequest : SimpleWorkerRequest
{
    public readonly Reply Reply = new Reply();
    public readonly MemoryStream Output = new MemoryStream();
    public readonly ManualResetEvent Done = new ManualResetEvent(false);
    private readonly string m_Method, m_Cookie, m_Remote, m_Path;
    private readonly byte[] m_Body;

    public WorkerRequest(string page, string query, string method, string body, string cookie, string remoteAddress)
        : base(page, query, TextWriter.Null)
    {
        // Adds the app's virtual path, such as /App, so callers give page names relative to the
        // site root.
        this.m_Path = HttpRuntime.AppDomainAppVirtualPath + "/" + page;
        this.m_Method = method;
        this.m_Body = Encoding.UTF8.GetBytes(body ?? "");
        this.m_Cookie = cookie;
        this.m_Remote = remoteAddress ?? "127.0.0.1";
    }

    public override string GetHttpVerbName() { return this.m_Method; }
    public override string GetFilePath() { return this.m_Path; }
    public override string GetUriPath() { return this.m_Path; }
    public override string GetPathInfo() { return ""; }
    public override string GetRemoteAddress() { return this.m_Remote; }
    public override byte[] GetPreloadedEntityBody() { return this.m_Body; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

    public override string GetKnownRequestHeader(int index)
    {
        switch (index)
        {
            case HeaderCookie: return this.m_Cookie;
            // Content type and length are sent only for POST, so ASP.NET reads the preloaded body
            // as posted form fields.
            case HeaderContentType: return this.m_Method == "POST" ? "application/x-www-form-urlencoded" : null;
            case HeaderContentLength: return this.m_Method == "POST" ? this.m_Body.Length.ToString() : null;
            default: return base.GetKnownRequestHeader(index);
        }
    }

    public override void SendStatus(int statusCode, string statusDescription) { this.Reply.Status = statusCode; }
    /// <summary>
    /// Each header ends in \n, which Browser's Set-Cookie pattern depends on to stop at the line's
    /// end.
    /// </summary>
    public override void SendKnownResponseHeader(int index, string value) { this.Reply.Headers += GetKnownResponseHeaderName(index) + ": " + value + "\n"; }
    public override void SendUnknownResponseHeader(string name, string value) { this.Reply.Headers += name + ": " + value + "\n"; }
    public override void SendResponseFromMemory(byte[] data, int length) { this.Output.Write(data, 0, length); }
    public override void SendResponseFromMemory(IntPtr data, int length) { byte[] b = new byte[length]; System.Runtime.InteropServices.Marshal.Copy(data, b, 0, length); this.Output.Write(b, 0, length); }
    public override void SendResponseFromFile(string filename, long offset, long length)
    {
        using (FileStream fs = File.OpenRead(filename))
        {
            fs.Seek(offset, SeekOrigin.Begin);
            // A negative length means the rest of the file from the offset.
            byte[] b = new byte[length < 0 ? fs.Length - offset : length];
            this.Output.Write(b, 0, fs.Read(b, 0, b.Length));
        }
    }
    public override void EndOfRequest() { this.Done.Set(); }
}

/// <summary>
/// A business page on ProjBasePage (tests/Site.Tests/Probe.aspx, copied to src/Test/Probe/) that
/// runs the current test's job after the base OnLoad and writes what it returns.
/// </summary>
public class ProbePage : ProjBasePage
{
    public void SetEncryption(bool on)
    {
        this.EnableEncryption = on;
    }

    protected override void OnLoad(EventArgs e)
    {
        // The base OnLoad runs first, so the job sees the page after the base class's own load
        // steps.
        base.OnLoad(e);
        if (SiteHost.Job != null)
            Response.Write("<job>" + SiteHost.Job(this) + "</job>");
    }
}
