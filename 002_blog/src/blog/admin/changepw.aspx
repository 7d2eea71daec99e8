<%@ Page Language="C#" MasterPageFile="~/admin/admin.master" AutoEventWireup="true" Inherits="blog.admin.changepw" Title="修改密码" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <table>
        <tr><td>用户名</td><td><asp:TextBox ID="txt_username" runat="server" />
            <asp:RequiredFieldValidator ID="rf1" runat="server" ControlToValidate="txt_username" ErrorMessage="请输入用户名" ForeColor="Red" /></td></tr>
        <tr><td>新密码</td><td><asp:TextBox ID="txt_pwd" runat="server" TextMode="Password" />
            <asp:RequiredFieldValidator ID="rf2" runat="server" ControlToValidate="txt_pwd" ErrorMessage="请输入密码" ForeColor="Red" /></td></tr>
        <tr><td></td><td><asp:Button ID="btn_login" runat="server" Text="修改" OnClick="btn_login_Click" /></td></tr>
    </table>
</asp:Content>
