<%@ Page Language="C#" MasterPageFile="~/admin/admin.master" AutoEventWireup="true" Inherits="blog.admin.DbTool" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <p>把数据库备份到网站的 dbback 文件夹（文件名为备份时间 yyyyMMddHHmmss.bak）。</p>
    <asp:Button ID="btn_back" runat="server" Text="备份数据库" OnClick="btn_back_ext_Click" />
</asp:Content>
