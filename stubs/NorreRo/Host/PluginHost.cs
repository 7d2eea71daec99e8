// Stand-in for the NorreRo content host, written for this project: loads one plugin (Configure,
// tables, OnLoad hooks) and answers requests with it. No ASP.NET here; Program.cs feeds it.
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorreRo.Plugin;

namespace NorreRo.Host;

/// <summary>The host's settings (command line --name value, or environment NORRERO_NAME).</summary>
public sealed record HostSettings
{
    public string Culture { get; init; } = "de";
    /// <summary>The content languages; empty means the default culture alone.</summary>
    public IReadOnlyList<string> Languages { get; init; } = [];
    public bool Ai { get; init; } = true;
    public string Origin { get; init; } = "http://127.0.0.1:5080";
    /// <summary>Public visitors count as admins (they see scheduled posts).</summary>
    public bool Admin { get; init; }
    public string DataFile { get; init; } = Path.Combine(AppContext.BaseDirectory, "norrero.db");
    /// <summary>Where plugin assets are read from; default the plugin's source folder.</summary>
    public string? Assets { get; init; }
}

public sealed record HostRequest(string Method, string Path)
{
    public IReadOnlyDictionary<string, string> Query { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Form { get; init; } = new Dictionary<string, string>();
    /// <summary>The raw body of a JSON post.</summary>
    public string Body { get; init; } = "";
}

public sealed record HostResponse(int Status, string ContentType, string Body)
{
    public string? Location { get; init; }
}

public sealed class PluginHost
{
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
    private readonly IPlugin plugin;
    private readonly Dictionary<string, SqliteTable> tables = new(StringComparer.OrdinalIgnoreCase);
    private string? flash;

    public PluginHost(HostSettings settings, IPlugin plugin)
    {
        Settings = settings;
        this.plugin = plugin;
        Site = new HostSite(this);
        // "BlogPlugin" → "blog": the segment of its admin pages and assets.
        PluginId = plugin.GetType().Name.Replace("Plugin", "").ToLowerInvariant();
    }

    public HostSettings Settings { get; }
    public HostSite Site { get; }
    public Registry Registry { get; } = new();
    public string PluginId { get; }
    /// <summary>Every event the plugin emitted: (name, payload).</summary>
    public List<(string Name, JsonObject Payload)> Emitted { get; } = [];

    public IReadOnlyList<string> Languages => Settings.Languages.Count > 0 ? Settings.Languages : [Settings.Culture];

    /// <summary>Configure, create the tables, run the OnLoad hooks.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        plugin.Configure(Registry);
        foreach (var spec in Registry.Tables)
            tables[spec.Name] = SqliteTable.Open(Settings.DataFile, spec);
        foreach (var hook in Registry.OnLoad)
            await hook(Context(Request("GET", "/"), Settings.Culture, admin: true), ct);
    }

    public IDataTable Table(string name) =>
        tables.TryGetValue(name, out var t) ? t : throw new InvalidOperationException($"No table \"{name}\" was declared.");

    public string T(string locale, string key, object?[] args)
    {
        string? text = null;
        foreach (var c in new[] { locale, Settings.Culture, "en" })
            if (Registry.Strings.TryGetValue(c, out var table) && table.TryGetValue(key, out text)) break;
        text ??= key;
        return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }

    public PluginContext Context(RequestData request, string locale, bool admin, BlockData? block = null) =>
        new(this, request, locale, admin, block ?? new BlockData());

    private static RequestData Request(string method, string path, HostRequest? r = null, IReadOnlyDictionary<string, string>? route = null) => new()
    {
        Method = method, Path = path,
        Query = r?.Query ?? new Dictionary<string, string>(), Form = r?.Form ?? new Dictionary<string, string>(),
        Route = route ?? new Dictionary<string, string>(),
    };

    /// <summary>Runs an operation with JSON arguments; undo entries are run the same way.</summary>
    public async Task<JsonNode?> OperationAsync(string name, JsonNode? args, CancellationToken ct = default)
    {
        if (!Registry.Operations.TryGetValue(name, out var op)) throw new KeyNotFoundException($"No operation \"{name}\".");
        return await op.Handler(Context(Request("POST", "/api/op/" + name), Settings.Culture, admin: true), args, ct);
    }

    /// <summary>Every handler's non-null answer to an event.</summary>
    public async Task<IReadOnlyList<JsonNode?>> EventAsync(string name, JsonNode? payload, PluginContext? ctx = null, CancellationToken ct = default)
    {
        // The page's language, when the payload names one the site has, else the default.
        var locale = (payload?["locale"] as JsonValue)?.TryGetValue(out string? l) == true && Languages.Contains(l!.Trim().ToLowerInvariant())
            ? l.Trim().ToLowerInvariant() : Settings.Culture;
        ctx ??= Context(Request("POST", "/api/event/" + name), locale, admin: false);
        var answers = new List<JsonNode?>();
        foreach (var h in Registry.Events.GetValueOrDefault(name) ?? [])
            if (await h(ctx, payload?.DeepClone(), ct) is { } a) answers.Add(a);
        return answers;
    }

    public async Task<HostResponse> HandleAsync(HostRequest req, CancellationToken ct = default)
    {
        var seg = req.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        try
        {
            if (seg is ["assets", var id, var file] && id == PluginId) return Asset(file);
            if (seg.Length > 0 && seg[0] == "admin") return await AdminAsync(req, seg, ct);
            if (seg.Length > 0 && seg[0] == "api") return await ApiAsync(req, seg, ct);
            return await PublicAsync(req, seg, ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or JsonException)
        {
            return JsonAnswer(new JsonObject { ["status"] = "failed", ["message"] = ex.Message }, 400);
        }
    }

    // ---- public side: [/{locale}]/… routes and blocks ----

    private async Task<HostResponse> PublicAsync(HostRequest req, string[] seg, CancellationToken ct)
    {
        var locale = Settings.Culture;
        if (seg.Length > 0 && Regex.IsMatch(seg[0], "^[a-z]{2}$")) { locale = seg[0]; seg = seg[1..]; }
        bool admin = Settings.Admin;
        if (seg is ["block", var type, ..] && Registry.Blocks.TryGetValue(type, out var block))
        {
            // Block values ride in the path as key=value segments, so the block's own links keep them.
            var values = new JsonObject();
            foreach (var f in block.Spec.Fields.Where(f => f.Default is not null)) values[f.Key] = f.Default;
            foreach (var kv in seg[2..].Select(s => s.Split('=', 2)).Where(p => p.Length == 2)) values[kv[0]] = kv[1];
            var ctx = Context(Request(req.Method, req.Path, req), locale, admin, new BlockData { Type = type, Values = values });
            var r = await block.Render(ctx, ct);
            return Respond(r with { Title = T(locale, block.Spec.NameKey, []) }, locale, ctx.Request);
        }
        var rest = "/" + string.Join('/', seg);
        foreach (var (pattern, handler) in Registry.Routes)
            if (Match(pattern, rest) is { } route)
            {
                if (req.Method != "GET") return new HostResponse(405, "text/plain", "GET only");
                var ctx = Context(Request(req.Method, req.Path, req, route), locale, admin);
                return Respond(await handler(ctx, ct), locale, ctx.Request);
            }
        return Respond(PluginResult.NotFound(), locale, null);
    }

    /// <summary>Route values of a "/blog/{slug}" pattern for a path, or null.</summary>
    private static Dictionary<string, string>? Match(string pattern, string path)
    {
        string[] p = pattern.Trim('/').Split('/'), s = path.Trim('/').Split('/');
        if (p.Length != s.Length) return null;
        var values = new Dictionary<string, string>();
        for (int i = 0; i < p.Length; i++)
            if (p[i].StartsWith('{')) values[p[i].Trim('{', '}')] = s[i];
            else if (!p[i].Equals(s[i], StringComparison.OrdinalIgnoreCase)) return null;
        return values;
    }

    // ---- admin: /admin (tiles, recently edited), /admin/p/{plugin}/{page} ----

    private async Task<HostResponse> AdminAsync(HostRequest req, string[] seg, CancellationToken ct)
    {
        var loc = Settings.Culture;
        var request = Request(req.Method, req.Path, req);
        if (seg.Length == 1)
        {
            var ctx = Context(request, loc, admin: true);
            var tiles = new List<UiNode>();
            foreach (var tile in Registry.Tiles) tiles.Add(await tile(ctx, ct));
            var recent = new List<RecentItem>();
            foreach (var feed in Registry.Recent) recent.AddRange(await feed(ctx, ct));
            return Html(200, HtmlPages.Dashboard(this, tiles, recent, request, TakeFlash()));
        }
        if (seg.Length < 3 || seg[1] != "p" || seg[2] != PluginId) return Respond(PluginResult.NotFound(), loc, request);
        var rest = string.Join('/', seg[3..]);
        var pages = Registry.Sections.SelectMany(s => s.Pages).ToList();
        var page = rest.Length == 0 ? pages.FirstOrDefault(p => p.TitleKey is not null) : null;
        Dictionary<string, string>? route = page is null ? null : [];
        foreach (var p in pages)
            if (page is null && Match(p.Path, rest) is { } r) { page = p; route = r; }
        if (page is null) return Respond(PluginResult.NotFound(), loc, request);
        request = Request(req.Method, req.Path, req, route);
        var result = await page.Handler(Context(request, loc, admin: true), ct);
        return Respond(result, loc, request, adminPage: true);
    }

    private string? TakeFlash() { var f = flash; flash = null; return f; }

    private HostResponse Respond(PluginResult r, string locale, RequestData? req, bool adminPage = false)
    {
        switch (r.Kind)
        {
            case PluginResultKind.Json: return JsonAnswer(r.JsonBody, r.Status);
            case PluginResultKind.Redirect:
                flash = r.Flash;
                return new HostResponse(303, "text/plain", "") { Location = r.Location };
            case PluginResultKind.NotFound:
                return Html(404, HtmlPages.Public(this, locale, PluginResult.Page("<h1>404</h1>", "404")));
        }
        if (r.Node is not null || adminPage)
            return Html(r.Status, HtmlPages.Admin(this, r.Title,
                r.Node is null ? r.Html ?? "" : UiRenderer.Render(r.Node, req!), TakeFlash()));
        return Html(r.Status, HtmlPages.Public(this, locale, r));
    }

    // ---- JSON API ----

    private async Task<HostResponse> ApiAsync(HostRequest req, string[] seg, CancellationToken ct)
    {
        JsonNode? Body() => string.IsNullOrWhiteSpace(req.Body) ? null : JsonNode.Parse(req.Body);
        bool post = req.Method == "POST";
        switch (seg[1..])
        {
            case ["op"]:
                return JsonAnswer(new JsonArray([.. Registry.Operations.Values.Select(o => (JsonNode?)new JsonObject
                {
                    ["name"] = o.Spec.Name, ["description"] = o.Spec.Description, ["example"] = o.Spec.Example,
                    ["writes"] = o.Spec.Writes, ["undoOnly"] = o.Spec.UndoOnly,
                })]));
            case ["op", var name] when post:
                return JsonAnswer(await OperationAsync(name, Body(), ct));
            case ["undo"] when post:
                var undo = Body() as JsonObject ?? throw new InvalidOperationException("An undo entry {name, args} is expected.");
                return JsonAnswer(await OperationAsync((string?)undo["name"] ?? "", undo["args"]?.DeepClone(), ct));
            case ["event", var name] when post:
                return JsonAnswer((await EventAsync(name, Body(), null, ct)).FirstOrDefault());
            case ["search"]:
                var q = new JsonObject { ["q"] = req.Query.GetValueOrDefault("q", "") };
                if (req.Query.TryGetValue("locale", out var l)) q["locale"] = l;
                if (req.Query.TryGetValue("max", out var m)) q["max"] = int.TryParse(m, out var n) ? n : m;
                return JsonAnswer((await EventAsync("site.search", q, null, ct)).FirstOrDefault());
            case ["content-item"]:
                var item = new JsonObject { ["source"] = req.Query.GetValueOrDefault("source", "") };
                return JsonAnswer((await EventAsync("content.item", item, null, ct)).FirstOrDefault());
            case ["link-targets", ..]:
                var all = new JsonObject();
                var lctx = Context(Request("GET", req.Path, req), Settings.Culture, admin: true);
                foreach (var (id, provider) in Registry.LinkTargets)
                    if (seg.Length == 2 || seg[2] == id)
                        all[id] = new JsonArray([.. (await provider(lctx, ct)).Select(t => (JsonNode?)new JsonObject { ["title"] = t.Title, ["url"] = t.Url })]);
                return seg.Length == 2 ? JsonAnswer(all) : all.Count == 1 ? JsonAnswer(all[seg[2]]!.DeepClone()) : JsonAnswer(null, 404);
            case ["sitemap"]:
                var sctx = Context(Request("GET", req.Path, req), Settings.Culture, admin: false);
                var entries = new JsonArray();
                foreach (var provider in Registry.Sitemaps)
                    foreach (var e in await provider(sctx, ct))
                        entries.Add(new JsonObject { ["loc"] = Settings.Origin.TrimEnd('/') + e.Url, ["lastmod"] = e.LastModified?.ToString("o", CultureInfo.InvariantCulture) });
                return JsonAnswer(entries);
        }
        return JsonAnswer(null, 404);
    }

    private HostResponse Asset(string file)
    {
        var dirs = new[] { Settings.Assets, typeof(PluginHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "PluginFolder")?.Value, Path.Combine(AppContext.BaseDirectory, "assets") };
        if (Regex.IsMatch(file, @"^[\w.-]+\.(js|css)$"))
            foreach (var dir in dirs.OfType<string>())
                if (File.Exists(Path.Combine(dir, file)))
                    return new HostResponse(200, file.EndsWith(".js") ? "text/javascript; charset=utf-8" : "text/css; charset=utf-8",
                        File.ReadAllText(Path.Combine(dir, file)));
        return new HostResponse(404, "text/plain", "not found");
    }

    private static HostResponse Html(int status, string html) => new(status, "text/html; charset=utf-8", html);
    private static HostResponse JsonAnswer(JsonNode? node, int status = 200) =>
        new(status, "application/json; charset=utf-8", node?.ToJsonString(Json) ?? "null");
}

/// <summary>Everything the plugin registered in Configure.</summary>
public sealed class Registry : IPluginBuilder, IPluginDataBuilder, IPluginAdminBuilder, IPluginLifecycle
{
    public sealed record AdminPage(string Path, string? TitleKey, PluginHandler Handler);
    public sealed class Section(string titleKey, string icon) : IPluginAdminSection
    {
        public string TitleKey { get; } = titleKey;
        public string Icon { get; } = icon;
        public List<AdminPage> Pages { get; } = [];
        public IPluginAdminSection Page(string path, string? titleKey = null, PluginHandler? list = null, PluginHandler? edit = null)
        {
            Pages.Add(new AdminPage(path, titleKey, list ?? edit ?? throw new ArgumentException("A page needs a handler.")));
            return this;
        }
    }

    public Dictionary<string, Dictionary<string, string>> Strings { get; } = [];
    public List<TableSpec> Tables { get; } = [];
    public List<(string Pattern, PluginHandler Handler)> Routes { get; } = [];
    public Dictionary<string, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>>> LinkTargets { get; } = [];
    public Dictionary<string, (BlockSpec Spec, PluginHandler Render)> Blocks { get; } = [];
    public List<Section> Sections { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<UiNode>>> Tiles { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<IEnumerable<RecentItem>>>> Recent { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<IEnumerable<SitemapEntry>>>> Sitemaps { get; } = [];
    public Dictionary<string, (PluginOperationSpec Spec, PluginJsonHandler Handler)> Operations { get; } = [];
    public Dictionary<string, List<PluginJsonHandler>> Events { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task>> OnLoad { get; } = [];

    public IPluginDataBuilder Data => this;
    public IPluginAdminBuilder Admin => this;
    public IPluginLifecycle Lifecycle => this;

    public void StringsJson(string culture, string json) =>
        Strings[culture] = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];
    public void Table(string name, Action<IPluginTableBuilder> define)
    {
        var spec = new TableSpec(name);
        define(spec);
        Tables.Add(spec);
    }
    public void Route(string pattern, PluginHandler handler, PublicRouteOptions options) => Routes.Add((pattern, handler));
    void IPluginBuilder.LinkTargets(string id, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> provider) => LinkTargets[id] = provider;
    public void Block(BlockSpec spec, PluginHandler render) => Blocks[spec.Type] = (spec, render);
    void IPluginBuilder.Sitemap(Func<IPluginContext, CancellationToken, Task<IEnumerable<SitemapEntry>>> provider) => Sitemaps.Add(provider);
    public void Operation(PluginOperationSpec spec, PluginJsonHandler handler) => Operations[spec.Name] = (spec, handler);
    public void On(string eventName, PluginJsonHandler handler)
    {
        if (!Events.TryGetValue(eventName, out var list)) Events[eventName] = list = [];
        list.Add(handler);
    }
    IPluginAdminSection IPluginAdminBuilder.Section(string titleKey, string icon)
    {
        var s = new Section(titleKey, icon);
        Sections.Add(s);
        return s;
    }
    public void Tile(Func<IPluginContext, CancellationToken, Task<UiNode>> tile) => Tiles.Add(tile);
    public void RecentlyEdited(Func<IPluginContext, CancellationToken, Task<IEnumerable<RecentItem>>> provider) => Recent.Add(provider);
    void IPluginLifecycle.OnLoad(Func<IPluginContext, CancellationToken, Task> hook) => OnLoad.Add(hook);
}

/// <summary>One call's context: request, language, user, the plugin's tables and events.</summary>
public sealed class PluginContext(PluginHost host, RequestData request, string locale, bool admin, BlockData block)
    : IPluginContext, IPluginData, IPluginEvents
{
    public string T(string key, params object?[] args) => host.T(Locale, key, args);
    public IPluginData Data => this;
    public IPluginSite Site => host.Site;
    public string Locale { get; } = locale;
    public RequestData Request { get; } = request;
    public PluginUser User { get; } = new() { IsAdmin = admin };
    public IPluginEvents Events => this;
    public BlockData Block { get; } = block;
    public string AssetUrl(string file) => $"/assets/{host.PluginId}/{file}";
    public IDataTable Table(string name) => host.Table(name);

    public async Task EmitAsync(string name, JsonObject payload, CancellationToken ct = default)
    {
        host.Emitted.Add((name, (JsonObject)payload.DeepClone()));
        await host.EventAsync(name, payload, this, ct);
    }

    public Task<IReadOnlyList<JsonNode?>> CollectAsync(string name, JsonObject payload, CancellationToken ct = default) =>
        host.EventAsync(name, payload, this, ct);
}
