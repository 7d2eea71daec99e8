// Jobs A1–A9 and A19 through the running site.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Same collection as AdminTests; xUnit passes the shared Site fixture to the constructor, so the
/// install has run before any test here.
/// </summary>
[Collection("site")]
public class PublicTests
{
    readonly Site site;
    public PublicTests(Site site) => this.site = site;

    [Fact]
    public async Task InstallerBuildsTheDatabaseThenRefusesEmptyFieldsAndASecondRun()
    {
        // The fixture's install answer is the failure message, so a broken install shows why.
        Assert.True(File.Exists(Path.Combine(Site.Dir, "install/lock.txt")), site.InstallAnswer);
        string config = File.ReadAllText(Path.Combine(Site.Dir, "web.config"));
        // The installer writes the server from its form into web.config's connection string, for
        // catalog blog.
        Assert.Contains("Data Source=" + Site.SqlServer + ";Initial Catalog=blog", config);
        var c = Site.Client();
        // An empty server field is refused; a full form is refused next because lock.txt still
        // exists.
        Assert.Contains("参数无法为空", (await Site.Post(c, "install/default.aspx", "Button1", ("svr", ""), ("uid", "sa"), ("pwd", "x"))).Body);
        Assert.Contains("请先删除install下的lock.txt文件", (await Site.Post(c, "install/default.aspx", "Button1", ("svr", Site.SqlServer), ("uid", "sa"), ("pwd", "x"))).Body);

        // Installing again into the filled database: the script fails, so nothing is marked installed.
        string lockFile = Path.Combine(Site.Dir, "install/lock.txt");
        // lock.txt is removed to reach the install script itself: the second run must fail on the
        // filled database, leave no lock.txt and keep web.config unchanged. finally writes
        // lock.txt back, because Site's constructor installs again whenever the file is missing.
        File.Delete(lockFile);
        try
        {
            var again = await Site.Post(c, "install/default.aspx", "Button1", ("svr", Site.SqlServer), ("db", "blog"), ("uid", "sa"), ("pwd", "x"));
            Assert.Contains("An error occured", again.Body);
            Assert.False(File.Exists(lockFile));
            Assert.Equal(config, File.ReadAllText(Path.Combine(Site.Dir, "web.config")));
        }
        finally { File.WriteAllText(lockFile, "1"); }
    }

    [Fact]
    public async Task HomeListsArticlesWithCategoryTagsAndBlogName()
    {
        var c = Site.Client();
        // Category 1 holds the seeded welcome article; an unknown category lists nothing.
        string home = (await Site.Get(c, "default.aspx?catid=1")).Body;
        Assert.Matches(@"<title>\s*我的博客--power by", home);
        Assert.Contains("欢迎使用博客", home);
        Assert.Contains("默认分类", home);
        Assert.Contains("<span class=\"tag\">欢迎</span>", home);
        Assert.DoesNotContain("欢迎使用博客", (await Site.Get(c, "default.aspx?catid=999")).Body);
    }

    [Fact]
    public async Task PagerSplitsTheListNewestFirst()
    {
        // Rows go straight into the database file through Site.Sql: a category 2 and 11 articles
        // with the same date, titled "paged 0" to "paged 10".
        Site.Sql("insert into category (catid, catname) values (2, 'paging')");
        for (int i = 0; i < 11; i++)
            Site.Sql("insert into article (catid, title, intro, content, tags, avtor, adddate, click, comment) values (2, 'paged " + i + "', '', '', '', '', '2026-01-01 00:00:00', 0, 0)");
        var c = Site.Client();
        string first = (await Site.Get(c, "default.aspx?catid=2")).Body, second = (await Site.Get(c, "default.aspx?catid=2&currentpage=2")).Body;
        // The asserts imply ten per page, last inserted first: page 1 runs from paged 10 down to
        // paged 1, page 2 holds paged 0. The "<" after the number keeps "paged 1" from matching
        // "paged 10".
        Assert.Contains("paged 10", first);
        Assert.Contains("paged 1<", first);
        Assert.Contains("default.aspx?catid=2&currentpage=2", first);
        Assert.DoesNotContain("paged 1<", second);
        Assert.Contains("paged 0<", second);
    }

    [Fact]
    public async Task DetailShowsTheArticleAndClickCountsAView()
    {
        var c = Site.Client();
        string page = (await Site.Get(c, "detail.aspx?id=1")).Body;
        Assert.Matches("id=\"hf_title\"[^>]*value=\"欢迎使用博客\"", page);
        Assert.Contains("这是第一篇文章，可以在后台修改或删除。", page);
        // The view count is read from the page, then click.aspx must raise it by exactly one; e.g.
        // 阅读(4) becomes 阅读(5).
        int before = int.Parse(Regex.Match(page, @"阅读\((\d+)\)").Groups[1].Value);
        await Site.Get(c, "click.aspx?id=1");
        string after = (await Site.Get(c, "detail.aspx?id=1")).Body;
        Assert.Contains("阅读(" + (before + 1) + ")", after);
        // An article id that does not exist answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Site.Get(c, "detail.aspx?id=99999")).Status);
    }

    [Fact]
    public async Task CommentsWaitForApprovalAndComeTenAPage()
    {
        var c = Site.Client();
        // Eleven comments on article 1. Values are percent-escaped before FormUrlEncodedContent
        // encodes them again, and the nicknames read back below are plain, so the page must undo
        // that escaping.
        for (int i = 1; i <= 11; i++)
            await c.PostAsync("comment.aspx", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["id"] = "1", ["nickname"] = Uri.EscapeDataString("读者" + i), ["comment"] = Uri.EscapeDataString("<b>第" + i + "条</b>") }));
        // Unapproved comments are not listed: the JSON is an empty array.
        Assert.Equal("[]", (await Site.Get(c, "comment.aspx?t=getcomm&id=1&pageIndex=1")).Body.Trim());

        // Approves every comment in the database directly, without the admin page.
        Site.Sql("update comments set ispass=1");
        var first = JsonDocument.Parse((await Site.Get(c, "comment.aspx?t=getcomm&id=1")).Body).RootElement;
        var second = JsonDocument.Parse((await Site.Get(c, "comment.aspx?t=getcomm&id=1&pageIndex=2")).Body).RootElement;
        // Without pageIndex the first page comes back: ten comments, newest first, so 读者11 leads
        // and page 2 holds only 读者1; markup in the text arrives HTML-escaped.
        Assert.Equal(10, first.GetArrayLength());
        Assert.Equal("读者11", first[0].GetProperty("nickname").GetString());
        Assert.Equal("&lt;b&gt;第11条&lt;/b&gt;", first[0].GetProperty("contents").GetString());
        Assert.Equal("读者1", second[0].GetProperty("nickname").GetString());
        Assert.Equal(1, second.GetArrayLength());
    }

    [Fact]
    public async Task PhotoPageShowsPhotosNewestFirst()
    {
        // Two photos a day apart: the later one must come first in the page, and the link goes to
        // the original, not the thumbnail.
        Site.Sql("insert into photo (thumpath, opath, createdate, title) values ('/uploads/old-s.jpg', '/uploads/old.jpg', '2026-01-01 00:00:00', '')");
        Site.Sql("insert into photo (thumpath, opath, createdate, title) values ('/uploads/new-s.jpg', '/uploads/new.jpg', '2026-01-02 00:00:00', '')");
        string page = (await Site.Get(Site.Client(), "photo.aspx")).Body;
        Assert.True(page.IndexOf("/uploads/new-s.jpg") < page.IndexOf("/uploads/old-s.jpg"));
        Assert.Contains("href=\"/uploads/old.jpg\"", page);
    }

    [Fact]
    public async Task AboutShowsAboutTxtAndJqueryIsServedAs1Js()
    {
        var c = Site.Client();
        // Compared trimmed, so whitespace around the file's text does not matter.
        string text = File.ReadAllText(Path.Combine(Site.Dir, "app_data/about.txt")).Trim();
        Assert.Contains(text, (await Site.Get(c, "about.aspx")).Body);
        Assert.Contains("jQuery", (await Site.Get(c, "1.js")).Body);
    }

    [Fact]
    public async Task LoginSetsCookiesAndReturnsWhileAWrongPasswordIsRefused()
    {
        var c = Site.Client();
        // A wrong password answers with a page carrying the refusal, not a redirect.
        Assert.Contains("密码不正确", (await Site.Post(c, "login.aspx", "btn_login", ("txt_username", Site.AdminUser), ("txt_pwd", "wrong"))).Body);
        // ReturnUrl is percent-encoded; after a good login the 302 points at the decoded
        // /admin/comment.aspx, and the cookie kept in c opens that page.
        var ok = await Site.Post(c, "login.aspx?ReturnUrl=%2fadmin%2fcomment.aspx", "btn_login", ("txt_username", Site.AdminUser), ("txt_pwd", Site.AdminPassword));
        Assert.Equal(HttpStatusCode.Found, ok.Status);
        Assert.Equal("/admin/comment.aspx", ok.Location.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await Site.Get(c, "admin/comment.aspx")).Status);

        // Logging out redirects to default.aspx, after which the same client is sent to login.aspx
        // again.
        var bye = await Site.Get(c, "loginout.aspx");
        Assert.EndsWith("default.aspx", bye.Location.OriginalString);
        Assert.Contains("login.aspx", (await Site.Get(c, "admin/comment.aspx")).Location.OriginalString);
    }
}
