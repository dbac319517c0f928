<%@ Page Language="C#" %>
<script runat="server">
    /// <summary>
    /// 登入：密碼與 CreateNewID 存入的方式相同 (AESEncode)，今天須在帳號的起迄日內，通過後寫入 Session 並記錄瀏覽
    /// </summary>
    protected void btnLogin_Click(object sender, EventArgs e)
    {
        string sUserId = txtUserId.Text.Trim();
        BaseClass.Data.DB db = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.ProjSystem));
        BaseClass.Data.DBParams dbParams = new BaseClass.Data.DBParams();
        dbParams.Add(new BaseClass.Data.DBParam("@UB_USERID", sUserId));
        dbParams.Add(new BaseClass.Data.DBParam("@TODAY", BaseClass.Date.GetCurrentRocDate()));
        string sPwd = db.QueryFld<string>(" select UB_PWD from SYS_USERBASE where UB_USERID collate Chinese_Taiwan_Stroke_CS_AS=? and ? between UB_STARTDATE and UB_ENDDATE", dbParams.ToArray(), "");
        if (sUserId == "" || txtPwd.Text == "" || sPwd == "" || sPwd != BaseClass.Text.Encryption.AESEncode(txtPwd.Text, ProjSettings.SystemEncryptkey))
        {
            lblMsg.Text = "帳號或密碼錯誤";
            return;
        }
        UserInfo.UserLogin(sUserId, ProjSettings.SystemKind);
        UserInfo.WriteLog();
        Response.Redirect("Setting/Home/Default.aspx");
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>登入</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>帳號 <asp:TextBox ID="txtUserId" runat="server" /></p>
        <p>密碼 <asp:TextBox ID="txtPwd" runat="server" TextMode="Password" /></p>
        <p><asp:Button ID="btnLogin" runat="server" Text="登入" OnClick="btnLogin_Click" /></p>
        <p><asp:Label ID="lblMsg" runat="server" CssClass="message" /></p>
    </form>
</body>
</html>
