<%@ Page Language="C#" AutoEventWireup="true" Inherits="SimlpeUploadFile" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>上传</title>
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <p><asp:FileUpload ID="f" runat="server" /></p>
        <p><asp:CheckBox ID="cb_ys" runat="server" Text="压缩图片（不超过 1000×1500）" /></p>
        <p><asp:Button ID="Button1" runat="server" Text="上传" OnClick="Button1_Click" /></p>
    </form>
</body>
</html>
