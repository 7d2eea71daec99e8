<%@ Page Language="C#" AutoEventWireup="true" Inherits="blog.admin.avtor" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>头像</title>
</head>
<body>
    <form id="form1" runat="server">
        <p><a href="setting.aspx">网站设置</a> 里的“上传头像”打开 <a href="upload.aspx">上传头像</a>：上传一张图片，裁剪后生成 200×200 的头像。</p>
    </form>
</body>
</html>
