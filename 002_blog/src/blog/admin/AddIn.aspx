<%@ Page Language="C#" MasterPageFile="~/admin/admin.master" AutoEventWireup="true" Inherits="blog.admin.AddIn" Title="插件" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <p><asp:CheckBox ID="cb_addin" runat="server" Text="启用插件" /></p>
</asp:Content>
