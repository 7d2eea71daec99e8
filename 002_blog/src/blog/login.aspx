<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.login" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>登录</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2>登录</h2>
        <p>用户名 <asp:TextBox ID="txt_username" runat="server" />
            <asp:RequiredFieldValidator ID="rf1" runat="server" ControlToValidate="txt_username" ErrorMessage="请输入用户名" /></p>
        <p>密码 <asp:TextBox ID="txt_pwd" runat="server" TextMode="Password" />
            <asp:RequiredFieldValidator ID="rf2" runat="server" ControlToValidate="txt_pwd" ErrorMessage="请输入密码" /></p>
        <asp:Button ID="btn_login" runat="server" Text="登录" OnClick="btn_login_Click" />
    </form>
</body>
</html>
