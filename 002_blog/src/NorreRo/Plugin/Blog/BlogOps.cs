/*
 * Implements the blog post operations on the "posts" table. Each public operation reads its JSON
 * argument object through the lenient helpers Str, Flag and Id, works on the table through
 * BlogStore, and answers with an object built by Answer. Write operations also return an undo
 * entry that names another operation. Create yields post.delete with the new id. Update and delete
 * yield post.restore with the Full snapshot of the post as it was, so the keys in Full and the
 * fields read by RestoreAsync must stay in step. The static PluginOperationSpec fields describe
 * the same operations by name, text and argument example.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Blog;

/// <summary>
/// Die Blog-Vorgänge. Argumente als JSON-Objekte,
/// Ergebnis {status, message, data?, undo?}.
/// </summary>
internal static class BlogOps
{
    private static JsonObject Answer(string status, string message,
        JsonNode? data = null, JsonNode? undo = null)
    {
        JsonObject o = new() { ["status"] = status, ["message"] = message };
        // The data and undo keys are added only when given, so a plain failure carries just status
        // and message.
        if (data != null) o["data"] = data;
        if (undo != null) o["undo"] = undo;
        return o;
    }

    /// <summary>
    /// The name must match a catalog name such as "post.delete", because the undo entry is later
    /// run as that operation with these args.
    /// </summary>
    private static JsonObject Undo(string name, JsonObject args) =>
        new() { ["name"] = name, ["args"] = args };

    private static string? Str(JsonObject o, string key)
    {
        // A missing key or JSON null gives null, and so do objects and arrays. A non-string value
        // is returned as its JSON text, for example 12 becomes "12".
        if (o[key] is not JsonValue v) return null;
        return v.TryGetValue(out string? s) ? s : v.ToString();
    }

    /// <summary>
    /// Only a real JSON boolean counts. The string "true" gives null, so callers fall through to
    /// their next choice.
    /// </summary>
    private static bool? Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    private static long? Id(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v) return null;
        // Accepts a JSON number or a numeric string: both 12 and "12" give 12. A fractional value
        // such as 12.5 passes neither test and gives null.
        return v.TryGetValue(out long n) || long.TryParse(v.ToString(), out n) ? n : null;
    }

    /// <summary>Titelbild aus der Mediathek (Pfade beginnen mit /uploads/, ohne '..')
    /// oder als https-Adresse; alles andere ergibt kein Titelbild.</summary>
    private static string? Image(string? url)
    {
        url = (url ?? "").Trim();
        if (url.Length == 0) return null;
        if (!(url.StartsWith("/uploads/", StringComparison.Ordinal) && !url.Contains(".."))
            && !url.StartsWith("https://", StringComparison.Ordinal)) return null;
        return url;
    }

    /// <summary>Beitrags-Sprache: angegebene, sonst die Hauptsprache (Website).</summary>
    private static string LocaleOf(IPluginContext ctx, JsonObject o)
    {
        // An unknown or non-published code does not cause an error here; it falls back to the
        // default. For example, " EN" becomes "en" and is kept only if Publishes accepts it.
        string code = (Str(o, "locale") ?? "").Trim().ToLowerInvariant();
        return code.Length > 0 && BlogUrls.Publishes(ctx, code)
            ? code
            : BlogUrls.Default(ctx);
    }

    /// <summary>
    /// Compact list entry. The excerpt is cut to its first 160 characters plus "…", and the date
    /// keeps only the day.
    /// </summary>
    private static JsonObject Short(IPluginContext ctx, BlogPost p) => new()
    {
        ["id"] = p.Id,
        ["title"] = p.Title,
        ["slug"] = p.Slug,
        ["url"] = BlogUrls.Post(ctx, p),
        ["locale"] = p.Locale,
        ["published"] = p.IsPublished,
        ["date"] = p.PublishedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["tags"] = p.Tags,
        ["excerpt"] = p.Excerpt.Length > 160 ? p.Excerpt[..160] + "…" : p.Excerpt,
    };

    /// <summary>
    /// These keys are the ones RestoreAsync reads back, so renaming one breaks the restore of
    /// recorded undo steps. The timestamps use the round-trip "o" format so that ParseStamp can
    /// read them with RoundtripKind.
    /// </summary>
    private static JsonObject Full(IPluginContext ctx, BlogPost p) => new()
    {
        ["id"] = p.Id,
        ["title"] = p.Title,
        ["slug"] = p.Slug,
        ["url"] = BlogUrls.Post(ctx, p),
        ["published"] = p.IsPublished,
        ["publishedAt"] = p.PublishedAt.ToString("o", CultureInfo.InvariantCulture),
        ["tags"] = p.Tags,
        ["excerpt"] = p.Excerpt,
        ["contentHtml"] = p.ContentHtml,
        ["titleImage"] = p.TitleImage,
        ["locale"] = p.Locale,
        ["translationGroup"] = p.TranslationGroup,
        ["gallery"] = p.GalleryJson,
        ["galleryLayout"] = p.GalleryLayout,
        ["attachments"] = p.AttachmentsJson,
        ["sourceUrl"] = p.SourceUrl,
        ["sourceName"] = p.SourceName,
        ["createdAt"] = p.CreatedAt.ToString("o", CultureInfo.InvariantCulture),
    };

    private static async Task<BlogPost?> FindAsync(IPluginContext ctx, IDataTable posts, JsonObject o, CancellationToken ct)
    {
        // An id takes precedence over a slug. If an id is given but not found, the result is null
        // and the slug is not tried. A slug is looked up in the LocaleOf language, so a slug
        // without a locale is searched in the default language.
        long? id = Id(o, "id");
        if (id.HasValue) return await BlogStore.GetAsync(posts, id.Value, ct);
        string? slug = Str(o, "slug");
        return slug is { Length: > 0 } ? await BlogStore.BySlugAsync(posts, slug.Trim(), LocaleOf(ctx, o), ct) : null;
    }

    // ---------- Vorgänge ----------

    public static async Task<JsonNode?> ListAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Arguments that are not an object count as empty, which turns off every filter.
        JsonObject o = args as JsonObject ?? [];
        string search = (Str(o, "search") ?? "").Trim();
        string tag = (Str(o, "tag") ?? "").Trim();
        string locale = (Str(o, "locale") ?? "").Trim().ToLowerInvariant();
        // Only an integer JSON number counts as a limit and is clamped: 0 gives 1 and 500 gives
        // 200. A string such as "50" falls back to 30.
        int limit = o["limit"] is JsonValue lv && lv.TryGetValue(out int l) ? Math.Clamp(l, 1, 200) : 30;

        // All posts are loaded and filtered in memory. Search matches title or excerpt without
        // regard to case, the tag must equal one of the split tags, and the locale must match
        // exactly after lowercasing.
        var all = await BlogStore.AllAsync(ctx.Data.Table("posts"), ct);
        var found = all
            .Where(p => search.Length == 0
                || p.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                || p.Excerpt.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Where(p => tag.Length == 0
                || BlogText.SplitTags(p.Tags).Contains(tag, StringComparer.OrdinalIgnoreCase))
            .Where(p => locale.Length == 0 || p.Locale == locale)
            .ToList();

        // The message counts every match, but data holds at most limit entries. For example, 45
        // matches with a limit of 30 gives "45 Beiträge" and 30 items.
        return Answer("applied", $"{found.Count} Beiträge",
            data: new JsonArray([.. found.Take(limit).Select(p => Short(ctx, p))]));
    }

    public static async Task<JsonNode?> ReadAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        IDataTable posts = ctx.Data.Table("posts");
        BlogPost? p = await FindAsync(ctx, posts, args as JsonObject ?? [], ct);
        if (p == null) return Answer("failed", "Beitrag nicht gefunden.");
        JsonObject data = Full(ctx, p);
        // Lists the other posts sharing this post's TranslationGroup, leaving the post itself out.
        data["translations"] = new JsonArray([.. (await BlogStore.TranslationsAsync(posts, p.TranslationGroup, ct))
            .Where(t => t.Id != p.Id)
            .Select(t => new JsonObject
            {
                ["id"] = t.Id,
                ["locale"] = t.Locale,
                ["title"] = t.Title,
                ["url"] = BlogUrls.Post(ctx, t),
            })]);
        return Answer("applied", p.Title, data);
    }

    public static async Task<JsonNode?> CreateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Unlike list, read and delete, a non-object payload throws instead of returning a failed
        // answer.
        JsonObject o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        string title = (Str(o, "title") ?? "").Trim();
        // Without an explicit slug, the slug is derived from the title.
        string slug = PluginText.Slugify(Str(o, "slug") ?? title);
        // "publish" takes precedence over "published". If neither is given, the post is published
        // at once.
        bool publish = Flag(o, "publish") ?? Flag(o, "published") ?? true;
        if (string.IsNullOrWhiteSpace(title))
            return Answer("failed", ctx.T("blog.noTitle"));
        if (string.IsNullOrWhiteSpace(slug))
            return Answer("failed", ctx.T("blog.noSlug"));

        IDataTable posts = ctx.Data.Table("posts");
        // An explicit locale that is not published is an error here, whereas LocaleOf would
        // silently use the default. Only an empty locale falls back.
        string wanted = (Str(o, "locale") ?? "").Trim().ToLowerInvariant();
        if (wanted.Length > 0 && !BlogUrls.Publishes(ctx, wanted))
            return Answer("failed", ctx.T("blog.localeOff", wanted));
        string locale = LocaleOf(ctx, o);
        // Slugs are unique per locale. The fourth argument is the id that Update fills with the
        // post's own id; here it is 0, since the post has no id yet.
        if (await BlogStore.SlugTakenAsync(posts, slug, locale, 0, ct))
            return Answer("skipped-exists", ctx.T("blog.exists", slug));

        // Übersetzung: gleiche Gruppe wie das Original anlegen (ggf. erzeugen)
        string group = "";
        // The source must exist and be in another language. EnsureGroupAsync may store a new group
        // on the source before the sibling check, so even a create that is then skipped can leave
        // the source with a group.
        if (Id(o, "translationOf") is { } original)
        {
            BlogPost? source = await BlogStore.GetAsync(posts, original, ct);
            if (source == null) return Answer("failed", ctx.T("blog.notFound"));
            if (source.Locale == locale) return Answer("failed", ctx.T("blog.translation.sameLocale"));
            group = await EnsureGroupAsync(posts, source, ct);
            IReadOnlyList<BlogPost> siblings = await BlogStore.TranslationsAsync(posts, group, ct);
            if (siblings.Any(t => t.Locale == locale))
                return Answer("skipped-exists", ctx.T("blog.translation.exists", locale));
        }

        // Input is cleaned before saving: the excerpt is reduced to a plain line, the HTML goes
        // through the site sanitizer, and the tags are normalised. A title image that Image
        // rejects becomes null without an error.
        BlogPost post = new()
        {
            Title = title,
            Slug = slug,
            Excerpt = BlogText.PlainLine(Str(o, "excerpt")),
            ContentHtml = ctx.Site.SanitizeHtml(Str(o, "contentHtml")),
            Tags = BlogText.NormalizeTags(Str(o, "tags")),
            TitleImage = Image(Str(o, "titleImage")),
            Locale = locale,
            IsPublished = publish,
            PublishedAt = DateTime.UtcNow,
            TranslationGroup = group,
        };
        long id = await BlogStore.SaveAsync(posts, post, ct);
        // The undo step deletes the post by the id just returned by SaveAsync.
        return Answer("applied", ctx.T("blog.created", slug, ctx.T(publish ? "blog.createdPublished" : "blog.createdDraft")),
            data: new JsonObject { ["id"] = id, ["url"] = BlogUrls.Post(ctx, post) },
            undo: Undo("post.delete", new JsonObject { ["id"] = id }));
    }

    /// <summary>Zeitstempel aus der Aufzeichnung – mit der DateTime-API, nicht von Hand
    /// parsiert (kultur-/formatunabhängig, inkl. 'Z').</summary>
    internal static DateTime? ParseStamp(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value)
            ? value : null;

    /// <summary>Gruppe des Beitrags; falls der Beitrag noch keiner angehört, wird sie geprägt.</summary>
    internal static async Task<string> EnsureGroupAsync(IDataTable posts, BlogPost p, CancellationToken ct)
    {
        // Only the TranslationGroup column is written. The passed BlogPost keeps its old value, so
        // callers must use the returned group.
        if (!string.IsNullOrEmpty(p.TranslationGroup)) return p.TranslationGroup;
        string group = BlogStore.NewGroup();
        await posts.UpdateAsync(p.Id, new Dictionary<string, object?> { ["TranslationGroup"] = group }, ct);
        return group;
    }

    public static async Task<JsonNode?> UpdateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        JsonObject o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        IDataTable posts = ctx.Data.Table("posts");
        BlogPost? p = await FindAsync(ctx, posts, o, ct);
        if (p == null) return Answer("failed", "Beitrag nicht gefunden.");
        // The snapshot is taken before any change, so post.restore can bring back the previous
        // state.
        JsonObject undo = Full(ctx, p);

        // Änderung der Adresse (Admin): eigene, noch freie Adresse nötig
        string slug = p.Slug;
        // Any present slug value is slugified, even a number. The taken-check ignores the post's
        // own id, so saving a post under its current slug succeeds.
        if (Str(o, "slug") is { } rawSlug)
        {
            slug = PluginText.Slugify(rawSlug);
            if (slug.Length == 0) return Answer("failed", ctx.T("blog.noSlug"));
            if (await BlogStore.SlugTakenAsync(posts, slug, p.Locale, p.Id, ct))
                return Answer("failed", ctx.T("blog.exists", slug));
        }

        // A missing title keeps the old one, while a present but blank title fails.
        string? newTitle = Str(o, "title")?.Trim();
        if (newTitle != null && newTitle.Length == 0)
            return Answer("failed", ctx.T("blog.noTitle"));
        string? titleImage = p.TitleImage;
        // ContainsKey is true even for an explicit null. So null, or a rejected address, removes
        // the image, while an absent key keeps it.
        if (o.ContainsKey("titleImage")) titleImage = Image(Str(o, "titleImage"));
        bool publish = Flag(o, "publish") ?? Flag(o, "published") ?? p.IsPublished;

        // The with-copy keeps Id and every field not listed, such as Locale, TranslationGroup,
        // gallery, attachments, source and CreatedAt. PublishedAt is reset only when a draft
        // becomes published; unpublishing keeps the old date.
        var changed = p with
        {
            Title = newTitle ?? p.Title,
            Slug = slug,
            Excerpt = Str(o, "excerpt") is { } ex ? BlogText.PlainLine(ex) : p.Excerpt,
            ContentHtml = Str(o, "contentHtml") is { } h ? ctx.Site.SanitizeHtml(h) : p.ContentHtml,
            Tags = Str(o, "tags") is { } tg ? BlogText.NormalizeTags(tg) : p.Tags,
            TitleImage = titleImage,
            IsPublished = publish,
            PublishedAt = publish && !p.IsPublished ? DateTime.UtcNow : p.PublishedAt,
            UpdatedAt = DateTime.UtcNow,
        };
        await BlogStore.SaveAsync(posts, changed, ct);
        return Answer("applied", $"Beitrag „{newTitle ?? p.Title}“ geändert.",
            data: new JsonObject { ["id"] = p.Id, ["url"] = BlogUrls.Post(ctx, changed) },
            undo: Undo("post.restore", undo));
    }

    public static async Task<JsonNode?> DeleteAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        IDataTable posts = ctx.Data.Table("posts");
        BlogPost? p = await FindAsync(ctx, posts, args as JsonObject ?? [], ct);
        if (p == null) return Answer("failed", "Beitrag nicht gefunden.");
        // The post is deleted first, and the undo step carries its Full snapshot so that
        // post.restore can rebuild it.
        await posts.DeleteAsync(p.Id, ct);
        return Answer("applied", "Beitrag „" + p.Title + "“ gelöscht.",
            undo: Undo("post.restore", Full(ctx, p)));
    }

    /// <summary>Stellt einen Beitrag aus einer Aufzeichnung wieder her.</summary>
    public static async Task<JsonNode?> RestoreAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        JsonObject o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        IDataTable posts = ctx.Data.Table("posts");
        // Unlike the Id helper, only a JSON integer is accepted here; a missing or non-numeric id
        // gives 0, which skips the id lookup.
        long id = o["id"] is JsonValue v && v.TryGetValue(out long n) ? n : 0;
        string slug = Str(o, "slug") ?? "";
        // The locale is taken as given, without a Publishes check, and defaults to the main
        // language.
        string locale = Str(o, "locale") ?? BlogUrls.Default(ctx);

        // Besteht der Beitrag unter seiner ID noch, wird er dort überschrieben
        BlogPost? existing = id > 0 ? await BlogStore.GetAsync(posts, id, ct) : null;
        // The slug owner is looked up even when a post was found under the id; only another post
        // that owns the slug is checked.
        BlogPost? owner = slug.Length > 0 ? await BlogStore.BySlugAsync(posts, slug, locale, ct) : null;
        // Gehört die Adresse schon einem Beitrag, ist es nur dann derselbe, wenn der
        // Anlage-Zeitstempel übereinstimmt – sonst gehört die Adresse einem
        // Fremdbeitrag und die Aufzeichnung wird nicht darübergebügelt.
        if (owner != null && owner.Id != existing?.Id)
        {
            DateTime? recorded = ParseStamp(Str(o, "createdAt"));
            // The owner counts as the same post only if its CreatedAt is within one second of the
            // recorded value. For example, a recorded 10:00:00.4 against a stored 10:00:00.9
            // differs by 0.5 s and is accepted. A missing or unparsable createdAt always fails.
            if (recorded == null || Math.Abs((owner.CreatedAt - recorded.Value).TotalSeconds) >= 1)
                return Answer("failed", "Die Adresse „" + slug + "“ gehört inzwischen einem anderen Beitrag – nichts geändert.");
            existing = owner;
        }

        // Id stays 0 when neither lookup found a post. Recorded values win over everything else.
        // Attachments, gallery, layout, source and group fall back to the existing row and then to
        // defaults. A sourceUrl or sourceName key that is present overrides even when null, and a
        // missing "published" restores the post as a draft.
        BlogPost restored = new()
        {
            Id = existing?.Id ?? 0,
            Title = Str(o, "title") ?? "",
            Slug = slug,
            Excerpt = Str(o, "excerpt") ?? "",
            ContentHtml = Str(o, "contentHtml") ?? "",
            Tags = Str(o, "tags") ?? "",
            TitleImage = Str(o, "titleImage"),
            Locale = locale,
            IsPublished = Flag(o, "published") ?? false,
            PublishedAt = ParseStamp(Str(o, "publishedAt")) ?? DateTime.UtcNow,
            AttachmentsJson = Str(o, "attachments") ?? existing?.AttachmentsJson ?? "[]",
            GalleryJson = Str(o, "gallery") ?? existing?.GalleryJson ?? "[]",
            GalleryLayout = BlogStore.NormaliseGalleryLayout(Str(o, "galleryLayout") ?? existing?.GalleryLayout),
            SourceUrl = o.ContainsKey("sourceUrl") ? Str(o, "sourceUrl") : existing?.SourceUrl,
            SourceName = o.ContainsKey("sourceName") ? Str(o, "sourceName") : existing?.SourceName,
            CreatedAt = ParseStamp(Str(o, "createdAt")) ?? existing?.CreatedAt ?? DateTime.UtcNow,
            TranslationGroup = Str(o, "translationGroup") ?? existing?.TranslationGroup ?? "",
        };
        await BlogStore.SaveAsync(posts, restored, ct);
        // A restore returns no undo step of its own.
        return Answer("applied", "Beitrag „" + restored.Title + "“ wiederhergestellt.");
    }

    // ---------- Katalog ----------

    public static readonly PluginOperationSpec List = new(
        "post.list",
        "Blogbeiträge auflisten (neueste zuerst): id, Titel, Adresse, Sprache, veröffentlicht, Datum, Schlagwörter, Anriss. locale: nur diese Sprache.",
        "{\"search\"?: \"text\", \"tag\"?: \"…\", \"locale\"?: \"en\", \"limit\"?: 30}");

    public static readonly PluginOperationSpec Read = new(
        "post.read",
        "Einen Blogbeitrag vollständig lesen, mit Inhalt (HTML) und seinen Übersetzungen.",
        "{\"id\": 12} oder {\"slug\": \"…\", \"locale\"?: \"en\"}");

    public static readonly PluginOperationSpec Create = new(
        "post.create",
        "Neuen Blogbeitrag schreiben. contentHtml: Absätze, Überschriften (h2/h3), Listen, Links, Bilder aus der Mediathek. titleImage: url aus der Mediathek. locale: Sprache des Beitrags (Standard: Hauptsprache der Website); translationOf: id des Beitrags, dessen Übersetzung dies ist.",
        "{\"title\": \"…\", \"slug\"?: \"…\", \"excerpt\"?: \"kurzer Anriss\", \"contentHtml\": \"<p>…</p>\", \"tags\"?: \"A, B\", \"titleImage\"?: \"/uploads/…\", \"publish\"?: true, \"locale\"?: \"en\", \"translationOf\"?: 12}",
        writes: true);

    /// <summary>
    /// Besides id, FindAsync also accepts slug with an optional locale to identify the post.
    /// </summary>
    public static readonly PluginOperationSpec Update = new(
        "post.update",
        "Einen Blogbeitrag ändern; nicht genannte Felder bleiben.",
        "{\"id\": 12, \"title\"?, \"slug\"?, \"excerpt\"?, \"contentHtml\"?, \"tags\"?, \"titleImage\"?, \"publish\"?: true|false}",
        writes: true);

    public static readonly PluginOperationSpec Delete = new(
        "post.delete",
        "Einen Blogbeitrag löschen.",
        "{\"id\": 12}",
        writes: true);

    /// <summary>
    /// Its arguments are the Full snapshot that update and delete put into their undo steps, which
    /// is why its example is empty and it is flagged undoOnly.
    /// </summary>
    public static readonly PluginOperationSpec Restore = new(
        "post.restore",
        "Stellt einen Beitrag aus einer Rückgängig-Aufzeichnung wieder her.",
        "{}",
        writes: true, undoOnly: true);
}
