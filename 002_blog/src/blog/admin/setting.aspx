<%@ Page Language="C#" MasterPageFile="~/admin/admin.master" AutoEventWireup="true" Inherits="blog.admin.setting" Title="网站设置" %>
<asp:Content ContentPlaceHolderID="head" runat="server">
    <%-- upload2.aspx's script calls parent.tinyMCE before it fills txt_avtor --%>
    <script src="../js/tinymce/tinymce.min.js"></script>
</asp:Content>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <table>
        <tr><td>博客名称</td><td><asp:TextBox ID="txt_blogname" runat="server" Width="400" /></td></tr>
        <tr><td>关键字</td><td><asp:TextBox ID="txt_keyword" runat="server" Width="400" /></td></tr>
        <tr><td>简介</td><td><asp:TextBox ID="txt_intro" runat="server" TextMode="MultiLine" Rows="4" Width="400" /></td></tr>
        <tr><td>头像</td><td>
            <asp:TextBox ID="txt_avtor" runat="server" ClientIDMode="Static" Width="300" />
            <input type="button" value="上传头像" onclick="layer.open({ type: 2, title: '上传头像', area: ['760px', '600px'], content: 'upload.aspx' })" />
        </td></tr>
        <tr><td>备案号</td><td><asp:TextBox ID="txt_beian" runat="server" Width="400" /></td></tr>
        <tr><td>统计代码</td><td><asp:TextBox ID="txt_cnzz" runat="server" TextMode="MultiLine" Rows="3" Width="400" /></td></tr>
        <tr><td>广告</td><td><asp:TextBox ID="txt_ad2" runat="server" TextMode="MultiLine" Rows="3" Width="400" /></td></tr>
        <tr><td></td><td><asp:Button ID="btn_save" runat="server" Text="保存" OnClick="btn_save_Click" /></td></tr>
    </table>
</asp:Content>
