/*
 * Answers a site search by turning the query text into terms, clamping the result count and
 * resolving the page's language before loading up to 1000 of that language's newest live posts.
 * Each post is scored on its lower-cased title and on the plain text of its excerpt, body and
 * tags. The best scorers become items with a title, address, score, snippet and a translated kind
 * label. Null stands for no results, both for an empty query and for no hits.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Blog;

/// Site search. The host calls this over the API pipeline when someone
/// searches the site. It reads the plugin's own table through the data
/// layer, so it works on every provider and does not need to know which one
/// is configured.
///
/// Relevance comes from the title and the plain text of the post. The list
/// is sorted by score.
internal static class BlogSearch
{
    public static async Task<JsonNode?> SearchAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        var terms = BlogText.Terms(payload?["q"]?.GetValue<string>() ?? "");
        if (terms.Count == 0) return null;  // nothing to search for — the host treats null as "no results"

        // A missing or non-integer "max" gives 5, and anything else is held to 1..20; for example
        // 50 becomes 20 and 0 becomes 1.
        var max = Math.Clamp(payload?["max"] is JsonValue m && m.TryGetValue<int>(out var n) ? n : 5, 1, 20);

        // The page's language decides which articles exist. The host knows the
        // marker and passes it along; an unknown marker falls back to the
        // default language rather than simply finding nothing.
        var locale = payload?["locale"] is JsonValue lv && lv.TryGetValue<string>(out var ls)
                && !string.IsNullOrWhiteSpace(ls) ? ls.Trim().ToLowerInvariant() : BlogUrls.Default(ctx);
        if (!BlogUrls.Publishes(ctx, locale)) locale = BlogUrls.Default(ctx);

        // The newest published articles of that language, up to a fixed limit.
        var rows = await ctx.Data.Table("posts").QueryAsync(
            BlogStore.Live(locale).OrderBy("PublishedAt", desc: true).Page(0, 1000), ct);

        // Both the title and the haystack are lower-cased before scoring, so terms presumably
        // match case-insensitively. OrderByDescending is stable, so equal scores keep the
        // newest-first order of the query. The chain is lazy and only runs in the loop below.
        var hits = rows.Select(BlogStore.From)
            .Select(p => (Post: p, Hay: BlogText.Plain(p.Excerpt + " " + p.ContentHtml + " " + p.Tags)))
            .Select(x => (x.Post, x.Hay, Score: BlogText.Score(x.Post.Title.ToLowerInvariant(), x.Hay.ToLowerInvariant(), terms)))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score)
            .Take(max);

        var items = new JsonArray();
        foreach (var h in hits)
            items.Add(new JsonObject
            {
                ["title"] = h.Post.Title,
                ["url"] = BlogUrls.Post(ctx, h.Post),
                ["score"] = h.Score,
                // A real snippet, not the opening of the article: it shows the
                // words you actually searched for, centred in their own area.
                ["text"] = BlogText.ExcerptOf(Regex.Replace(h.Hay, @"\s+", " ").Trim(), terms),
                ["kind"] = ctx.T("blog.search.kind"),
            });

        return items.Count > 0 ? new JsonObject { ["items"] = items } : null;
    }
}
