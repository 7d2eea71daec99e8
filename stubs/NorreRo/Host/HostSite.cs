// Stand-in for the NorreRo content host, written for this project: the site services a plugin
// calls. AI and link import are plain stand-ins that compute their answer from their input.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorreRo.Plugin;

namespace NorreRo.Host;

public sealed class HostSite(PluginHost host) : IPluginSite
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The host's "post" template; gallery and source have no place in it.</summary>
    public const string PostTemplate = "<article class=\"post-single\"><div class=\"container narrow\">{{post_image}}" +
        "<p class=\"post-meta\">{{post_date}}</p><h1 class=\"post-title\">{{post_title}}</h1>{{post_excerpt}}{{post_tags}}" +
        "<div class=\"post-body rich\">{{post_body}}</div>{{post_attachments}}</div></article>";

    public string DefaultCulture => host.Settings.Culture;
    public IReadOnlyList<string> Locales => host.Languages;
    public string LocalePrefix(string locale) => string.IsNullOrEmpty(locale) || locale == DefaultCulture ? "" : "/" + locale;
    public string Origin => host.Settings.Origin;
    public bool AiEnabled => host.Settings.Ai;

    /// <summary>Drops script-like elements, event attributes and javascript: links.</summary>
    public string SanitizeHtml(string? html)
    {
        var s = Regex.Replace(html ?? "", @"<(script|style|iframe|object|embed)\b.*?(</\1\s*>|$)", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        s = Regex.Replace(s, @"\s+on\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "", RegexOptions.IgnoreCase);
        return Regex.Replace(s, @"\b(href|src)\s*=\s*([""']?)\s*javascript:", "$1=$2#", RegexOptions.IgnoreCase);
    }

    public string? ImageFocus(string? url) => null;
    public string ImageUrl(string url, int width) => url;
    public string TemplatePart(string name) => name == "post" ? PostTemplate : "";

    public string RenderTemplatePart(string name, IReadOnlyDictionary<string, string> values) =>
        Regex.Replace(TemplatePart(name), @"\{\{(\w+)\}\}", m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : "");

    /// <summary>The host's gallery block, plainly: one figure per image.</summary>
    public Task<string> RenderBlockAsync(string type, JsonObject values, CancellationToken ct = default)
    {
        if (type != "gallery") return Task.FromResult("");
        var sb = new StringBuilder($"<section class=\"section gallery gallery--{E((string?)values["layout"])}\"><div class=\"container\">" +
            $"<div class=\"gallery-grid cols-{E((string?)values["columns"])}\">");
        foreach (var img in values["images"]?.AsArray() ?? [])
            sb.Append($"<figure><img src=\"{E((string?)img?["image"])}\" alt=\"{E((string?)img?["alt"])}\" /></figure>");
        return Task.FromResult(sb.Append("</div></div></section>").ToString());
    }

    /// <summary>Fetches the page and reads its title, description, date, images and paragraphs.</summary>
    public async Task<LinkImport> ImportFromLinkAsync(string url, CancellationToken ct = default)
    {
        LinkImport Fail(string error) => new(false, error, "", "", "", null, url ?? "", "", [], [], "stand-in");
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return Fail("Only http(s) addresses can be imported.");
        string page;
        try { page = await Http.GetStringAsync(uri, ct); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fail(ex.Message); }

        string? Meta(string key) => Regex.Match(page, $@"<meta[^>]+(?:property|name)=[""']{Regex.Escape(key)}[""'][^>]*content=[""']([^""']*)", RegexOptions.IgnoreCase)
            is { Success: true } m ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
        string Plain(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")).Trim();

        var title = Meta("og:title") ?? Plain(Regex.Match(page, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value);
        var paragraphs = Regex.Matches(page, @"<p\b[^>]*>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(m => Regex.Replace(Plain(m.Groups[1].Value), @"\s+", " ")).Where(p => p.Length > 0).ToList();
        var images = new[] { Meta("og:image") }.Concat(Regex.Matches(page, @"<img[^>]+src=[""']([^""']+)", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value))
            .OfType<string>().Select(s => Uri.TryCreate(uri, WebUtility.HtmlDecode(s), out var abs) ? abs.ToString() : null)
            .OfType<string>().Where(s => s.StartsWith("http")).Distinct().Take(10).ToList();
        DateTime? date = DateTime.TryParse(Meta("article:published_time"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
        return new LinkImport(true, null, title, Meta("og:description") ?? Meta("description") ?? paragraphs.FirstOrDefault() ?? "",
            string.Concat(paragraphs.Select(p => "<p>" + E(p) + "</p>")), date, uri.ToString(), uri.Host.Replace("www.", ""),
            images, [$"{paragraphs.Count} paragraphs, {images.Count} images read"], "stand-in");
    }

    /// <summary>Answers with the first sentences of the content in the last user message, at most 200 characters.</summary>
    public Task<PluginAiAnswer> AskAiAsync(PluginAiCall call, CancellationToken ct = default)
    {
        var user = call.Messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        var at = user.IndexOf("Inhalt:", StringComparison.Ordinal);
        var content = (at >= 0 ? user[(at + 7)..] : user).Split("\n\nZusätzliche Anweisung:")[0];
        var text = "";
        foreach (var s in Regex.Split(Regex.Replace(content, @"\s+", " ").Trim(), @"(?<=[.!?])\s+"))
            if (text.Length == 0) text = s.Length > 200 ? s[..199] + "…" : s;
            else if (text.Length + 1 + s.Length <= 200) text += " " + s;
            else break;
        return Task.FromResult(new PluginAiAnswer(true, text));
    }

    private static string E(string? s) => UiRenderer.E(s);
}
