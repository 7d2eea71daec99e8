/*
 * Builds the public HTML for the blog. The locale-root overview and every embedded posts block
 * both go through RenderPostsAsync, which asks ListAsync for one page of posts and then writes
 * filter chips, cards or full-content entries, and a pager as plain links carrying the ptag and
 * pseite query parameters. PostPageAsync loads one post by slug and locale, turns its hero,
 * gallery, attachments, tags and source link into template values, appends whatever the discussion
 * handlers return, and adds Open Graph metadata and hreflang alternates. ContentItemAsync maps a
 * discussion source back to a live post. Image and link URLs taken from post data pass
 * BlogText.IsSafeUrl, and text is HTML-encoded before it is spliced into markup.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace NorreRo.Plugin.Blog;

/// <summary>
/// Rendering and routes for the public side: the overview page (locale root), a single post
/// (with translations), and what a content block shows when it links a post.
/// </summary>
internal static class BlogPublic
{
    /// <summary>
    /// A null value becomes an empty string, so nullable post fields can be passed straight in.
    /// </summary>
    private static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>An image URL only ever rendered when it's a safe one — an untrusted posts.json entry
    /// could otherwise smuggle a <c>javascript:</c> URL into a style attribute.</summary>
    private static string SafeImg(string? s) => BlogText.IsSafeUrl(s) ? s! : "";

    /// <summary>The focal point of a title image as an inline <c>background-position</c>, e.g.
    /// ";background-position:35% 60%" — empty when it has none. The card and hero images crop to a window,
    /// so this is what decides what the window shows; the point lives in the media library, so the curator
    /// sets it once instead of once per post. The plugin validates it before splicing it into an HTML attribute.</summary>
    private static string FocusCss(IPluginContext ctx, string? img)
    {
        // Only digits, spaces, '%' and '.' are allowed, so anything else drops the whole value.
        // "35% 60%" becomes ";background-position:35% 60%", while "center" becomes "". The leading
        // semicolon is there because the result follows background-image:url('…') inside the same
        // style attribute.
        var f = ctx.Site.ImageFocus(img);
        return !string.IsNullOrEmpty(f) && f.All(c => char.IsDigit(c) || c is ' ' or '%' or '.')
            ? ";background-position:" + f : "";
    }

    /// <summary>A future-dated post is readable by an admin (to preview) but treated as not-found on the
    /// public site until its time comes — mirroring what the listings and the sitemap do.</summary>
    private static bool Visible(IPluginContext ctx, BlogPost p) => ctx.User.IsAdmin || IsLive(p);

    /// <summary>
    /// Requires both the published flag and a publish time that is not in the future, comparing
    /// PublishedAt with UtcNow. Unlike Visible, this ignores admin status, so translations and
    /// discussion lookups never expose scheduled posts.
    /// </summary>
    private static bool IsLive(BlogPost p) => p.IsPublished && p.PublishedAt <= DateTime.UtcNow;

    /// <summary>
    /// Returns NotFound when the current locale isn't published, when the slug matches nothing in
    /// that locale, or when the post isn't visible to this user. Otherwise it returns the rendered
    /// page together with its sharing metadata and language alternates.
    /// </summary>
    public static async Task<PluginResult> PostPageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var locale = BlogUrls.Current(ctx);
        if (!BlogUrls.Publishes(ctx, locale)) return PluginResult.NotFound();

        // The slug is trimmed and lowercased before lookup, so a request with different casing or
        // stray spaces still matches a lowercase stored slug.
        var slug = ctx.Request.R("slug").Trim().ToLowerInvariant();
        var posts = ctx.Data.Table("posts");
        var post = await BlogStore.BySlugAsync(posts, slug, locale, ct);
        if (post is null || !Visible(ctx, post)) return PluginResult.NotFound();

        // --- Open Graph: make a shared post link standalone (title + excerpt + image) and give
        // it an article:published_time. Only what we know — nothing empty.
        var origin = ctx.Site.Origin.TrimEnd('/');
        // SpecifyKind only relabels the stored value as UTC without shifting it, so the hours
        // printed are the stored ones, followed by a literal Z.
        var meta = new List<KeyValuePair<string, string>>
        {
            new("og:type", "article"),
            new("og:title", post.Title),
            new("og:url", origin + BlogUrls.Post(ctx, post)),
            new("article:published_time", DateTime.SpecifyKind(post.PublishedAt, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
        };
        // og:description is added only when the excerpt has visible text.
        if (!string.IsNullOrWhiteSpace(post.Excerpt))
            meta.Add(new KeyValuePair<string, string>("og:description", post.Excerpt));
        // A site-relative image such as "/media/a.jpg" becomes origin + "/media/a.jpg", because a
        // shared link needs an absolute address. Because the origin was trimmed of its trailing
        // slash, this never yields a double slash. Absolute URLs pass through unchanged.
        var ogImage = SafeImg(post.TitleImage);
        if (ogImage.Length > 0)
            meta.Add(new KeyValuePair<string, string>("og:image", ogImage.StartsWith('/') ? origin + ogImage : ogImage));

        // Both lists come back as (Url, Name) pairs. Name is read from "name" for attachments and
        // from "alt" for gallery images.
        var attachments = ParseList(post.AttachmentsJson, "name");
        var gallery = ParseList(post.GalleryJson, "alt"); // {url, alt}

        // The title image doubles as the first gallery image unless the gallery already uses it.
        var titleImg = SafeImg(post.TitleImage);
        // The gallery HTML stays empty when the post has no gallery entries that survive
        // ParseList.
        var galleryHtml = "";
        if (gallery.Count > 0)
        {
            // Rendering through the gallery block keeps one implementation of "an image grid".
            var block = new JsonObject
            {
                ["layout"] = BlogStore.NormaliseGalleryLayout(post.GalleryLayout),
                // Never more columns than images — two images shown as two columns + an empty third
                // because the stored layout defaulted to 3. Three or more still lay out as a triple.
                ["columns"] = gallery.Count < 3 ? gallery.Count.ToString(CultureInfo.InvariantCulture) : "3",
                ["carouselFit"] = "vary",
                ["showFilter"] = "no",
                ["images"] = new JsonArray(gallery.Select(g => (JsonNode?)new JsonObject
                {
                    // Each URL has already passed IsSafeUrl inside ParseList. An image without alt
                    // text falls back to the post title.
                    ["image"] = g.Url,
                    ["alt"] = string.IsNullOrWhiteSpace(g.Name) ? post.Title : g.Name,
                    ["caption"] = "",
                }).ToArray()),
            };
            // The rendered block is wrapped in post-gallery, so that PostPageStyle can remove the
            // block's own section and container padding inside the text column.
            galleryHtml = "<div class=\"post-gallery\">" + await ctx.Site.RenderBlockAsync("gallery", block, ct) + "</div>";
            // Only the first gallery entry is compared, by exact string. When it matches the title
            // image, the hero is suppressed so the same picture isn't shown twice.
            if (string.Equals(titleImg, gallery[0].Url, StringComparison.Ordinal)) titleImg = "";
        }

        var sourceHtml = "";
        // Only URLs starting with "http" (covering http and https) get a source line.
        // Site-relative values that pass the check are dropped here.
        var sourceUrl = SafeImg(post.SourceUrl); // reuse the URL check — blocks javascript: and friends
        if (sourceUrl.StartsWith("http"))
        {
            var name = string.IsNullOrWhiteSpace(post.SourceName)
                ? (Uri.TryCreate(sourceUrl, UriKind.Absolute, out var src) ? src.Host.Replace("www.", "") : sourceUrl)
                : post.SourceName;
            sourceHtml = $"<p class=\"post-source\">{Enc(ctx.T("posts.sourceLabel"))}: <a href=\"{Enc(sourceUrl)}\" target=\"_blank\" rel=\"noopener nofollow\">{Enc(name)} ↗</a></p>";
        }

        // The hero is requested at width 1920. It stays empty when there is no title image or when
        // the title image was folded into the gallery above.
        var heroHtml = titleImg.Length > 0
            ? $"<div class=\"post-hero\"><img src=\"{Enc(ctx.Site.ImageUrl(titleImg, 1920))}\" alt=\"{Enc(post.Title)}\" /></div>"
            : "";
        var excerptHtml = !string.IsNullOrWhiteSpace(post.Excerpt) ? $"<p class=\"post-lead\">{Enc(post.Excerpt)}</p>" : "";

        // " a, ,b " splits into ["a","b"]. On the single post these are plain spans, not filter
        // links.
        var tags = (post.Tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tagsHtml = "";
        if (tags.Length > 0)
        {
            var sb = new StringBuilder("<div class=\"post-tags\">");
            foreach (var t in tags) sb.Append($"<span class=\"post-tag\">{Enc(t)}</span>");
            sb.Append("</div>");
            tagsHtml = sb.ToString();
        }

        var attHtml = "";
        if (attachments.Count > 0)
        {
            // Attachment images link to themselves and show as thumbnails. All other attachments
            // get a clip icon and their name, and every link opens in a new tab.
            var sb = new StringBuilder("<div class=\"post-attachments\"><h3>" + Enc(ctx.T("posts.attachmentsHeading")) + "</h3><ul class=\"att-list\">");
            foreach (var a in attachments)
            {
                // The URL is encoded once and reused for both href and src.
                var url = Enc(a.Url);
                // An attachment with no name shows its URL as the link text.
                var name = string.IsNullOrWhiteSpace(a.Name) ? a.Url : a.Name;
                // Images are detected by the URL's lowercased extension, so ".JPG" counts as an
                // image.
                var ext = Path.GetExtension(a.Url).ToLowerInvariant();
                var isImage = ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp";
                if (isImage) sb.Append($"<li><a href=\"{url}\" target=\"_blank\" rel=\"noopener\"><img src=\"{url}\" alt=\"{Enc(name)}\" style=\"max-width:220px;height:auto;border-radius:8px;\" /></a></li>");
                else
                    // An inline clip icon, not an emoji glyph.
                    sb.Append($"<li><a href=\"{url}\" target=\"_blank\" rel=\"noopener\">"
                        + "<svg class=\"post-att-ic\" viewBox=\"0 0 24 24\" width=\"15\" height=\"15\" fill=\"none\" stroke=\"currentColor\" "
                        + "stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">"
                        + "<path d=\"M15 7l-6.5 6.5a1.5 1.5 0 0 0 3 3l6.5 -6.5a3 3 0 0 0 -6 -6l-6.5 6.5a4.5 4.5 0 0 0 9 9l6.5 -6.5\"/></svg> "
                        + Enc(name) + "</a></li>");
            }
            sb.Append("</ul></div>");
            attHtml = sb.ToString();
        }

        // ContentHtml goes in unencoded, as stored HTML. Every other value is either encoded here
        // or is a fragment built above from encoded parts.
        var tvalues = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["post_image"] = heroHtml,
            ["post_date"] = Enc(BlogText.LongDate(post.PublishedAt.ToLocalTime(), post.Locale)),
            ["post_title"] = Enc(post.Title),
            ["post_excerpt"] = excerptHtml,
            ["post_body"] = post.ContentHtml ?? "",
            ["post_tags"] = tagsHtml,
            ["post_attachments"] = attHtml,
            ["post_gallery"] = galleryHtml,
            ["post_source"] = sourceHtml,
        };
        // Blocks the template doesn't reference still belong under the text.
        var partSource = ctx.Site.TemplatePart("post");
        // When the "post" template has no placeholder for the gallery or the source link, that
        // fragment is appended to the body. The gallery goes first, then the source link.
        if (!partSource.Contains("{{post_gallery}}")) tvalues["post_body"] += galleryHtml;
        if (!partSource.Contains("{{post_source}}")) tvalues["post_body"] += sourceHtml;

        var rendered = ctx.Site.RenderTemplatePart("post", tvalues);

        // The post plus a discussion below: whatever answers content.discussion goes under the text.
        var under = new StringBuilder();
        // The source id built by BlogUrls.Source is what ContentItemAsync later parses back into a
        // locale and slug.
        var slots = await ctx.Events.CollectAsync("content.discussion", new JsonObject
        {
            ["source"] = BlogUrls.Source(ctx, post),
            ["title"] = post.Title,
            ["url"] = BlogUrls.Post(ctx, post),
            ["locale"] = post.Locale,
        }, ct);
        // Only object replies with a non-empty string "html" are used, appended in the order the
        // handlers returned them.
        foreach (var it in slots)
            if (it is JsonObject o && o["html"]?.GetValue<string>() is { Length: > 0 } h) under.Append(h);

        // The post-page styles are appended after the content and the discussion. The excerpt
        // doubles as the page description.
        var result = PluginResult.Page(rendered + under + PostPageStyle, post.Title, post.Excerpt, meta);

        // hreflang alternates: every language this post exists in.
        var alternates = new List<KeyValuePair<string, string>> { new(post.Locale, BlogUrls.Post(ctx, post)) };
        // The current post is always the first alternate. Other posts in its translation group are
        // added only if they are live and their locale is published, so a scheduled translation is
        // never listed, even for an admin.
        foreach (var t in await BlogStore.TranslationsAsync(posts, post.TranslationGroup, ct))
            if (t.Id != post.Id && IsLive(t) && BlogUrls.Publishes(ctx, t.Locale))
                alternates.Add(new(t.Locale, BlogUrls.Post(ctx, t)));

        // With no other language found, the page is returned without alternates.
        return alternates.Count > 1 ? BlogUrls.WithTranslations(result, alternates) : result;
    }

    /// <summary>
    /// The blank first and last lines put a newline before and after the style element when it is
    /// concatenated onto the page.
    /// </summary>
    private const string PostPageStyle = """

        <style>
            .post-single { padding: 40px 0 64px; }
            .post-single .narrow { max-width: 760px; }
            .post-hero img { width: 100%; height: auto; border-radius: 14px; margin-bottom: 22px; box-shadow: 0 14px 34px rgba(0,0,0,.14); }
            .post-meta { font-size: 14px; letter-spacing: .04em; text-transform: uppercase; margin: 0 0 6px; }
            .post-title { font-family: var(--font-head); margin: 0 0 14px; }
            .post-lead { font-size: 1.15rem; line-height: 1.6; color: var(--ink); opacity: .85; margin: 0 0 22px; }
            .post-body { line-height: 1.75; }
            .post-body img { max-width: 100%; height: auto; border-radius: 8px; }
            .post-tags { display: flex; flex-wrap: wrap; gap: 8px; margin: 0 0 22px; }
            .post-tag { font-size: 12px; letter-spacing: .03em; text-transform: uppercase; background: var(--bg-alt); color: var(--ink); border-radius: 999px; padding: 4px 12px; }
            .post-attachments { margin-top: 34px; border-top: 1px solid var(--line, #e7ddce); padding-top: 20px; }
            .post-attachments .att-list { list-style: none; padding: 0; display: flex; flex-wrap: wrap; gap: 16px; }
            .post-attachments a { text-decoration: none; color: var(--accent); font-weight: 600; }
            /* The gallery block brings its own section + container; inside a post it sits in the text column. */
            .post-gallery { margin: 26px 0; }
            .post-gallery .section { padding: 0; }
            .post-gallery .container { padding: 0; max-width: none; }
            .post-source { margin-top: 26px; font-size: 14px; opacity: .85; }
            .post-source a { color: var(--accent); text-decoration: none; }
            .post-source a:hover { text-decoration: underline; }
        </style>

        """;

    /// <summary>
    /// Appended after every rendered posts block, so each block brings its card, chip, list and
    /// pager styles to whatever page embeds it.
    /// </summary>
    private const string PostsBlockStyle = """
        <style>
            .posts-grid { display: grid; gap: 26px; grid-template-columns: repeat(3, 1fr); }
            .posts-grid.cols-2 { grid-template-columns: repeat(2, 1fr); }
            @media (max-width: 820px) { .posts-grid, .posts-grid.cols-2 { grid-template-columns: 1fr; } }
            /* The card is always white — so it brings its own dark text. Inheriting the theme's colours put a dark theme's
               light headings and body text on white (Example Studio: pale titles nobody could read). Class selectors, so they
               win over a template's plain h3/p colours. */
            .post-card { background: #fff; border: 1px solid #ece3d5; border-radius: 14px; overflow: hidden; color: #3b342e;
                box-shadow: 0 2px 10px rgba(26,21,18,.05); transition: transform .15s ease, box-shadow .15s ease; }
            .post-card:hover { transform: translateY(-3px); box-shadow: 0 14px 30px rgba(26,21,18,.12); }
            .post-card__link { text-decoration: none; color: inherit; display: block; }
            .post-card__img { height: 190px; background-size: cover; background-position: center; }
            .post-card__body { padding: 18px 20px 20px; }
            .post-card__tags { display: flex; flex-wrap: wrap; gap: 6px; margin-bottom: 8px; }
            .post-tag { font-size: 12px; font-weight: 600; color: var(--accent); background: var(--bg-alt, #f5f0e8);
                padding: 3px 9px; border-radius: 999px; text-decoration: none; }
            a.post-tag:hover { background: var(--accent); color: #fff; }
            .post-card__title { font-family: var(--font-head); margin: 0 0 8px; font-size: 1.25rem; color: #1a1512; }
            .post-card__excerpt { margin: 0 0 12px; line-height: 1.6; color: #4a423b; }
            .post-card__more { font-weight: 700; color: var(--accent); }

            /* Filter chips (server-side links) */
            .posts-filter { display: flex; flex-wrap: wrap; gap: 8px; margin-bottom: 26px; }
            .pfilter { text-decoration: none; font-size: 14px; font-weight: 600; padding: 6px 14px; border-radius: 999px;
                border: 1px solid var(--line, #e2d6c3); color: var(--ink); background: var(--bg, #fff); }
            .pfilter:hover { border-color: var(--accent); color: var(--accent); }
            .pfilter.active { background: var(--accent); color: #fff; border-color: var(--accent); }

            /* Blog (full post) list */
            .blog-list { display: flex; flex-direction: column; gap: 56px; }
            .blog-post__imglink { display: block; }
            .blog-post__img { height: 340px; background-size: cover; background-position: center; border-radius: 14px;
                box-shadow: 0 12px 30px rgba(26,21,18,.14); margin-bottom: 18px; }
            .blog-post__meta { font-size: 13px; letter-spacing: .05em; text-transform: uppercase; color: #8a7f72; margin: 0 0 6px; }
            .blog-post__title { font-family: var(--font-head); margin: 0 0 12px; font-size: clamp(1.6rem, 3vw, 2.2rem); }
            .blog-post__title a { color: inherit; text-decoration: none; }
            .blog-post__title a:hover { color: var(--accent); }
            .blog-post__body { line-height: 1.75; margin: 12px 0 14px; }
            .blog-post__body img { max-width: 100%; height: auto; border-radius: 8px; }
            .blog-post__more { font-weight: 700; color: var(--accent); text-decoration: none; }

            /* Pagination */
            .posts-pager { display: flex; flex-wrap: wrap; gap: 6px; justify-content: center; align-items: center; margin-top: 44px; }
            .posts-pager a { text-decoration: none; min-width: 40px; text-align: center; padding: 8px 12px; border-radius: 8px;
                border: 1px solid var(--line, #e2d6c3); color: var(--ink); background: var(--bg, #fff); font-weight: 600; }
            .posts-pager a:hover { border-color: var(--accent); color: var(--accent); }
            .posts-pager .pager-num.active { background: var(--accent); color: #fff; border-color: var(--accent); }
            .posts-pager .pager-gap { padding: 8px 2px; color: var(--ink); opacity: .6; }
            @media (max-width: 600px) { .blog-post__img { height: 220px; } .blog-list { gap: 40px; } }
        </style>
        """;

    /// <summary>
    /// The discussion provider for the Comments extension: hand over the post a thread belongs to, in
    /// the locale the request is in. <c>null</c> for anything that isn't a blog post (a FAQ, a page).
    /// </summary>
    public static async Task<JsonNode?> ContentItemAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        // A source that ParseSource can't read yields null, so some other provider can claim the
        // thread.
        if (BlogUrls.ParseSource(ctx, payload?["source"]?.GetValue<string>()) is not { } source) return null;
        var (postLocale, slug) = source;
        if (!BlogUrls.Publishes(ctx, postLocale)) return null;
        var post = await BlogStore.BySlugAsync(ctx.Data.Table("posts"), slug, postLocale, ct);
        // IsLive rather than Visible is used here, so even for an admin a scheduled post yields
        // null.
        return post is null || !IsLive(post)
            ? null
            : new JsonObject { ["title"] = post.Title, ["url"] = BlogUrls.Post(ctx, post) };
    }

    /// <summary>
    /// Reads a JSON array of objects into (Url, Name) pairs, taking Name from the given field. Null
    /// or blank input is treated as "[]". Malformed JSON or a root that isn't an array
    /// (EnumerateArray throws InvalidOperationException) gives an empty list. Elements that aren't
    /// objects, or whose "url" is missing, non-string or rejected by IsSafeUrl, are skipped, and a
    /// missing or non-string name becomes "". For example, [{"url":"/a.pdf","name":"Plan"}, 5,
    /// {"name":"x"}] yields only ("/a.pdf","Plan"), given that URL passes the check.
    /// </summary>
    private static List<(string Url, string Name)> ParseList(string? json, string extraField)
    {
        var list = new List<(string, string)>();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                var url = el.TryGetProperty("url", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.String ? u.GetString() : null;
                if (!BlogText.IsSafeUrl(url)) continue;
                list.Add((url!, el.TryGetProperty(extraField, out var n) && n.ValueKind == System.Text.Json.JsonValueKind.String ? n.GetString()! : ""));
            }
        }
        catch (System.Text.Json.JsonException) { }
        catch (InvalidOperationException) { }
        return list;
    }

    /// <summary>
    /// Tag is the block's fixed scope and ActiveTag is the toolbar filter within it. Limit 0 means
    /// no cap and PerPage 0 means no paging. PageNumber is 1-based. IncludeScheduled lets
    /// future-dated posts through.
    /// </summary>
    internal sealed record ListRequest(
        string? Tag, int Limit, int PerPage, string? ActiveTag, int PageNumber,
        bool IncludeScheduled, string Locale);

    /// <summary>
    /// PageNumber is the page actually shown after clamping, and TotalPages is always at least 1.
    /// </summary>
    internal sealed record ListResult(IReadOnlyList<BlogPost> Posts, IReadOnlyList<string> FilterTags, int PageNumber, int TotalPages);

    /// <summary>The locale root is the post list — the page the separate "Blogs" plugin used to serve.</summary>
    public static async Task<PluginResult> OverviewAsync(IPluginContext ctx, CancellationToken ct)
    {
        var locale = BlogUrls.Current(ctx);
        if (!BlogUrls.Publishes(ctx, locale)) return PluginResult.NotFound();

        // The overview is rendered as a synthetic posts block: full-content display, filter chips
        // on, ten posts per page, and no total limit.
        var block = new BlockData { Type = "posts", Values = new JsonObject { ["heading"] = ctx.T("blog.overview"), ["display"] = "blog", ["showFilter"] = "yes", ["perPage"] = "10" } };
        // Passing the overview URL as the base path makes chip and pager links point back at the
        // overview rather than at the raw request path.
        var html = await RenderPostsAsync(ctx, block, ct, basePath: BlogUrls.Overview(ctx, locale));
        var result = PluginResult.Page(html, ctx.T("blog.overview"));

        // hreflang alternates — only the locales that actually have posts.
        var posts = ctx.Data.Table("posts");
        var alternates = new List<KeyValuePair<string, string>>();
        // The current locale is always listed, even when it has no posts. Each other language
        // costs one count query of its live posts and is listed only if that count is above zero.
        foreach (var lang in BlogUrls.Languages(ctx))
            if (lang == locale || await posts.CountAsync(BlogStore.Live(lang), ct) > 0)
                alternates.Add(new(lang, BlogUrls.Overview(ctx, lang)));

        return alternates.Count > 1 ? BlogUrls.WithTranslations(result, alternates) : result;
    }

    /// <summary>
    /// No base path is given here, so filter and page links stay on whatever page embeds the block.
    /// </summary>
    public static async Task<PluginResult> PostsBlockAsync(IPluginContext ctx, CancellationToken ct)
        => PluginResult.Fragment(await RenderPostsAsync(ctx, ctx.Block, ct));

    /// <summary>
    /// The shared renderer: one block of posts in one locale. With no <c>tag</c> it's "the latest posts"
    /// and with one it's a focused grid of that category (the old "Blog listing" extension's job). The
    /// filter toolbar and the pager only appear when the block asks for them, and always as server-side
    /// links, so they work on every page a post list lives on.
    /// </summary>
    private static async Task<string> RenderPostsAsync(
        IPluginContext ctx, BlockData block, CancellationToken ct, string? basePath = null)
    {
        // An encoder that permits all Unicode ranges leaves non-ASCII letters such as umlauts
        // literal instead of turning them into numeric entities. Characters that are significant
        // in HTML are still escaped.
        static string El(string? e) => BlockEncoder.Encode(e ?? "");

        var heading = block.Get("heading");
        // Defaults apply only when the value is null or empty: "cards" display, three columns, and
        // no filter bar.
        var display = Def(block.Get("display"), "cards");
        var isBlog = display == "blog"; // the full-content editorial list
        var tag = block.Get("tag").Trim();
        // The columns value becomes the class "cols-" plus that value. The stylesheet only has a
        // rule for cols-2, so any other value keeps the three-column grid.
        var columns = Def(block.Get("columns"), "3");
        var showFilter = Def(block.Get("showFilter"), "no") == "yes";

        // limit caps the newest posts in total; perPage splits them over pages (ten to a site is editorial,
        // a hundred in one column is a scroll).
        int limit = int.TryParse(block.Get("limit"), out var lim) && lim > 0 ? lim : 0;
        // For both limit and perPage, a missing, non-numeric, zero or negative value becomes 0,
        // which ListAsync reads as "no cap" and "no paging".
        int perPage = int.TryParse(block.Get("perPage"), out var pp) && pp > 0 ? pp : 0;

        // Without an explicit base path the request path is used, or "/" when the path is empty.
        var linkBase = basePath ?? (string.IsNullOrEmpty(ctx.Request.Path) ? "/" : ctx.Request.Path);
        // A trimmed-empty ptag means no active filter.
        string? activeTag = ctx.Request.Q("ptag").Trim();
        // A missing, non-numeric or below-2 pseite means page 1. Values that are too large are
        // clamped inside ListAsync.
        int pageNumber = int.TryParse(ctx.Request.Q("pseite"), out var np) && np > 1 ? np : 1;

        // Admins get scheduled posts in lists as well, matching what Visible allows on the single
        // post page.
        var list = await ListAsync(ctx.Data.Table("posts"), new ListRequest(
            Tag: tag, Limit: limit, PerPage: perPage, ActiveTag: activeTag, PageNumber: pageNumber,
            IncludeScheduled: ctx.User.IsAdmin, Locale: BlogUrls.Current(ctx)), ct);

        var shown = list.Posts;
        // The clamped page replaces the requested one, so pseite=9 with three pages highlights and
        // links around page 3.
        pageNumber = list.PageNumber;
        int totalPages = list.TotalPages;

        var sb = new StringBuilder();
        // The full-content display adds the narrow class for a reading-width column.
        sb.Append("<section class=\"section posts-block\">\n    <div class=\"container").Append(isBlog ? " narrow" : "").Append("\">");
        if (!string.IsNullOrWhiteSpace(heading))
            sb.Append("<div class=\"section__intro\"><h2>").Append(El(heading)).Append("</h2></div>");

        // ---- filter chips -------------------------------------------------------------------------
        if (showFilter && list.FilterTags.Count > 0)
        {
            sb.Append("<div class=\"posts-filter\">");
            // The "All" chip is active when no tag is set. It links to the bare base path, which
            // drops both the tag and the page.
            sb.Append("<a class=\"pfilter ").Append(string.IsNullOrEmpty(activeTag) ? "active" : "").Append("\" href=\"").Append(El(TagUrl("", linkBase, activeTag))).Append("\">").Append(El(ctx.T("posts.filterAll"))).Append("</a>");
            // Each tag chip links with only ptag set, so choosing a tag returns to page 1. The
            // active match ignores case.
            foreach (var t in list.FilterTags)
                sb.Append("<a class=\"pfilter ").Append(string.Equals(activeTag, t, StringComparison.OrdinalIgnoreCase) ? "active" : "").Append("\" href=\"").Append(El(TagUrl(t, linkBase, activeTag))).Append("\">").Append(El(t)).Append("</a>");
            sb.Append("</div>");
        }

        // ---- posts --------------------------------------------------------------------------------
        if (shown.Count == 0)
        {
            // Shown when nothing matches the scope and filter, in either display mode.
            sb.Append("<div class=\"section__intro\"><p class=\"muted\">").Append(El(ctx.T("posts.noneFound"))).Append("</p></div>");
        }
        else if (isBlog)
        {
            sb.Append("<div class=\"blog-list\">");
            foreach (var bp in shown)
            {
                var img = SafeImg(bp.TitleImage);
                sb.Append("<article class=\"blog-post\">");
                if (img.Length > 0)
                    sb.Append("<a href=\"").Append(El(BlogUrls.Post(ctx, bp))).Append("\" class=\"blog-post__imglink\"><div class=\"blog-post__img\" style=\"background-image:url('").Append(El(ctx.Site.ImageUrl(img, 1200))).Append("')").Append(FocusCss(ctx, img)).Append("\"></div></a>");
                sb.Append("<p class=\"blog-post__meta\">").Append(El(BlogText.LongDate(bp.PublishedAt.ToLocalTime(), bp.Locale))).Append("</p>");
                sb.Append("<h2 class=\"blog-post__title\"><a href=\"").Append(El(BlogUrls.Post(ctx, bp))).Append("\">").Append(El(bp.Title)).Append("</a></h2>");
                if (!string.IsNullOrWhiteSpace(bp.Tags))
                {
                    sb.Append("<div class=\"post-card__tags\">");
                    // In the full-content list, tags are filter links. In cards (below) they are
                    // spans, because each card is already wrapped in one link and HTML does not
                    // allow a link inside a link.
                    foreach (var t in BlogText.SplitTags(bp.Tags)) sb.Append("<a class=\"post-tag\" href=\"").Append(El(TagUrl(t, linkBase, activeTag))).Append("\">").Append(El(t)).Append("</a>");
                    sb.Append("</div>");
                }
                // The full stored body is inserted unencoded, just as on the single post page.
                sb.Append("<div class=\"rich blog-post__body\">").Append(bp.ContentHtml).Append("</div>");
                sb.Append("<a class=\"blog-post__more\" href=\"").Append(El(BlogUrls.Post(ctx, bp))).Append("\">").Append(El(ctx.T("posts.toPost"))).Append("</a>");
                sb.Append("</article>");
            }
            sb.Append("</div>");
        }
        else
        {
            sb.Append("<div class=\"posts-grid cols-").Append(El(columns)).Append("\">");
            foreach (var bp in shown)
            {
                var img = SafeImg(bp.TitleImage);
                sb.Append("<article class=\"post-card\"><a class=\"post-card__link\" href=\"").Append(El(BlogUrls.Post(ctx, bp))).Append("\">");
                // The card image URL is HTML-encoded inside the style attribute, and FocusCss
                // appends the focal point when the media library has one.
                if (img.Length > 0) sb.Append("<div class=\"post-card__img\" style=\"background-image:url('").Append(El(ctx.Site.ImageUrl(img, 640))).Append("')").Append(FocusCss(ctx, img)).Append("\"></div>");
                sb.Append("<div class=\"post-card__body\">");
                if (!string.IsNullOrWhiteSpace(bp.Tags))
                {
                    sb.Append("<div class=\"post-card__tags\">");
                    foreach (var t in BlogText.SplitTags(bp.Tags)) sb.Append("<span class=\"post-tag\">").Append(El(t)).Append("</span>");
                    sb.Append("</div>");
                }
                sb.Append("<h3 class=\"post-card__title\">").Append(El(bp.Title)).Append("</h3>");
                if (!string.IsNullOrWhiteSpace(bp.Excerpt)) sb.Append("<p class=\"post-card__excerpt\">").Append(El(bp.Excerpt)).Append("</p>");
                sb.Append("<span class=\"post-card__more\">").Append(El(ctx.T("posts.readMore"))).Append("</span>");
                sb.Append("</div></a></article>");
            }
            sb.Append("</div>");
        }

        // ---- pager --------------------------------------------------------------------------------
        if (totalPages > 1)
        {
            sb.Append("<nav class=\"posts-pager\" aria-label=\"").Append(El(ctx.T("posts.pagerNav"))).Append("\">");
            if (pageNumber > 1)
                sb.Append("<a class=\"pager-btn\" href=\"").Append(El(PageUrl(pageNumber - 1))).Append("\" rel=\"prev\">").Append(El(ctx.T("posts.pagerPrev"))).Append("</a>");
            bool gap = false;
            for (int pg = 1; pg <= totalPages; pg++)
            {
                // Only the first page, the last page and pages within two of the current one are
                // shown. Each run of skipped pages collapses into a single ellipsis, tracked by
                // the gap flag. With ten pages and current page 5, this gives 1 … 3 4 5 6 7 … 10.
                if (pg != 1 && pg != totalPages && Math.Abs(pg - pageNumber) > 2)
                {
                    if (!gap) sb.Append("<span class=\"pager-gap\" aria-hidden=\"true\">…</span>");
                    gap = true;
                    continue;
                }
                gap = false;
                sb.Append("<a class=\"pager-num ").Append(pg == pageNumber ? "active" : "").Append("\" href=\"").Append(El(PageUrl(pg))).Append('"').Append(pg == pageNumber ? " aria-current=\"page\"" : "").Append('>').Append(pg).Append("</a>");
            }
            // Prev and next links appear only when such a page exists.
            if (pageNumber < totalPages)
                sb.Append("<a class=\"pager-btn\" href=\"").Append(El(PageUrl(pageNumber + 1))).Append("\" rel=\"next\">").Append(El(ctx.T("posts.pagerNext"))).Append("</a>");
            sb.Append("</nav>");
        }

        sb.Append("</div>\n</section>\n").Append(PostsBlockStyle);
        return sb.ToString();

        // Keeps the active tag across pages and leaves out pseite for page 1, so with no tag, page
        // 1 is just the base path.
        string PageUrl(int pg) // ?ptag=Laufsport&pseite=2
        {
            var q = new List<string>();
            if (!string.IsNullOrEmpty(activeTag)) q.Add("ptag=" + Uri.EscapeDataString(activeTag));
            if (pg > 1) q.Add("pseite=" + pg);
            return q.Count > 0 ? linkBase + "?" + string.Join("&", q) : linkBase;
        }
    }

    /// <summary>The published posts under one toolbar's rules, plus the tags that filtering opens up.</summary>
    internal static async Task<ListResult> ListAsync(
        IDataTable posts, ListRequest request, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // Only published posts in the requested locale are fetched.
        var q = DataQuery.Everything.Eq("IsPublished", true).Eq("Locale", request.Locale);
        // Without IncludeScheduled, posts dated after now are excluded in the query itself.
        if (!request.IncludeScheduled) q = q.Where("PublishedAt", DataOp.Lte, now);
        // Newest first. Equal timestamps fall back to descending Id so the order, and therefore
        // each page, stays stable.
        var rows = await posts.QueryAsync(q.OrderBy("PublishedAt", desc: true).OrderBy("Id", desc: true), ct);
        // Every matching row is loaded, and tag scoping, limiting and paging all happen in memory
        // from here on.
        var all = rows.Select(BlogStore.From).ToList();

        // The block's own tag scopes everything — the toolbar only filters within it.
        var scoped = all;
        if (!string.IsNullOrWhiteSpace(request.Tag))
            scoped = scoped.Where(p => BlogText.SplitTags(p.Tags).Contains(request.Tag, StringComparer.OrdinalIgnoreCase)).ToList();
        // The limit applies after the tag scope, so a tagged block shows the latest N posts of
        // that tag.
        if (request.Limit > 0) scoped = scoped.Take(request.Limit).ToList(); // latest N of those

        // Filter tags come from the limited scope before the active tag is applied, so the chips
        // stay the same while a filter is active. The block's own tag is left out. Duplicates are
        // merged ignoring case, keeping the first spelling, and the result is sorted
        // case-insensitively.
        var tags = scoped.SelectMany(p => BlogText.SplitTags(p.Tags))
            .Where(t => !string.Equals(t, request.Tag, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();

        // Active tag narrows within the scope, then page.
        var filtered = string.IsNullOrEmpty(request.ActiveTag)
            ? scoped
            : scoped.Where(p => BlogText.SplitTags(p.Tags).Contains(request.ActiveTag, StringComparer.OrdinalIgnoreCase)).ToList();

        int per = request.PerPage;
        int pageNumber = request.PageNumber;
        // With 23 posts and ten per page, ceil(2.3) gives 3. With no posts the count would be 0
        // and is raised to 1, and PerPage 0 always gives one page holding everything.
        int total = per > 0 ? (int)Math.Ceiling(filtered.Count / (double)per) : 1;
        if (total < 1) total = 1;
        // Pages past the end show the last page. RenderPostsAsync already guarantees a page number
        // of at least 1.
        if (pageNumber > total) pageNumber = total;

        // Page 3 at ten per page skips 20 and takes the next ten, which with 23 posts is posts 21
        // to 23.
        var shown = per > 0 ? filtered.Skip((pageNumber - 1) * per).Take(per).ToList() : filtered;
        return new ListResult(shown, tags, pageNumber, total);
    }

    /// <summary>
    /// A single shared encoder instance, built once for the type.
    /// </summary>
    private static readonly HtmlEncoder BlockEncoder = HtmlEncoder.Create(UnicodeRanges.All);
    /// <summary>
    /// Only null or empty values fall back. A whitespace-only value is kept as given.
    /// </summary>
    private static string Def(string? v, string fallback) => string.IsNullOrEmpty(v) ? fallback : v;
    /// <summary>
    /// An empty tag gives the bare base path. Any other tag sets only ptag, so following it returns
    /// to page 1.
    /// </summary>
    private static string TagUrl(string t, string basePath, string? activeTag) =>
        t.Length > 0 ? basePath + "?ptag=" + Uri.EscapeDataString(t) : basePath;
}
