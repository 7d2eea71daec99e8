<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.about" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>关于</title>
</head>
<body>
    <a href="default.aspx">首页</a> | <a href="photo.aspx">相册</a> | <a href="about.aspx">关于</a>
    <div class="about"><asp:Label ID="lbl_about" runat="server" /></div>
</body>
</html>
