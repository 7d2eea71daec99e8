// Stand-in for the NorreRo plugin SDK, written for this project: request and block data, handler
// results and the text helper, only what the blog plugin calls.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin;

/// <summary>The request as a plugin sees it. F, Q and R give "" for a missing name.</summary>
public sealed class RequestData
{
    public string Method { get; init; } = "GET";
    public string Path { get; init; } = "/";
    public IReadOnlyDictionary<string, string> Query { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Form { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Route { get; init; } = new Dictionary<string, string>();

    public bool IsPost => Method.Equals("POST", StringComparison.OrdinalIgnoreCase);
    /// <summary>The posted "action" field: the name of the button that submitted the form.</summary>
    public string Action => F("action");
    public string F(string name) => Form.TryGetValue(name, out var v) ? v : "";
    public string Q(string name) => Query.TryGetValue(name, out var v) ? v : "";
    public string R(string name) => Route.TryGetValue(name, out var v) ? v : "";
}

/// <summary>A block's stored field values.</summary>
public sealed class BlockData
{
    public string Type { get; init; } = "";
    public JsonObject Values { get; init; } = [];

    /// <summary>The field as text; "" when missing or null.</summary>
    public string Get(string key) => Values[key] switch
    {
        JsonValue v when v.TryGetValue(out string? s) => s ?? "",
        JsonNode n => n.ToJsonString(),
        null => "",
    };
}

public enum PluginResultKind { Page, Fragment, Json, Redirect, NotFound }

/// <summary>What a handler answers: a page (HTML or an admin Ui tree), a fragment, JSON, a
/// redirect with an optional flash message, or not-found.</summary>
public sealed record PluginResult
{
    public PluginResultKind Kind { get; init; }
    public string? Html { get; init; }
    public UiNode? Node { get; init; }
    public string Title { get; init; } = "";
    public string? Description { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>> Meta { get; init; } = [];
    /// <summary>hreflang alternates: (locale, site-relative URL).</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Alternates { get; init; } = [];
    public JsonNode? JsonBody { get; init; }
    public int Status { get; init; } = 200;
    public string? Location { get; init; }
    public string? Flash { get; init; }

    public static PluginResult Page(string html, string title, string? description = null,
        IEnumerable<KeyValuePair<string, string>>? meta = null) =>
        new() { Kind = PluginResultKind.Page, Html = html, Title = title, Description = description, Meta = meta?.ToList() ?? [] };

    public static PluginResult Page(UiNode node, string title) => new() { Kind = PluginResultKind.Page, Node = node, Title = title };
    public static PluginResult Fragment(string html) => new() { Kind = PluginResultKind.Fragment, Html = html };
    public static PluginResult Json(JsonNode? json, int status = 200) => new() { Kind = PluginResultKind.Json, JsonBody = json, Status = status };
    public static PluginResult Redirect(string url, string? flash = null) =>
        new() { Kind = PluginResultKind.Redirect, Location = url, Flash = flash, Status = 303 };
    public static PluginResult NotFound() => new() { Kind = PluginResultKind.NotFound, Status = 404 };

    public PluginResult WithAlternates(IReadOnlyList<KeyValuePair<string, string>> alternates) => this with { Alternates = alternates };
}

public static class PluginText
{
    /// <summary>Lower-case ASCII words joined by '-': umlauts spelled out (ä → ae, ß → ss), other
    /// accents dropped, everything else a separator. "Wie züchte ich Pilze?" → "wie-zuechte-ich-pilze".</summary>
    public static string Slugify(string? text)
    {
        var s = (text ?? "").ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in s)
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append('-');
        return Regex.Replace(sb.ToString(), "-{2,}", "-").Trim('-');
    }
}
