<%@ Page Language="C#" MasterPageFile="~/admin/admin.master" AutoEventWireup="true" Inherits="blog.admin.About" Title="关于页" %>
<asp:Content ContentPlaceHolderID="head" runat="server">
    <script src="../js/tinymce/tinymce.min.js"></script>
</asp:Content>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <asp:TextBox ID="txt_question" runat="server" TextMode="MultiLine" ClientIDMode="Static" Rows="20" Width="800" />
    <p><asp:Button ID="btn_save" runat="server" Text="保存" OnClick="btn_save_Click" /></p>
    <script>
        // The upload buttons open SimlpeUploadFile.aspx in a layer popup; its answer inserts into this editor and closes the popup.
        function openUpload(t) {
            layer.open({ type: 2, title: t == 'img' ? '上传图片' : '上传附件', area: ['520px', '260px'], content: '../SimlpeUploadFile.aspx?t=' + t });
        }
        tinymce.init({
            selector: '#txt_question', height: 480, menubar: false, promotion: false, branding: false, convert_urls: false,
            plugins: 'link image lists code',
            toolbar: 'undo redo | bold italic | bullist numlist | link upimg upfile | code',
            setup: function (ed) {
                ed.ui.registry.addButton('upimg', { icon: 'image', tooltip: '上传图片', onAction: function () { openUpload('img'); } });
                ed.ui.registry.addButton('upfile', { icon: 'upload', tooltip: '上传附件', onAction: function () { openUpload('file'); } });
            }
        });
    </script>
</asp:Content>
