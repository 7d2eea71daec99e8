<%@ Page Language="C#" AutoEventWireup="true" Inherits="Dotnet.Admin.Upload" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>上传头像</title>
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <p>选择一张图片（jpg、png、gif、bmp），上传后裁剪。</p>
        <p><asp:FileUpload ID="f" runat="server" accept="image/*" /></p>
        <p><asp:Button ID="Button1" runat="server" Text="上传" OnClick="Button1_Click" /></p>
    </form>
</body>
</html>
