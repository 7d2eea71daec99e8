/*
 * Registers everything the blog plugin contributes to the host in a single Configure pass: string
 * tables read from embedded JSON resources, a posts table whose columns come from
 * BlogStore.Columns, public routes, link-target providers, a page block, admin pages, a dashboard
 * tile, recent-edit and sitemap feeds, operations, event handlers and a load hook. Most
 * registrations are delegates that run later against a plugin context, and all of them reach the
 * same "posts" table through ctx.Data. BlogUrls supplies the site's languages and its default
 * locale. BlogStore maps rows to posts and builds the live-post queries. The load hook moves
 * German posts to the default locale, skipping any whose slug would clash there.
 */
using System.Globalization;
using System.Text.Json;

namespace NorreRo.Plugin.Blog;

/// <summary>
/// <para><b>Blog</b> — the content plugin for posts: strings, storage, public routes, link targets,
/// the posts block, the admin section, a dashboard tile, recently edited items, the sitemap,
/// operations, search and content items.</para>
/// </summary>
public sealed class BlogPlugin : IPlugin
{
    /// <summary>
    /// Only declares things: the delegates passed here read data when they are called, each time
    /// with a fresh context and cancellation token.
    /// </summary>
    public void Configure(IPluginBuilder b)
    {
        // Strings, one table per shipped locale.
        foreach (string culture in new[] { "de", "en" })
            b.StringsJson(culture, ReadStrings(culture));

        // Storage.
        b.Data.Table("posts", t =>
        {
            t.Adopt("Posts", "Id");
            // Each column is a (name, type, required) tuple, and every type other than Bool or
            // Timestamp falls through to a text column.
            foreach (var (name, type, required) in BlogStore.Columns)
                switch (type)
                {
                    case ColumnType.Bool: t.Bool(name, required); break;
                    case ColumnType.Timestamp: t.Timestamp(name, required); break;
                    default: t.Text(name, required); break;
                }
            // (Slug, Locale), NOT Slug alone: the same slug may exist once per language.
            t.UniqueIndex("Slug", "Locale");
        });

        // The public faces: overview at /blog, a post at /blog/{slug}.
        b.Route("/blog", BlogPublic.OverviewAsync, new PublicRouteOptions { Methods = PluginMethod.Get });
        b.Route("/blog/{slug}", BlogPublic.PostPageAsync, new PublicRouteOptions { Methods = PluginMethod.Get });

        // Link endpoints — the targets the admin's link pickers autocomplete against.
        b.LinkTargets("blog.lt.pages", (ctx, _) => Task.FromResult<IEnumerable<LinkTarget>>(
            BlogUrls.Languages(ctx).Select(l => new LinkTarget(ctx.T("blog.overview") + Suffix(ctx, l), BlogUrls.Overview(ctx, l))).ToList()));
        b.LinkTargets("blog.lt.posts", async (ctx, ct) =>
        {
            IDataTable posts = ctx.Data.Table("posts");
            var all = new List<LinkTarget>();
            foreach (string l in BlogUrls.Languages(ctx))
            {
                // Each language returns at most its 300 newest live posts, ordered by PublishedAt
                // descending.
                IReadOnlyList<DataRow> rows = await posts.QueryAsync(BlogStore.Live(l).OrderBy("PublishedAt", desc: true).Page(0, 300), ct);
                all.AddRange(rows.Select(BlogStore.From).Select(p =>
                    new LinkTarget(p.Title + Suffix(ctx, l), BlogUrls.Post(ctx, p))));
            }
            // The combined list is cut to 300 again in language order, so with two languages of
            // 200 posts each, the first keeps all 200 and the second only its 100 newest.
            return all.Take(300).ToList();
        });

        // The page-builder block: a grid of this plugin's posts.
        b.Block(new BlockSpec("posts", "block.posts.name", "block.posts.desc")
        {
            Category = "design",
            IconSvg = SvgGrid,
            Fields = new[]
            {
                new FieldSpec("heading", "block.f.heading"),
                new FieldSpec("display", "block.posts.f.display", FieldKind.Select)
                { Default = "cards", Help = "block.posts.f.display.help", Options = new[]
                {
                    new FieldOption("cards", "block.posts.opt.cards"), new FieldOption("blog", "block.posts.opt.blog"),
                } },
                new FieldSpec("tag", "block.posts.f.tag") { Help = "block.posts.f.tag.help" },
                new FieldSpec("columns", "block.gallery.f.columns", FieldKind.Select)
                { Default = "3", Help = "block.posts.f.columns.help", Options = new[]
                {
                    new FieldOption("2", "block.opt.columns.2"), new FieldOption("3", "block.opt.columns.3"),
                } },
                new FieldSpec("perPage", "block.posts.f.perPage") { Help = "block.posts.f.perPage.help" },
                new FieldSpec("limit", "block.posts.f.limit") { Help = "block.posts.f.limit.help" },
                new FieldSpec("showFilter", "block.gallery.f.showFilter", FieldKind.Select)
                { Default = "no", Help = "block.posts.f.showFilter.help", Options = new[]
                {
                    new FieldOption("yes", "block.opt.yesno.yes"), new FieldOption("no", "block.opt.yesno.no"),
                } },
            },
        }, BlogPublic.PostsBlockAsync);

        // Admin.
        b.Admin.Section("nav.posts", "ti-news")
            .Page("posts", "posts.title", BlogAdmin.ListAsync)
            .Page("posts/{id}", edit: BlogAdmin.EditAsync)
            .Page("import-link", edit: BlogAdmin.ImportLinkAsync)
            .Page("ai-excerpt", edit: BlogAdmin.AiExcerptAsync);

        // A tile counting all posts and the drafts among them, through ctx.Data.
        b.Admin.Tile(async (ctx, ct) =>
        {
            IDataTable posts = ctx.Data.Table("posts");
            // Drafts are rows with IsPublished false, and the total uses a null query, so it
            // counts drafts too: 12 rows with 1 draft show 12 with the singular drafts string.
            long drafts = await posts.CountAsync(DataQuery.Everything.Eq("IsPublished", false), ct);
            long total = await posts.CountAsync(null, ct);
            // The invariant culture keeps the number's text independent of the request's culture,
            // and drafts is passed as the argument for the translated subtitle.
            return Ui.Stat(ctx.T("dashboard.posts"), total.ToString(CultureInfo.InvariantCulture),
                ctx.T(drafts == 1 ? "dashboard.drafts.one" : "dashboard.drafts", drafts), UiTone.Ok, "/admin/p/blog");
        });

        // Recently edited posts, most recent first.
        b.Admin.RecentlyEdited(async (ctx, ct) =>
        {
            // Takes the 30 most recently updated rows whether published or not, and each item
            // carries IsPublished so drafts can be told apart.
            IReadOnlyList<DataRow> rows = await ctx.Data.Table("posts")
                .QueryAsync(DataQuery.Everything.OrderBy("UpdatedAt", desc: true).Page(0, 30), ct);
            return rows.Select(BlogStore.From).Select(p =>
                new RecentItem("ti-news", p.Title, p.IsPublished, p.UpdatedAt, $"/admin/p/blog/posts/{p.Id}"));
        });

        // One sitemap entry per live post per language.
        b.Sitemap(async (ctx, ct) =>
        {
            IDataTable posts = ctx.Data.Table("posts");
            var entries = new List<SitemapEntry>();
            foreach (string l in BlogUrls.Languages(ctx))
            {
                // No paging here, so every live post of the language becomes an entry.
                IReadOnlyList<DataRow> rows = await posts.QueryAsync(BlogStore.Live(l), ct);
                // A non-default locale holding no posts gets no overview entry either.
                var live = rows.Select(BlogStore.From).ToList();
                // The default locale always gets its overview entry even when empty: with default
                // "en" and an empty "fr", only the en overview and en posts are listed.
                if (live.Count == 0 && l != BlogUrls.Default(ctx))
                    continue;
                entries.Add(new SitemapEntry(BlogUrls.Overview(ctx, l)));
                // Post entries carry UpdatedAt, while overview entries carry no date.
                entries.AddRange(live.Select(p => new SitemapEntry(BlogUrls.Post(ctx, p), p.UpdatedAt)));
            }
            return entries;
        });

        // Operations — data access with no URL of its own.
        b.Operation(BlogOps.List, BlogOps.ListAsync);
        // Every operation name is paired with its handler from BlogOps, one registration each.
        b.Operation(BlogOps.Read, BlogOps.ReadAsync);
        b.Operation(BlogOps.Create, BlogOps.CreateAsync);
        b.Operation(BlogOps.Update, BlogOps.UpdateAsync);
        b.Operation(BlogOps.Delete, BlogOps.DeleteAsync);
        b.Operation(BlogOps.Restore, BlogOps.RestoreAsync);

        // Search.
        b.On("site.search", BlogSearch.SearchAsync);

        // Content items.
        b.On("content.item", BlogPublic.ContentItemAsync);

        // On load, move German posts to the default language.
        b.Lifecycle.OnLoad(RelabelGermanAsync);
    }

    /// <summary>" (XX)" with the locale in upper case, but only when there is more than one
    /// language.</summary>
    private static string Suffix(IPluginContext ctx, string locale)
        => BlogUrls.Languages(ctx).Count > 1 ? " (" + locale.ToUpperInvariant() + ")" : "";

    /// <summary>Relabels posts stored as German to the default locale, unless German is the default
    /// or one of the site's languages.</summary>
    private static async Task RelabelGermanAsync(IPluginContext ctx, CancellationToken ct)
    {
        string def = BlogUrls.Default(ctx);
        // Example: with default "en" and languages {en, fr}, a post stored as "de" is moved to
        // "en", while a site listing "de" keeps it.
        if (def == "de" || BlogUrls.Languages(ctx).Contains("de"))
            return;
        IDataTable posts = ctx.Data.Table("posts");
        IReadOnlyList<DataRow> rows = await posts.QueryAsync(DataQuery.Everything.Eq("Locale", "de"), ct);
        foreach (BlogPost p in rows.Select(BlogStore.From))
        {
            // A slug already taken in the default locale is left alone.
            if (await BlogStore.SlugTakenAsync(posts, p.Slug, def, p.Id, ct))
                continue;
            // Only Locale is written, so slug and content stay as they were, and the check above
            // keeps the (Slug, Locale) unique index from being broken. Skipped posts stay German
            // and are checked again on the next load.
            await posts.UpdateAsync(p.Id, new Dictionary<string, object?> { ["Locale"] = def }, ct);
        }
    }

    /// <summary>A plugin's strings live as a manifest resource.</summary>
    private static string ReadStrings(string culture)
    {
        var asm = typeof(BlogPlugin).Assembly;
        // The ordinal suffix match makes culture "en" pick the resource ending in ".blog.en.json",
        // and Single throws if none or several match.
        var name = asm.GetManifestResourceNames().Single(n => n.EndsWith(".blog." + culture + ".json", StringComparison.Ordinal));
        using Stream? s = asm.GetManifestResourceStream(name);
        using var r = new StreamReader(s!);
        // The whole JSON text is returned unparsed for StringsJson.
        return r.ReadToEnd();
    }

    /// <summary>
    /// Inner SVG elements only, with no enclosing svg tag: four 7-by-7 squares with corner radius 1
    /// at x and y of 3 and 14, drawing a two-by-two grid.
    /// </summary>
    private const string SvgGrid = "<rect x=\"3\" y=\"3\" width=\"7\" height=\"7\" rx=\"1\"/><rect x=\"14\" y=\"3\" width=\"7\" height=\"7\" rx=\"1\"/><rect x=\"3\" y=\"14\" width=\"7\" height=\"7\" rx=\"1\"/><rect x=\"14\" y=\"14\" width=\"7\" height=\"7\" rx=\"1\"/>";
}
