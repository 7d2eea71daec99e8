<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.photo" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>相册</title>
</head>
<body>
    <a href="default.aspx">首页</a> | <a href="photo.aspx">相册</a> | <a href="about.aspx">关于</a>
    <div class="photos">
        <asp:Repeater ID="rpt_lists" runat="server">
            <ItemTemplate>
                <a href="<%# Eval("opath") %>" target="_blank"><img src="<%# Eval("thumpath") %>" alt="<%# Eval("title") %>" /></a>
            </ItemTemplate>
        </asp:Repeater>
    </div>
    <asp:Label ID="lbl_pg" runat="server" />
</body>
</html>
