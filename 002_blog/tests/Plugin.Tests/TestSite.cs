// A site for one test: the host stand-in loading BlogPlugin on its own SQLite file, with helpers
// that send requests through it as a browser or API client would.
using System.Text.Json.Nodes;
using NorreRo.Host;
using NorreRo.Plugin;
using NorreRo.Plugin.Blog;

namespace Plugin.Tests;

/// <summary>
/// Only StartAsync creates an instance, so every helper below works on a host whose StartAsync has
/// already completed.
/// </summary>
public sealed class TestSite
{
    public PluginHost Host { get; }
    public string File { get; }

    private TestSite(PluginHost host, string file) { Host = host; File = file; }

    /// <summary>
    /// Temporary database files that StartAsync named itself, shared by all instances; the static
    /// constructor registers their deletion once, and they are removed only when the process exits,
    /// so each site keeps its file for the whole run.
    /// </summary>
    private static readonly List<string> Files = [];
    static TestSite() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Files.ForEach(System.IO.File.Delete);

    /// <summary>
    /// languages is split on commas only, without trimming, so "de,en" gives the two locales de and
    /// en.
    /// </summary>
    public static async Task<TestSite> StartAsync(string culture = "de", string languages = "de,en", bool ai = true,
        bool admin = false, string? file = null)
    {
        // A null file gets a fresh name such as blog-test-<32 hex digits>.db in the temp folder
        // and is recorded for deletion. A file the caller passes is not recorded, so a second site
        // can reopen the first one's data. The lock guards the shared list when tests start sites
        // in parallel.
        if (file is null) lock (Files) Files.Add(file = Path.Combine(Path.GetTempPath(), $"blog-test-{Guid.NewGuid():N}.db"));
        var host = new PluginHost(new HostSettings
        {
            Culture = culture, Languages = languages.Split(','), Ai = ai, Admin = admin,
            Origin = "https://example.org", DataFile = file,
        }, new BlogPlugin());
        await host.StartAsync();
        return new TestSite(host, file);
    }

    public IDataTable Posts => Host.Table("posts");

    public Task<HostResponse> Get(string url) => Send("GET", url, []);
    public Task<HostResponse> Post(string url, params (string Name, string Value)[] form) => Send("POST", url, form);

    private Task<HostResponse> Send(string method, string url, (string, string)[] form)
    {
        // Splits at the first '?': "/blog?q=a+b&page" gives path "/blog" and Query {q: "a b",
        // page: ""}. Plus turns into a space before unescaping, keys stay as written, and a
        // repeated key or form name makes ToDictionary throw.
        var parts = url.Split('?', 2);
        var query = (parts.Length > 1 ? parts[1] : "").Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1].Replace('+', ' ') : ""));
        return Host.HandleAsync(new HostRequest(method, parts[0]) { Query = query, Form = form.ToDictionary(f => f.Item1, f => f.Item2) });
    }

    /// <summary>
    /// The operation's answer must be a JSON object, else the cast throws; a null answer comes back
    /// as null despite the non-nullable type.
    /// </summary>
    public async Task<JsonObject> Op(string name, string json) =>
        (JsonObject)(await Host.OperationAsync(name, JsonNode.Parse(json)))!;

    /// <summary>A JSON post to the host's API, answered as a JSON object.</summary>
    public async Task<JsonObject> Api(string path, string json) =>
        (JsonObject)JsonNode.Parse((await Host.HandleAsync(new HostRequest("POST", path) { Body = json })).Body)!;

    /// <summary>Runs an answer's undo entry as the operation it names.</summary>
    public Task<JsonObject> Undo(JsonObject answer) =>
        Op((string)answer["undo"]!["name"]!, answer["undo"]!["args"]!.ToJsonString());

    /// <summary>
    /// Only the first answer the host returns for the event is kept; with none it gives null.
    /// </summary>
    public async Task<JsonNode?> Event(string name, string json) =>
        (await Host.EventAsync(name, JsonNode.Parse(json))).FirstOrDefault();

    /// <summary>Stores a post as is (dates, locale and state chosen by the test).</summary>
    public Task<long> Insert(string title, string locale = "de", bool published = true, DateTime? at = null,
        string tags = "", string content = "", string group = "", DateTime? updated = null) =>
        Posts.InsertAsync(BlogStore.ToValues(new BlogPost
        {
            Title = title, Slug = PluginText.Slugify(title), Locale = locale, IsPublished = published, Tags = tags,
            ContentHtml = content, PublishedAt = at ?? DateTime.UtcNow.AddMinutes(-1), TranslationGroup = group,
            UpdatedAt = updated ?? DateTime.UtcNow,
        }));

    /// <summary>
    /// A missing id gives null here despite the return type; the ! only silences the compiler.
    /// </summary>
    public async Task<BlogPost> Read(long id) => (await BlogStore.GetAsync(Posts, id))!;

    /// <summary>
    /// A context for an empty, non-admin request; the empty default locale is passed on unchanged.
    /// </summary>
    public PluginContext Context(string locale = "") => Host.Context(new RequestData(), locale, admin: false);
}
