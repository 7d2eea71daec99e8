<%@ Page Language="C#" MasterPageFile="~/admin/admin.master" AutoEventWireup="true" Inherits="blog.admin.photo" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <p>
        <input type="file" id="pic" accept="image/*" />
        <input type="button" value="上传图片" onclick="upload()" />
        <span id="msg"></span>
    </p>
    <script>
        // api/uploadpic.aspx saves the posted file, its 250x250 thumbnail and the photo row.
        function upload() {
            var f = document.getElementById('pic').files[0];
            if (!f) { alert('请选择文件'); return; }
            var fd = new FormData();
            fd.append('pic', f);
            document.getElementById('msg').textContent = '上传中…';
            fetch('../api/uploadpic.aspx', { method: 'POST', body: fd, credentials: 'same-origin' })
                .then(function () { location.href = 'photo.aspx'; });
        }
    </script>
    <asp:SqlDataSource ID="sds" runat="server" ConnectionString="<%$ ConnectionStrings:connectionString %>"
        SelectCommand="select id, thumpath, opath, createdate, title from photo order by id desc" />
    <asp:GridView ID="GridView1" runat="server" DataSourceID="sds" AutoGenerateColumns="false" DataKeyNames="id"
        AllowPaging="true" PageSize="20" EmptyDataText="暂无图片">
        <Columns>
            <asp:BoundField DataField="id" HeaderText="编号" />
            <asp:TemplateField HeaderText="图片">
                <ItemTemplate><a href="<%# Eval("opath") %>" target="_blank"><img src="<%# Eval("thumpath") %>" alt="" /></a></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="title" HeaderText="标题" />
            <asp:BoundField DataField="createdate" HeaderText="上传时间" DataFormatString="{0:yyyy-MM-dd HH:mm}" />
        </Columns>
    </asp:GridView>
</asp:Content>
