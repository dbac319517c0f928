<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>錯誤</title></head>
<body>
    <p>系統發生錯誤，請稍後再試。</p>
    <p><a href="<%= ResolveUrl(ProjSettings.LoginUrl) %>">回登入頁</a></p>
</body>
</html>
