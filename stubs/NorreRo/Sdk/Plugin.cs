// Stand-in for the NorreRo plugin SDK, written for this project: the plugin contract (builder,
// context, site) with only the members the blog plugin calls.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

/// <summary>A page, fragment or JSON handler: routes, blocks and admin pages.</summary>
public delegate Task<PluginResult> PluginHandler(IPluginContext ctx, CancellationToken ct);

/// <summary>A JSON-in, JSON-out handler: operations and events. Null means "no answer".</summary>
public delegate Task<JsonNode?> PluginJsonHandler(IPluginContext ctx, JsonNode? payload, CancellationToken ct);

public interface IPlugin
{
    void Configure(IPluginBuilder b);
}

public interface IPluginBuilder
{
    /// <summary>A flat JSON object of key → text for one culture.</summary>
    void StringsJson(string culture, string json);
    IPluginDataBuilder Data { get; }
    void Route(string pattern, PluginHandler handler, PublicRouteOptions options);
    void LinkTargets(string id, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> provider);
    void Block(BlockSpec spec, PluginHandler render);
    IPluginAdminBuilder Admin { get; }
    void Sitemap(Func<IPluginContext, CancellationToken, Task<IEnumerable<SitemapEntry>>> provider);
    void Operation(PluginOperationSpec spec, PluginJsonHandler handler);
    void On(string eventName, PluginJsonHandler handler);
    IPluginLifecycle Lifecycle { get; }
}

public interface IPluginDataBuilder
{
    void Table(string name, Action<IPluginTableBuilder> define);
}

public interface IPluginTableBuilder
{
    /// <summary>Takes over an existing table of that name, whose key column is idColumn.</summary>
    void Adopt(string existingTable, string idColumn);
    void Text(string name, bool required);
    void Bool(string name, bool required);
    void Timestamp(string name, bool required);
    void UniqueIndex(params string[] columns);
}

public interface IPluginAdminBuilder
{
    IPluginAdminSection Section(string titleKey, string icon);
    void Tile(Func<IPluginContext, CancellationToken, Task<UiNode>> tile);
    void RecentlyEdited(Func<IPluginContext, CancellationToken, Task<IEnumerable<RecentItem>>> provider);
}

public interface IPluginAdminSection
{
    /// <summary>A page under /admin/p/{plugin}/{path}; pages with a title appear in the navigation,
    /// edit pages (no title) are reached by links only.</summary>
    IPluginAdminSection Page(string path, string? titleKey = null, PluginHandler? list = null, PluginHandler? edit = null);
}

public interface IPluginLifecycle
{
    void OnLoad(Func<IPluginContext, CancellationToken, Task> hook);
}

/// <summary>What one call sees: request, user, language, data, site and events.</summary>
public interface IPluginContext
{
    /// <summary>The text for key in the request's language; args fill {0}-style places.</summary>
    string T(string key, params object?[] args);
    IPluginData Data { get; }
    IPluginSite Site { get; }
    /// <summary>The request's content language; empty means the default.</summary>
    string Locale { get; }
    RequestData Request { get; }
    PluginUser User { get; }
    IPluginEvents Events { get; }
    /// <summary>The block being rendered (empty outside a block).</summary>
    BlockData Block { get; }
    /// <summary>Public URL of a file shipped beside the plugin.</summary>
    string AssetUrl(string file);
}

public interface IPluginData
{
    IDataTable Table(string name);
}

public interface IPluginEvents
{
    Task EmitAsync(string name, JsonObject payload, CancellationToken ct = default);
    /// <summary>Every handler's non-null answer, in registration order.</summary>
    Task<IReadOnlyList<JsonNode?>> CollectAsync(string name, JsonObject payload, CancellationToken ct = default);
}

public sealed class PluginUser
{
    public bool IsAdmin { get; init; }
}

/// <summary>The site the plugin runs in.</summary>
public interface IPluginSite
{
    string DefaultCulture { get; }
    /// <summary>The content languages; may throw InvalidOperationException on a single-locale site.</summary>
    IReadOnlyList<string> Locales { get; }
    /// <summary>"" for the default language, "/xx" otherwise.</summary>
    string LocalePrefix(string locale);
    string Origin { get; }
    bool AiEnabled { get; }
    string SanitizeHtml(string? html);
    /// <summary>The media library's focal point of an image ("35% 60%"), or null.</summary>
    string? ImageFocus(string? url);
    string ImageUrl(string url, int width);
    Task<string> RenderBlockAsync(string type, JsonObject values, CancellationToken ct = default);
    /// <summary>The template text of a named part, with {{name}} placeholders.</summary>
    string TemplatePart(string name);
    string RenderTemplatePart(string name, IReadOnlyDictionary<string, string> values);
    Task<LinkImport> ImportFromLinkAsync(string url, CancellationToken ct = default);
    Task<PluginAiAnswer> AskAiAsync(PluginAiCall call, CancellationToken ct = default);
}

[Flags]
public enum PluginMethod { Get = 1 }

public sealed class PublicRouteOptions
{
    public PluginMethod Methods { get; init; } = PluginMethod.Get;
}

public sealed record LinkTarget(string Title, string Url);

public sealed record RecentItem(string Icon, string Title, bool Published, DateTime UpdatedAt, string Url);

public sealed record SitemapEntry(string Url, DateTime? LastModified = null);

public enum FieldKind { Text, Select }

public sealed record FieldOption(string Value, string LabelKey);

public sealed record FieldSpec(string Key, string LabelKey, FieldKind Kind = FieldKind.Text)
{
    public string? Default { get; init; }
    public string? Help { get; init; }
    public IReadOnlyList<FieldOption> Options { get; init; } = [];
}

/// <summary>A page-builder block: type, name and description keys, and its fields.</summary>
public sealed record BlockSpec(string Type, string NameKey, string DescKey)
{
    public string Category { get; init; } = "";
    /// <summary>Inner SVG elements of a 24×24 icon.</summary>
    public string IconSvg { get; init; } = "";
    public IReadOnlyList<FieldSpec> Fields { get; init; } = [];
}

/// <summary>An operation in the host's catalog: name, description and an argument example.</summary>
public sealed class PluginOperationSpec(string name, string description, string example, bool writes = false, bool undoOnly = false)
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public string Example { get; } = example;
    public bool Writes { get; } = writes;
    public bool UndoOnly { get; } = undoOnly;
}

/// <summary>What the host's link importer read from a web page.</summary>
public sealed record LinkImport(bool Ok, string? Error, string Title, string Excerpt, string Html, DateTime? PublishedAt,
    string SourceUrl, string SourceName, IReadOnlyList<string> Images, IReadOnlyList<string> Notes, string Via);

public sealed record PluginAiMessage(string Role, string Content);

public sealed record PluginAiCall(IReadOnlyList<PluginAiMessage> Messages)
{
    public int MaxTokens { get; init; } = 1000;
}

public sealed record PluginAiAnswer(bool Ok, string Text, string? Error = null);
