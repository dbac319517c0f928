<%@ Page Language="C#" Inherits="SettingHomeDefault" %>
<!DOCTYPE html>
<html>
<head runat="server"><title></title></head>
<body>
    <form id="form1" runat="server">
        <h1 id="programName"><%= HttpUtility.HtmlEncode(Ap_ProgramName) %></h1>
        <p>登入者：<span id="userName"><%= HttpUtility.HtmlEncode(UserInfo.GetCurrent().login_UserName) %></span></p>
        <p><a id="logout" href="<%= LogoutUrl %>">登出</a></p>
    </form>
</body>
</html>
