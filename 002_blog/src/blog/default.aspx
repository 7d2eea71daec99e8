<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog._default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>博客</title>
</head>
<body>
    <a href="default.aspx">首页</a> | <a href="photo.aspx">相册</a> | <a href="about.aspx">关于</a> | <a href="admin/setting.aspx">管理</a>
    <asp:Repeater ID="rpt_lists" runat="server">
        <ItemTemplate>
            <div class="article">
                <%# GetAvtor(Eval("avtor")) %>
                <h3><a href="detail.aspx?id=<%# Eval("id") %>"><%# Eval("title") %></a></h3>
                <p class="info"><a href="default.aspx?catid=<%# Eval("catid") %>"><%# Eval("catname") %></a>
                    <%# Eval("adddate", "{0:yyyy-MM-dd HH:mm}") %> 阅读(<%# Eval("click") %>) 评论(<%# Eval("comment") %>)</p>
                <div class="intro"><%# Eval("intro") %></div>
                <p class="tags"><%# GetTag(Eval("tags").ToString()) %></p>
            </div>
        </ItemTemplate>
    </asp:Repeater>
    <asp:Label ID="lbl_pg" runat="server" />
</body>
</html>
