<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.detail" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>文章</title>
    <script src="1.js"></script>
</head>
<body>
    <a href="default.aspx">首页</a> | <a href="photo.aspx">相册</a> | <a href="about.aspx">关于</a>
    <asp:HiddenField ID="hf_title" runat="server" />
    <asp:FormView ID="fv_detail" runat="server" RenderOuterTable="false">
        <ItemTemplate>
            <h2><%# Eval("title") %></h2>
            <p class="info"><a href="default.aspx?catid=<%# Eval("catid") %>"><%# Eval("catname") %></a>
                <%# Eval("adddate", "{0:yyyy-MM-dd HH:mm}") %> 阅读(<%# Eval("click") %>)</p>
            <div class="content"><%# Eval("content") %></div>
            <p class="tags"><%# GetTag(Eval("tags").ToString()) %></p>
        </ItemTemplate>
    </asp:FormView>
    <h3>评论</h3>
    <div id="comments"></div>
    <a href="javascript:;" id="more">更多评论</a>
    <p>昵称 <input id="nickname" /></p>
    <p><textarea id="comment" rows="4" cols="60"></textarea></p>
    <button type="button" id="send">发表评论</button> <span id="msg"></span>
    <script>
        var aid = <%= id %>, pageIndex = 0;
        $.get("click.aspx", { id: aid });
        function load() {
            pageIndex++;
            $.getJSON("comment.aspx", { t: "getcomm", id: aid, pageIndex: pageIndex }, function (rows) {
                $.each(rows, function (i, r) {
                    $("#comments").append($("<div class=comment>").append($("<b>").html(r.nickname), ": ", $("<span>").html(r.contents)));
                });
                $("#more").toggle(rows.length == 10);
            });
        }
        $("#more").click(load);
        $("#send").click(function () {
            $.post("comment.aspx", { id: aid, nickname: encodeURIComponent($("#nickname").val()), comment: encodeURIComponent($("#comment").val()) }, function () {
                $("#comment").val("");
                $("#msg").text("评论已提交");
            });
        });
        load();
    </script>
</body>
</html>
