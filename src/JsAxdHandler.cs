/*
 * Serves a .js file from the handler's folder as application/javascript, and answers 404 when the
 * name does not end in .js or no such file exists.
 */
using System.IO;
using System.Web;

/// <summary>
/// js.axd?path=檔名：非偵錯模式下輸出 js.axd 所在資料夾中的 .js 檔 (Scripts/script.js 為建置時合併的檔案)
/// </summary>
public class JsAxdHandler : IHttpHandler
{
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        // Path.GetFileName drops any folder part, so "../x.js" resolves to x.js beside the
        // handler.
        string sFile = context.Server.MapPath(Path.GetFileName(context.Request.QueryString["path"] ?? ""));
        if (!sFile.EndsWith(".js") || !File.Exists(sFile))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.ContentType = "application/javascript";
        context.Response.WriteFile(sFile);
    }
}
