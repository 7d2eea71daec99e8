// Jobs A10–A18 through the running site, signed in as the seeded admin, plus the rules they rest on.
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Joins the "site" collection, so these tests share one Site fixture and xUnit does not run them
/// in parallel with PublicTests, which changes the same site, database and files.
/// </summary>
[Collection("site")]
public class AdminTests
{
    /// <summary>
    /// Name prefix of the admin pages' form controls, as in "ctl00$main$txt_beian"; fields and
    /// buttons are posted under these full names.
    /// </summary>
    const string Main = "ctl00$main$";

    // An 8x8 24-bit BMP, red.
    static readonly byte[] Bmp = MakeBmp(8, 8);

    /// <summary>
    /// A 14-byte file header and a 40-byte info header (54 bytes), then w*h pixels of 3 bytes; for
    /// 8x8 the size is 54 + 192 = 246. Rows are not padded, which matches the format only when w*3
    /// is a multiple of 4, as it is for 8.
    /// </summary>
    static byte[] MakeBmp(int w, int h)
    {
        int size = 54 + w * h * 3;
        var b = new byte[size];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        // Offsets 2, 10, 14, 18 and 22 take 4-byte values: file size, start of pixel data, info
        // header size, width and height; 26 and 28 then set one plane and 24 bits per pixel.
        BitConverter.GetBytes(size).CopyTo(b, 2);
        BitConverter.GetBytes(54).CopyTo(b, 10);
        BitConverter.GetBytes(40).CopyTo(b, 14);
        BitConverter.GetBytes(w).CopyTo(b, 18);
        BitConverter.GetBytes(h).CopyTo(b, 22);
        b[26] = 1; b[28] = 24;
        // Pixels are stored blue, green, red, so only the third byte of each is set and the image
        // is pure red.
        for (int i = 54; i < size; i += 3) b[i + 2] = 255;
        return b;
    }

    /// <summary>
    /// Maps a site path to the deployed folder: "/uploads/a.bmp" becomes Dir/uploads/a.bmp. The
    /// slash is trimmed because Path.Combine would otherwise return the rooted path alone.
    /// </summary>
    static string Local(string sitePath) => Path.Combine(Site.Dir, sitePath.TrimStart('/'));

    /// <summary>
    /// Returns the first capture group of the first match; no match fails the test with the pattern
    /// and the whole body in the message.
    /// </summary>
    static string Match(string body, string pattern)
    {
        var m = Regex.Match(body, pattern);
        Assert.True(m.Success, $"no {pattern} in: {body}");
        return m.Groups[1].Value;
    }

    [Fact]
    public async Task Anonymous_admin_and_api_go_to_login()
    {
        // Client() has no cookies and does not follow redirects, so the 302 and its Location can
        // be checked directly.
        foreach (var path in new[] { "admin/setting.aspx", "api/uploadpic.aspx" })
        {
            var a = await Site.Get(Site.Client(), path);
            Assert.Equal(HttpStatusCode.Found, a.Status);
            Assert.Contains("login.aspx", a.Location.ToString());
        }
    }

    [Fact]
    public async Task A10_upload_into_editor()
    {
        // The upload page answers with a script that hands the new img tag to the editor in the
        // parent window and closes the dialog; the image path, under a year-month folder, is read
        // from that script and must exist on disk.
        var a = await Site.PostFile(await Site.Admin(), "SimlpeUploadFile.aspx?t=img", "Button1", "f", "a.bmp", Bmp);
        Assert.Contains("parent.tinyMCE.execCommand('mceReplaceContent'", a.Body);
        Assert.Contains("parent.layer.closeAll()", a.Body);
        Assert.True(File.Exists(Local(Match(a.Body, @"<img src=(/uploads/\d{4}-\d{2}/[^ ]+\.bmp)"))));
    }

    [Fact]
    public async Task Refused_extension()
    {
        // The refusal message names the rejected extension.
        var a = await Site.PostFile(await Site.Admin(), "SimlpeUploadFile.aspx?t=file", "Button1", "f", "a.exe", new byte[] { 77, 90 });
        Assert.Contains("禁止上传.exe类型的文件", a.Body);
    }

    [Fact]
    public async Task No_file_chosen()
    {
        // Site.Post sends a url-encoded form with no file part at all.
        var a = await Site.Post(await Site.Admin(), "SimlpeUploadFile.aspx?t=img", "Button1");
        Assert.Contains("请选择文件", a.Body);
    }

    [Fact]
    public async Task A11_setting_saves_config()
    {
        var c = await Site.Admin();
        var page = (await Site.Get(c, "admin/setting.aspx")).Body;
        Assert.Contains("id=\"txt_avtor\"", page);
        Assert.Contains("tinymce.min.js", page);
        // every field as the page shows it, with the record number changed
        var fields = Regex.Matches(page, "<input[^>]*type=\"text\"[^>]*>").Select(m => m.Value)
            .Select(i => (Match(i, "name=\"([^\"]*)\""), WebUtility.HtmlDecode(Regex.Match(i, "value=\"([^\"]*)\"").Groups[1].Value)))
            .Concat(Regex.Matches(page, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>\r?\n?([^<]*)</textarea>")
                .Select(m => (m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))))
            .Where(f => f.Item1 != Main + "txt_beian").Append((Main + "txt_beian", "ICP-A11")).ToArray();
        // Text inputs and textareas are read back as the page shows them and HTML-decoded, since
        // FormUrlEncodedContent sends raw values; the textarea pattern allows the line break right
        // after the opening tag. Only txt_beian is replaced, and the blog name check after saving
        // shows that the other fields came through unchanged.
        var a = await Site.Post(c, "admin/setting.aspx", Main + "btn_save", fields);
        Assert.Contains("保存成功", a.Body);
        page = (await Site.Get(c, "admin/setting.aspx")).Body;
        Assert.Contains("value=\"ICP-A11\"", page);
        Assert.Contains(WebUtility.HtmlEncode(fields.First(f => f.Item1 == Main + "txt_blogname").Item2), page);
    }

    [Fact]
    public async Task A12_about_text_saved()
    {
        // about.txt is read first and written back in finally, so the file is left as before
        // whether or not the save works.
        var file = Local("app_data/about.txt");
        var old = File.ReadAllText(file);
        try
        {
            var c = await Site.Admin();
            Assert.Contains("SimlpeUploadFile.aspx?t=", (await Site.Get(c, "admin/About.aspx")).Body);
            // The saved HTML must reach the file exactly, with nothing encoded or added.
            await Site.Post(c, "admin/About.aspx", Main + "btn_save", (Main + "txt_question", "<p>A12 about</p>"));
            Assert.Equal("<p>A12 about</p>", File.ReadAllText(file));
        }
        finally { File.WriteAllText(file, old); }
    }

    [Fact]
    public async Task A13_change_password()
    {
        var c = await Site.Admin();
        // The password is set back in finally through the same signed-in client c, so Site.Admin()
        // in later tests still logs in with AdminPassword.
        try
        {
            var a = await Site.Post(c, "admin/changepw.aspx", Main + "btn_login", (Main + "txt_username", Site.AdminUser), (Main + "txt_pwd", "A13-new"));
            Assert.Contains("修改成功", a.Body);
            // A fresh client proves the new password: a successful login answers 302, a refused
            // one a page with a message.
            var login = await Site.Post(Site.Client(), "login.aspx", "btn_login", ("txt_username", Site.AdminUser), ("txt_pwd", "A13-new"));
            Assert.Equal(HttpStatusCode.Found, login.Status);
        }
        finally
        {
            await Site.Post(c, "admin/changepw.aspx", Main + "btn_login", (Main + "txt_username", Site.AdminUser), (Main + "txt_pwd", Site.AdminPassword));
        }
    }

    [Fact]
    public async Task A14_comment_approved_then_deleted()
    {
        // A unique nickname picks this comment's row out of every comment listed.
        var nick = "a14" + Guid.NewGuid().ToString("N")[..8];
        // comment.aspx takes a plain form post for article 1, with no view state, so Site.Post is
        // not needed.
        await Site.Client().PostAsync("comment.aspx", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = "1", ["nickname"] = nick, ["comment"] = "A14 text" }));
        var c = await Site.Admin();
        // Splits the list page at each <tr> and gives the piece holding the nickname, or null once
        // the comment is gone.
        string Row(string body) => body.Split("<tr>").FirstOrDefault(r => r.Contains(nick));
        var row = Row((await Site.Get(c, "admin/comment.aspx")).Body);
        Assert.Contains("未审核", row);
        // The link is HTML-encoded in the page, hence &amp; in the pattern and a plain & in the
        // request built from it.
        var id = Match(row, @"comm_action\.aspx\?t=setpass&amp;id=(\d+)");
        await Site.Get(c, "admin/comm_action.aspx?t=setpass&id=" + id);
        Assert.Contains("已审核", Row((await Site.Get(c, "admin/comment.aspx")).Body));
        await Site.Get(c, "admin/comm_action.aspx?t=del&id=" + id);
        Assert.Null(Row((await Site.Get(c, "admin/comment.aspx")).Body));
    }

    [Fact]
    public async Task A15_photo_upload_with_thumbnail()
    {
        var c = await Site.Admin();
        // No button: the API takes the file alone, under the field "pic".
        var up = await Site.PostFile(c, "api/uploadpic.aspx", null, "pic", "p.bmp", Bmp);
        Assert.Equal(HttpStatusCode.OK, up.Status);
        var page = (await Site.Get(c, "admin/photo.aspx")).Body;
        Assert.Contains("个人相册", page);
        // The gallery links the original .bmp and shows a .jpg thumbnail; both files must be on
        // disk.
        Assert.True(File.Exists(Local(Match(page, "href=\"(/uploads/[^\"]+\\.bmp)\""))));
        Assert.True(File.Exists(Local(Match(page, "<img src=\"(/uploads/[^\"]+\\.jpg)\""))));
        // A file that is no picture gives a 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await Site.PostFile(c, "api/uploadpic.aspx", null, "pic", "p.txt", "no picture"u8.ToArray())).Status);
    }

    [Fact]
    public async Task A16_backup_written()
    {
        // Two seconds of slack for timestamp resolution; LastWriteTime is local time like
        // DateTime.Now, so the two compare directly.
        var start = DateTime.Now.AddSeconds(-2);
        var a = await Site.Post(await Site.Admin(), "admin/DbTool.aspx", Main + "btn_back");
        Assert.Contains("操作成功", a.Body);
        // Passes when any non-empty .bak file in dbback was written since start, whatever its
        // name.
        Assert.Contains(new DirectoryInfo(Local("dbback")).GetFiles("*.bak"), f => f.Length > 0 && f.LastWriteTime >= start);
    }

    [Fact]
    public async Task A17_avatar_upload_and_crop()
    {
        var c = await Site.Admin();
        // Redirects are not followed, so the step on to the crop page shows in Location.
        var up = await Site.PostFile(c, "admin/upload.aspx", "Button1", "f", "a.bmp", Bmp);
        Assert.EndsWith("upload2.aspx", up.Location.ToString());
        Assert.Matches(@"<img id=""img"" src=""/uploads/", (await Site.Get(c, "admin/upload2.aspx")).Body);
        // Crop box from (1,1) to (5,6), inside the 8x8 picture.
        var a = await Site.Post(c, "admin/upload2.aspx", "Button1", ("x1", "1"), ("y1", "1"), ("x2", "5"), ("y2", "6"));
        // The answer script writes the cropped thumbnail's path, a file named S followed by
        // digits, into the txt_avtor field.
        var thumb = Match(a.Body, @"getElementById\('txt_avtor'\)\.value = '(/uploads/[^']+/S\d+\.jpg)'");
        Assert.True(File.Exists(Local(thumb)));
    }

    [Fact]
    public async Task A18_addin_and_avtor_open()
    {
        var c = await Site.Admin();
        // Only checks that both pages open for the admin and show their upload controls.
        Assert.Contains("cb_addin", (await Site.Get(c, "admin/AddIn.aspx")).Body);
        var a = await Site.Get(c, "admin/avtor.aspx");
        Assert.Equal(HttpStatusCode.OK, a.Status);
        Assert.Contains("upload.aspx", a.Body);
    }
}
