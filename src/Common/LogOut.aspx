<%@ Page Language="C#" %>
<script runat="server">
    /// <summary>
    /// 登出：結算瀏覽統計、結束 Session，回到登入頁
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        if (UserInfo.IsLogin)
            UserInfo.DoStatistics(UserInfo.GetCurrent().login_UserId, "logout");
        Session.Abandon();
        Response.Redirect(ResolveUrl(ProjSettings.LoginUrl));
    }
</script>
