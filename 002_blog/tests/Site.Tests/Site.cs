// The running site as the tests reach it: SITE_URL (the nginx address) and SITE_DIR (its deployed
// folder). The fixture installs the blog once through install/default.aspx, as a person would.
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

public class Site
{
    public static readonly string Url = (Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8088").TrimEnd('/') + "/";
    public static readonly string Dir = Environment.GetEnvironmentVariable("SITE_DIR") ?? Path.Combine(AppContext.BaseDirectory, "../../../../../site");
    public static readonly string SqlServer = Environment.GetEnvironmentVariable("SQL_SERVER") ?? "127.0.0.1,14330";
    public static readonly string Data = Environment.GetEnvironmentVariable("DATA") ?? Path.Combine(Dir, "../sqldata");
    public const string AdminUser = "admin", AdminPassword = "admin888";

    public string InstallAnswer { get; }

    public Site()
    {
        // Under Mono the rewrite of web.config restarts the application at once, and the answer
        // of the request that wrote it may be cut off; the installed files tell what it did.
        if (!File.Exists(Path.Combine(Dir, "install/lock.txt")))
            try
            {
                InstallAnswer = Post(Client(), "install/default.aspx", "Button1",
                    ("svr", SqlServer), ("db", "blog"), ("uid", "sa"), ("pwd", "blog")).Result.Body;
            }
            catch (AggregateException e) when (e.InnerException is HttpRequestException) { InstallAnswer = e.Message; }
    }

    public record Answer(HttpStatusCode Status, string Body, Uri Location);

    public static HttpClient Client(bool follow = false) =>
        new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = follow }) { BaseAddress = new Uri(Url) };

    public static async Task<Answer> Get(HttpClient c, string path)
    {
        var r = await c.GetAsync(path);
        return new Answer(r.StatusCode, await r.Content.ReadAsStringAsync(), r.Headers.Location);
    }

    // Posts a Web Forms page back: its hidden fields (view state, event validation) from a GET,
    // the given fields, and the button that was pressed.
    public static async Task<Answer> Post(HttpClient c, string path, string button, params (string, string)[] fields)
    {
        var form = Hidden((await Get(c, path)).Body);
        foreach (var (k, v) in fields) form[k] = v;
        if (button != null) form[button] = "x";
        var r = await c.PostAsync(path, new FormUrlEncodedContent(form));
        return new Answer(r.StatusCode, await r.Content.ReadAsStringAsync(), r.Headers.Location);
    }

    public static async Task<Answer> PostFile(HttpClient c, string path, string button, string fileField, string fileName, byte[] data, params (string, string)[] fields)
    {
        var content = new MultipartFormDataContent();
        foreach (var (k, v) in Hidden((await Get(c, path)).Body)) content.Add(new StringContent(v), k);
        foreach (var (k, v) in fields) content.Add(new StringContent(v), k);
        if (button != null) content.Add(new StringContent("x"), button);
        content.Add(new ByteArrayContent(data), fileField, fileName);
        var r = await c.PostAsync(path, content);
        return new Answer(r.StatusCode, await r.Content.ReadAsStringAsync(), r.Headers.Location);
    }

    static Dictionary<string, string> Hidden(string html) =>
        Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>").Select(m => m.Value)
            .Select(i => (Regex.Match(i, "name=\"([^\"]*)\""), Regex.Match(i, "value=\"([^\"]*)\"")))
            .Where(p => p.Item1.Success)
            .GroupBy(p => p.Item1.Groups[1].Value)
            .ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Item2.Groups[1].Value));

    // Arranges rows behind the site's back, in the SQL Server stand-in's file of the catalog "blog".
    public static void Sql(string sql)
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(Data, "blog.db"));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    // A client signed in through login.aspx as the seeded admin.
    public static async Task<HttpClient> Admin()
    {
        var c = Client();
        var a = await Post(c, "login.aspx", "btn_login", ("txt_username", AdminUser), ("txt_pwd", AdminPassword));
        Assert.Equal(HttpStatusCode.Found, a.Status);
        return c;
    }
}
