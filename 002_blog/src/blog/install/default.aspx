<%@ Page Language="C#" AutoEventWireup="true" Inherits="Helpdesk.Install._Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>安装博客</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2>安装博客</h2>
        <p>数据库服务器 <asp:TextBox ID="svr" runat="server" /></p>
        <p>数据库名 <asp:TextBox ID="db" runat="server" Text="blog" /></p>
        <p>用户名 <asp:TextBox ID="uid" runat="server" /></p>
        <p>密码 <asp:TextBox ID="pwd" runat="server" /></p>
        <asp:Button ID="Button1" runat="server" Text="安装" OnClick="Button1_Click" />
    </form>
</body>
</html>
