<%@ Page Language="C#" AutoEventWireup="true" Inherits="Dotnet.Admin.Upload2" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>裁剪头像</title>
    <style>
        #pic { position: relative; display: inline-block; cursor: crosshair; user-select: none; }
        #pic img { display: block; max-width: none; }
        #sel { position: absolute; border: 1px dashed #f00; background: rgba(255, 0, 0, .15); pointer-events: none; }
        input[type=number] { width: 70px; }
    </style>
</head>
<body>
    <form id="form1" runat="server">
    <% if (Session["orginFile"] == null) { %>
        <p>请先 <a href="upload.aspx">上传图片</a>。</p>
    <% } else { %>
        <p>在图片上拖动选出头像区域，或直接填写坐标（像素）。</p>
        <p>
            x1 <input type="number" name="x1" id="x1" value="0" min="0" />
            y1 <input type="number" name="y1" id="y1" value="0" min="0" />
            x2 <input type="number" name="x2" id="x2" value="200" min="1" />
            y2 <input type="number" name="y2" id="y2" value="200" min="1" />
            <asp:Button ID="Button1" runat="server" Text="裁剪并保存" OnClick="Button1_Click" OnClientClick="return checkBox();" />
            <a href="upload.aspx">重新上传</a>
        </p>
        <div id="pic"><img id="img" src="<%= HttpUtility.HtmlAttributeEncode(Session["orginFile"].ToString()) %>" alt="" draggable="false" /><div id="sel"></div></div>
        <script>
            (function () {
                var img = document.getElementById('img'), sel = document.getElementById('sel'), start = null;
                function v(id, n) { if (n === undefined) return +document.getElementById(id).value; document.getElementById(id).value = Math.round(n); }
                function show() { sel.style.left = v('x1') + 'px'; sel.style.top = v('y1') + 'px'; sel.style.width = (v('x2') - v('x1')) + 'px'; sel.style.height = (v('y2') - v('y1')) + 'px'; }
                function at(e) { var r = img.getBoundingClientRect(); return [Math.max(0, Math.min(img.naturalWidth, e.clientX - r.left)), Math.max(0, Math.min(img.naturalHeight, e.clientY - r.top))]; }
                function onload() { v('x2', Math.min(v('x2'), img.naturalWidth)); v('y2', Math.min(v('y2'), img.naturalHeight)); show(); }
                if (img.complete) onload(); else img.onload = onload;
                img.onmousedown = function (e) { start = at(e); e.preventDefault(); };
                document.onmousemove = function (e) {
                    if (!start) return;
                    var p = at(e);
                    v('x1', Math.min(start[0], p[0])); v('y1', Math.min(start[1], p[1])); v('x2', Math.max(start[0], p[0])); v('y2', Math.max(start[1], p[1])); show();
                };
                document.onmouseup = function () { start = null; };
                ['x1', 'y1', 'x2', 'y2'].forEach(function (id) { document.getElementById(id).oninput = show; });
                window.checkBox = function () {
                    var ok = v('x2') > v('x1') && v('y2') > v('y1') && v('x2') <= img.naturalWidth && v('y2') <= img.naturalHeight;
                    if (!ok) alert('请在图片范围内选出区域');
                    return ok;
                };
            })();
        </script>
    <% } %>
    </form>
</body>
</html>
