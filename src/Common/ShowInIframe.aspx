<%@ Page Language="C#" Inherits="ProjBasePage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title></title></head>
<body style="margin:0">
    <iframe src="<%= HttpUtility.HtmlAttributeEncode(GetQueryString<string>("url", "", true)) %>" style="border:0;width:100%;height:100vh"></iframe>
</body>
</html>
