/*
 * Maps the blog's posts table to and from BlogPost records and holds the queries built on it. From
 * turns a DataRow into a record and fills gaps with defaults. ToValues turns a record back into
 * column values for SaveAsync, which inserts when Id is 0 and updates otherwise. Slug lookups run
 * per language, and FreeSlugAsync calls SlugTakenAsync in a loop until a suffixed address is free.
 * Live is the visitor filter that the search uses, and Columns lists the table's schema.
 */
namespace NorreRo.Plugin.Blog;

/// One row of the blog's own `posts` table.
///
/// Columns the plugin has no property for are not part of this type. A save
/// writes only the columns below, so the table keeps any other values.
public sealed record BlogPost
{
    /// <summary>
    /// 0 marks a post that was never saved; SaveAsync inserts it and returns the new id.
    /// </summary>
    public long Id { get; init; }
    public string Title { get; init; } = "";
    public string Slug { get; init; } = "";
    public string? TitleImage { get; init; }
    public string Excerpt { get; init; } = "";
    public string ContentHtml { get; init; } = "";
    public string Tags { get; init; } = "";        // comma separated, as typed
    public string AttachmentsJson { get; init; } = "[]";
    public string GalleryJson { get; init; } = "[]";
    public string GalleryLayout { get; init; } = "carousel";
    public string? SourceUrl { get; init; }
    public string? SourceName { get; init; }
    /// <summary>
    /// Same fallback as From uses for an empty Locale column.
    /// </summary>
    public string Locale { get; init; } = "de";
    public bool IsPublished { get; init; }
    /// <summary>
    /// The three timestamps default to the moment the record is constructed, not to the moment it
    /// is saved.
    /// </summary>
    public DateTime PublishedAt { get; init; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
    /// Links a post to its counterparts in other languages. Each language
    /// version is still its own post, with its own slug and its own
    /// editorial state.
    public string TranslationGroup { get; init; } = "";
}

public static class BlogStore
{
    /// Only "grid" and "single" are kept as stored; anything else is shown
    /// as a carousel.
    public static string NormaliseGalleryLayout(string layout) =>
        layout is "carousel" or "grid" or "single" ? layout : "carousel";

    /// <summary>
    /// Optional columns become null only when the stored value is null. Empty JSON columns become
    /// "[]", an empty locale becomes "de", and missing timestamps become the current UTC time. An
    /// unknown gallery layout is read as "carousel".
    /// </summary>
    public static BlogPost From(DataRow r) => new()
    {
        Id = r.Id,
        Title = r.Text("Title"),
        Slug = r.Text("Slug"),
        TitleImage = r.IsNull("TitleImage") ? null : r.Text("TitleImage"),
        Excerpt = r.Text("Excerpt"),
        ContentHtml = r.Text("ContentHtml"),
        Tags = r.Text("Tags"),
        AttachmentsJson = r.Text("AttachmentsJson") is { Length: > 0 } a ? a : "[]",
        GalleryJson = r.Text("GalleryJson") is { Length: > 0 } j ? j : "[]",
        GalleryLayout = NormaliseGalleryLayout(r.Text("GalleryLayout")),
        SourceUrl = r.IsNull("SourceUrl") ? null : r.Text("SourceUrl"),
        SourceName = r.IsNull("SourceName") ? null : r.Text("SourceName"),
        Locale = r.Text("Locale") is { Length: > 0 } l ? l : "de",
        IsPublished = r.Bool("IsPublished"),
        PublishedAt = r.Timestamp("PublishedAt") ?? DateTime.UtcNow,
        CreatedAt = r.Timestamp("CreatedAt") ?? DateTime.UtcNow,
        UpdatedAt = r.Timestamp("UpdatedAt") ?? DateTime.UtcNow,
        TranslationGroup = r.Text("TranslationGroup"),
    };

    // String-keyed, so the same values reach the data layer on every provider.
    public static Dictionary<string, object?> ToValues(BlogPost p) => new()
    {
        ["Title"] = p.Title,
        ["Slug"] = p.Slug,
        ["TitleImage"] = p.TitleImage,
        ["Excerpt"] = p.Excerpt,
        ["ContentHtml"] = p.ContentHtml,
        ["Tags"] = p.Tags,
        ["AttachmentsJson"] = p.AttachmentsJson,
        ["GalleryJson"] = p.GalleryJson,
        ["GalleryLayout"] = p.GalleryLayout,
        ["SourceUrl"] = p.SourceUrl,
        ["SourceName"] = p.SourceName,
        ["Locale"] = p.Locale,
        ["IsPublished"] = p.IsPublished,
        ["PublishedAt"] = p.PublishedAt,
        ["CreatedAt"] = p.CreatedAt,
        ["UpdatedAt"] = p.UpdatedAt,
        ["TranslationGroup"] = string.IsNullOrEmpty(p.TranslationGroup) ? null : p.TranslationGroup,
    };

    public static async Task<BlogPost?> GetAsync(IDataTable posts, long id, CancellationToken ct = default)
    {
        var row = await posts.GetAsync(id, ct);
        // Null when no row has this id.
        return row is null ? null : From(row);
    }

    /// Addresses are unique per language, so the same slug can exist once in
    /// each language.
    public static async Task<BlogPost?> BySlugAsync(IDataTable posts, string slug, string locale, CancellationToken ct = default)
    {
        // Both columns must match exactly, so a slug from another language is never returned.
        var row = await posts.FindAsync(DataQuery.Everything.Eq("Slug", slug).Eq("Locale", locale), ct);
        return row is null ? null : From(row);
    }

    /// Whether the address is already taken — by someone other than the post
    /// being edited itself: saving a post under its own address is fine.
    public static async Task<bool> SlugTakenAsync(IDataTable posts, string slug, string locale, long exceptId, CancellationToken ct = default)
    {
        var row = await posts.FindAsync(DataQuery.Everything.Eq("Slug", slug).Eq("Locale", locale), ct);
        // For a post that is not yet saved exceptId is 0, so any existing row counts as taken.
        // When editing post 7, finding post 7 itself under the slug returns false.
        return row is not null && row.Id != exceptId;
    }

    /// The next free address for this title: uniqueness by appending rather
    /// than by failing the save — a title that happens to coincide is not an
    /// error, and nobody wants to pick addresses.
    public static async Task<string> FreeSlugAsync(IDataTable posts, string slug, string locale, long exceptId, CancellationToken ct = default)
    {
        // The suffix is always added to the original slug. If "hello" and "hello-2" are taken, the
        // result is "hello-3", not "hello-2-3".
        var baseSlug = slug;
        var n = 2;
        // Each attempt is one lookup, and the loop ends at the first free address.
        while (await SlugTakenAsync(posts, slug, locale, exceptId, ct))
            slug = $"{baseSlug}-{n++}";
        return slug;
    }

    /// <summary>
    /// Newest first; posts with the same PublishedAt are ordered by the higher Id first.
    /// </summary>
    public static async Task<IReadOnlyList<BlogPost>> AllAsync(IDataTable posts, CancellationToken ct = default) =>
        (await posts.QueryAsync(DataQuery.Everything.OrderBy("PublishedAt", desc: true).OrderBy("Id", desc: true), ct))
        .Select(From).ToList();

    /// Every version of one article, in every language. Empty for a post that
    /// stands on its own — `TranslationGroup` is empty then, and all rows with
    /// an empty group would otherwise be "translations of each other".
    public static async Task<IReadOnlyList<BlogPost>> TranslationsAsync(IDataTable posts, string group, CancellationToken ct = default) =>
        string.IsNullOrEmpty(group) ? []
        : (await posts.QueryAsync(DataQuery.Everything.Eq("TranslationGroup", group), ct)).Select(From).ToList();

    /// A fresh group for a standalone post: groups the article, and links
    /// nothing else to it.
    public static string NewGroup() => Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// Writes UpdatedAt exactly as given on the record, so the caller must set it for an update.
    /// </summary>
    public static async Task<long> SaveAsync(IDataTable posts, BlogPost p, CancellationToken ct = default)
    {
        // ToValues has no Id entry; the id only decides between insert and update.
        var values = ToValues(p);
        if (p.Id == 0)
            return await posts.InsertAsync(values, ct);
        // The creation time is set by the first save; an update keeps it.
        values.Remove("CreatedAt");
        await posts.UpdateAsync(p.Id, values, ct);
        // An update keeps the same id, so the caller gets a single return value for both paths.
        return p.Id;
    }

    /// Every tag ever typed, for the suggestions under the field. Distinct,
    /// case-insensitive, alphabetical — "Travel" and "travel" are the same tag.
    public static async Task<IReadOnlyList<string>> AllTagsAsync(IDataTable posts, CancellationToken ct = default) =>
        (await posts.QueryAsync(DataQuery.Everything, ct))
            .Select(r => r.Text("Tags"))
            .SelectMany(BlogText.SplitTags)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// What visitors may see: published, in this language, and already due.
    public static DataQuery Live(string locale) => DataQuery.Everything
        .Eq("IsPublished", true)
        .Eq("Locale", locale)
        .Where("PublishedAt", DataOp.Lte, DateTime.UtcNow);

    // The columns of the blog's `posts` table. `Locale` lets one site hold
    // the same article in more than one language.
    internal static readonly (string Name, ColumnType Type, bool Required)[] Columns =
    [
        ("Title", ColumnType.Text, true),
        ("Slug", ColumnType.Text, true),
        ("TitleImage", ColumnType.Text, false),
        ("Excerpt", ColumnType.Text, true),
        ("ContentHtml", ColumnType.Text, true),
        ("Tags", ColumnType.Text, true),
        ("AttachmentsJson", ColumnType.Text, true),
        ("GalleryJson", ColumnType.Text, true),
        ("GalleryLayout", ColumnType.Text, true),
        ("SourceUrl", ColumnType.Text, false),
        ("SourceName", ColumnType.Text, false),
        ("Locale", ColumnType.Text, true),
        ("IsPublished", ColumnType.Bool, true),
        ("PublishedAt", ColumnType.Timestamp, true),
        ("CreatedAt", ColumnType.Timestamp, true),
        ("UpdatedAt", ColumnType.Timestamp, true),
        ("TranslationGroup", ColumnType.Text, false),
    ];
}
