<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.admin.comm_action" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>评论操作</title>
</head>
<body>
    <p>操作成功。<a href="comment.aspx">返回评论列表</a></p>
    <script>location.replace(document.referrer.indexOf('comment.aspx') >= 0 ? document.referrer : 'comment.aspx');</script>
</body>
</html>
