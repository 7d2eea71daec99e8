/*
 * Serves the blog's admin pages and two JSON endpoints behind the editor dialogs. ListAsync shows
 * every post in a table that can be searched and filtered, and it handles posted deletes.
 * EditAsync works out which post is being edited: an existing one, a blank new one, or a new
 * translation seeded from an original. It then either saves through SaveAsync or re-renders
 * through EditorPageAsync with the posted values. Read and LocaleFrom turn posted fields into a
 * post record, and both the save path and the failed-save path use them, so both see the same
 * values. ImportLinkAsync and AiExcerptAsync always answer with status 200 and report failure
 * through an ok flag and an error text, which Ai builds.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Blog;

/// <summary>The admin pages of the Blog plugin: post list, editor, link import and AI teaser.</summary>
internal static class BlogAdmin
{
    /// <summary>
    /// Root path of every page here. Edit links, the list redirect, the back button and both dialog
    /// endpoints are built from it.
    /// </summary>
    public const string Section = "/admin/p/blog";

    /// <summary>The post's editor URL — every editor link leads back to this plugin.</summary>
    private static string EditUrl(long id) => $"{Section}/posts/{id}";

    /// <summary>The badge text of a language code — locale codes are "en", "de", "fr".</summary>
    private static string Lang(string locale) => locale.ToUpperInvariant();

    /// <summary>The post list: a searchable table with title, URL, date, tags, status and actions;
    /// a posted "delete" removes a post.</summary>
    public static async Task<PluginResult> ListAsync(IPluginContext ctx, CancellationToken ct)
    {
        var table = ctx.Data.Table("posts");
        // Deletes are handled before anything is read, so the redirect shows the list without the
        // removed row. A non-numeric id skips the delete and falls through to a normal render of
        // the list.
        if (ctx.Request.IsPost && ctx.Request.Action == "delete"
            && long.TryParse(ctx.Request.F("id"), out var delId))
        {
            await table.DeleteAsync(delId, ct);
            // Redirecting after the post keeps a browser refresh from sending the delete again.
            return PluginResult.Redirect(Section, ctx.T("blog.deleted"));
        }

        // Taken once, so every row's scheduled check compares against the same instant.
        var now = DateTime.UtcNow;
        var posts = await BlogStore.AllAsync(table, ct);
        // A switcher appears once posts are spread over more than one language — then each row
        // names its language.
        var languages = BlogUrls.Languages(ctx).Concat(posts.Select(p => p.Locale)).Distinct().ToList();
        // Example: site languages [de] and posts in de and en give [de, en], so multi is true and
        // both the language column and the filter appear. A single-language site whose posts all
        // use that language shows neither.
        var multi = languages.Count > 1;
        var columns = new List<UiColumn>
            { Ui.Column(ctx.T("pages.colTitle")), Ui.Column(ctx.T("pages.colUrl")) };
        // Column order must match the cell order built for each row below, including the
        // conditional language column.
        if (multi) columns.Add(Ui.Column(ctx.T("blog.colLanguage")));
        columns.AddRange([Ui.Column(ctx.T("posts.colDate")), Ui.Column(ctx.T("media.tags")),
            Ui.Column(ctx.T("pages.colStatus")), Ui.Column("", cardTitle: true)]);
        // With multi on, the filter lists an empty "all languages" value first and then one
        // lang-xx value per language. These values match the Tags each row is given, which is how
        // the filter selects rows.
        var page = Ui.Table(columns, posts.Select(p =>
            {
                var url = BlogUrls.Post(ctx, p);
                var cells = new List<object>
                {
                    Ui.Text(p.Title) with { Inline = true, Strong = true },
                    Ui.Link(url, url, inline: true)
                };
                if (multi) cells.Add(Ui.Badge(Lang(p.Locale), UiTone.Brand));
                // The date is shown as the stored day, as in the editor, with a fixed dd.MM.yyyy
                // pattern, whatever the request culture. An unpublished post is a draft whatever its
                // date. A published post dated after now is scheduled, and anything else is published.
                cells.AddRange([
                    p.PublishedAt.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    Ui.Chips(BlogText.SplitTags(p.Tags)),
                    !p.IsPublished
                        ? Ui.Badge(ctx.T("posts.draft"), UiTone.Brand)
                        : p.PublishedAt > now
                            ? Ui.Badge(ctx.T("posts.scheduled"), UiTone.Info)
                            : Ui.Badge(ctx.T("posts.published"), UiTone.Success),
                    Ui.Inline(
                        Ui.Button(ctx.T("action.edit"), EditUrl(p.Id), icon: "ti-pencil", small: true),
                        Ui.Action(ctx.T("action.delete"), "delete",
                            p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), UiButtonKind.Danger,
                            confirm: ctx.T("posts.confirmDelete", p.Title), icon: "ti-trash"))
                ]);
                // The search text joins title, slug and tags, so a query on any of them finds the
                // row.
                return Ui.RowFor(p.Title + " " + p.Slug + " " + p.Tags, cells.ToArray()) with
                {
                    Tags = "lang-" + p.Locale
                };
            }),
            ctx.T("action.search"), 25, ctx.T("posts.none"))
            with
        {
            // "New post" sits below the table.
            Below = [Ui.Button(ctx.T("posts.new"), EditUrl(0), UiButtonKind.Primary)],
            Filter = multi
                ? Ui.ListFilter(ctx.T("blog.colLanguage"), languages.Select(l =>
                        (Value: "lang-" + l, Label: Lang(l)))
                    .Prepend((Value: "", Label: ctx.T("blog.allLanguages")))
                    .ToArray())
                : null
        };
        return PluginResult.Page(page, ctx.T("posts.title"));
    }

    /// <summary>The post editor — new post or edit. <c>?translationOf=id&amp;locale=xx</c> opens a
    /// NEW translation of that post: the original is pre-filled, language and text left open.</summary>
    public static async Task<PluginResult> EditAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A missing or non-numeric id counts as 0, the new-post case. An id with no stored post
        // redirects back to the list.
        var id = long.TryParse(ctx.Request.R("id"), out var parsed) ? parsed : 0;
        var posts = ctx.Data.Table("posts");
        BlogPost? original = null;
        BlogPost post;
        if (id == 0)
        {
            post = new BlogPost { PublishedAt = DateTime.UtcNow, Locale = BlogUrls.Default(ctx) };
            // The translation source comes from the form on a post and from the query on first
            // load. The hidden translationOf field carries it across the save round trip.
            var origId = long.TryParse(
                ctx.Request.IsPost ? ctx.Request.F("translationOf") : ctx.Request.Q("translationOf"), out var o) ? o : 0;
            // An unknown or zero translationOf quietly falls back to a blank new post.
            if (origId > 0 && await BlogStore.GetAsync(posts, origId, ct) is { } orig)
            {
                original = orig;
                // The chosen language, if the page carries one and it differs from the original's.
                var wanted = (ctx.Request.IsPost ? ctx.Request.F("locale") : ctx.Request.Q("locale"))
                    .Trim().ToLowerInvariant();
                // The copy keeps the original's content but becomes a new unpublished post: id 0
                // so the save inserts, fresh timestamps, and an empty group that SaveAsync fills
                // in. Example: original in de, wanted en and published by the site gives en.
                // Wanted de, or a code the site doesn't publish, gives the default language, which
                // the save rejects if it equals the original's.
                post = orig with
                {
                    Id = 0,
                    IsPublished = false,
                    PublishedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Locale = BlogUrls.Publishes(ctx, wanted) && wanted != orig.Locale
                        ? wanted : BlogUrls.Default(ctx),
                    TranslationGroup = ""
                };
            }
        }
        else if (await BlogStore.GetAsync(posts, id, ct) is { } existing) post = existing;
        else return PluginResult.Redirect(Section);

        // Stays null on a first load. When set, the editor shows it as an alert above the form.
        string? error = null;
        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            var form = ctx.Request;
            // Only the title is checked here. The form is re-read so the editor shows what the
            // user typed rather than the stored values.
            if (string.IsNullOrWhiteSpace(form.F("title")))
            {
                error = ctx.T("blog.titleRequired");
                // Re-read the current post too — a slug already moved by the user should survive a
                // failed save, same as everything else the form carried.
                post = Read(ctx, form, post, form.F("slug").Trim());
            }
            else
            {
                // A save error, such as a translation into a language the group already has, comes
                // back with id 0. The page then re-renders with the posted values instead of
                // redirecting.
                var (writtenId, saveError) = await SaveAsync(ctx, posts, form, post, original, ct);
                if (saveError is null)
                    return PluginResult.Redirect(EditUrl(writtenId), ctx.T("blog.saved"));
                error = saveError;
                post = Read(ctx, form, post, form.F("slug").Trim());
            }
        }

        return await EditorPageAsync(ctx, posts, post, original, error, ct);
    }

    /// <summary>The language a save lands in: an existing post keeps its own, a new one takes the
    /// posted language if the site publishes it.</summary>
    private static string LocaleFrom(IPluginContext ctx, RequestData f, BlogPost current)
    {
        // An existing post never changes language through this form, even if a locale field is
        // posted.
        if (current.Id != 0) return current.Locale;
        var wanted = f.F("locale").Trim().ToLowerInvariant();
        // An empty code, or one the site doesn't publish, keeps the current language. For a new
        // post that is the default, or the language chosen when the translation was opened.
        return wanted.Length > 0 && BlogUrls.Publishes(ctx, wanted) ? wanted : current.Locale;
    }

    /// <summary>A candidate post from the posted form, keeping the carried fields.</summary>
    private static BlogPost Read(IPluginContext ctx, RequestData f, BlogPost current, string slug) =>
        current with
        {
            Title = f.F("title").Trim(),
            Slug = slug,
            TitleImage = string.IsNullOrWhiteSpace(f.F("titleimage")) ? null : f.F("titleimage").Trim(),
            Excerpt = f.F("excerpt").Trim(),
            ContentHtml = f.F("content"),
            Tags = BlogText.NormalizeTags(f.F("tags")),
            AttachmentsJson = BlogText.CleanAttachments(f.F("attachments")),
            GalleryJson = BlogText.CleanGallery(f.F("gallery")),
            GalleryLayout = BlogStore.NormaliseGalleryLayout(f.F("gallerylayout")),
            SourceUrl = BlogText.NormalizeUrl(f.F("sourceurl")),
            IsPublished = f.Form.ContainsKey("published"),
            Locale = LocaleFrom(ctx, f, current),
            PublishedAt = PublishedAtFrom(f.F("date"), current.PublishedAt)
        };

    /// <summary>The posted publish date as stored: a "yyyy-MM-dd" from the date input, or the value
    /// the page was rendered with. Only a CHANGED date touches the stored time — re-saving an
    /// untouched date must not reset the clock to local midnight.</summary>
    internal static DateTime PublishedAtFrom(string field, DateTime current)
    {
        // A null field is treated as empty, which fails both parses and keeps the current value.
        var value = (field ?? "").Trim();
        // The exact date-input format is tried first. The general invariant parse is a second
        // chance for other posted shapes.
        if (!DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed)
            && !DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out parsed))
            return current;
        // Example: a post stored at 14:30 UTC and posted back with its own day keeps 14:30. A
        // different day becomes that day at 00:00, marked UTC. The check compares against
        // current.Date, so the editor must render the date from the same stored value, as
        // EditorPageAsync does.
        return parsed.Date == current.Date
            ? current
            : DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc);
    }

    /// <summary>Writes a posted post: new translations join the original's translation group,
    /// slugs stay collision-free per language. Returns the written id, or 0 with an error.</summary>
    private static async Task<(long Id, string? Error)> SaveAsync(IPluginContext ctx, IDataTable posts,
        RequestData form, BlogPost post, BlogPost? original, CancellationToken ct)
    {
        // An empty slug field derives the slug from the title, so clearing the slug regenerates
        // it.
        var slugSource = string.IsNullOrWhiteSpace(form.F("slug")) ? form.F("title") : form.F("slug");
        var slug = PluginText.Slugify(slugSource);
        // A title with no sluggable characters would leave an empty slug. The translated default
        // word is tried next, and the fixed literal is the last resort.
        if (string.IsNullOrWhiteSpace(slug))
        {
            var fallback = PluginText.Slugify(ctx.T("blog.slugDefault"));
            slug = fallback is { Length: > 0 } ? fallback : "beitrag";
        }
        // The language is settled before the slug check because slugs only need to be unique
        // within one language.
        var locale = LocaleFrom(ctx, form, post);
        // post.Id is passed so an existing post does not count as colliding with its own slug.
        slug = await BlogStore.FreeSlugAsync(posts, slug, locale, post.Id, ct);
        // The final slug goes to Read, which takes every other field from the form.
        var saved = Read(ctx, form, post, slug);

        // Only a new post opened as a translation joins a group. Editing an existing post leaves
        // its group as it is.
        if (original is not null && post.Id == 0)
        {
            // The same-language case returns before the group is looked up or created.
            if (saved.Locale == original.Locale)
                return (0, ctx.T("blog.translation.sameLocale"));
            var group = await BlogOps.EnsureGroupAsync(posts, original, ct);
            // A group holds at most one post per language. A second translation into a language is
            // refused, and the message names that language.
            if ((await BlogStore.TranslationsAsync(posts, group, ct)).Any(t => t.Locale == saved.Locale))
                return (0, ctx.T("blog.translation.exists", Lang(saved.Locale)));
            saved = saved with { TranslationGroup = group };
        }
        // A source name is kept only alongside a source URL. With no URL, or a blank name, it is
        // stored as null.
        saved = saved with
        {
            SourceName = saved.SourceUrl is null || string.IsNullOrWhiteSpace(form.F("sourcename"))
                ? null : form.F("sourcename").Trim()
        };

        // CreatedAt is set only for new posts. An edit keeps the original creation time, while
        // UpdatedAt always moves.
        saved = saved with { UpdatedAt = DateTime.UtcNow, CreatedAt = post.Id == 0 ? DateTime.UtcNow : post.CreatedAt };
        var id = await BlogStore.SaveAsync(posts, saved, ct);
        // Emitted only after the write, with the returned id, the final slug, the publish state
        // and the language.
        await ctx.Events.EmitAsync("blog.post.saved", new JsonObject { ["id"] = id, ["slug"] = saved.Slug,
            ["published"] = saved.IsPublished, ["locale"] = saved.Locale }, ct);
        return (id, null);
    }

    /// <summary>Renders the editor form with its submit line — shared by <see cref="EditAsync"/>.</summary>
    private static async Task<PluginResult> EditorPageAsync(IPluginContext ctx, IDataTable posts,
        BlogPost p, BlogPost? original, string? error, CancellationToken ct)
    {
        // Also true for a translation being created, since it has id 0 until saved.
        var isNew = p.Id == 0;
        // When AI is off, the teaser button, its dialog and its script are all left out.
        var aiOn = ctx.Site.AiEnabled;
        // The tag pool for the autocomplete.
        var pool = await BlogStore.AllTagsAsync(posts, ct);
        var heading = original is not null ? ctx.T("blog.translation.newTitle")
            : isNew ? ctx.T("posts.newTitle") : ctx.T("posts.editTitle");
        var languages = BlogUrls.Languages(ctx);

        // The AI button carries everything the field needs — nothing else has to know the URL.
        var aiButton = aiOn
            ? Ui.Button(ctx.T("editor.aiExcerptButton"), "#", UiButtonKind.Secondary, "ti-sparkles", small: true)
                with
            {
                // Href is cleared and NoSubmit is set so a click neither navigates nor submits the
                // form. The id in ai-url lets AiExcerptAsync fall back to stored content when none
                // is posted. For a new post that id is 0, and the fallback is skipped.
                Href = null,
                NoSubmit = true,
                Data = new Dictionary<string, string>
                {
                    ["ai-seo"] = "",
                    ["ai-url"] = $"{Section}/ai-excerpt?id={p.Id}",
                    ["target"] = "post-excerpt",
                    ["content-from"] = "post-content-editor",
                    ["title-from"] = "post-title",
                    ["title"] = ctx.T("editor.aiExcerptTitle")
                }
            }
            : null;

        // Field names must match what Read takes from the form: title, slug, excerpt, content,
        // gallery and gallerylayout. The ids post-title and post-excerpt are the ones the AI
        // button's data attributes name.
        var left = new List<UiNode>
        {
            Ui.Card(
                Ui.Input("title", ctx.T("posts.heading"), p.Title) with
                {
                    Id = "post-title", Required = true,
                    Placeholder = ctx.T("posts.headingPlaceholder")
                },
                Ui.Input("slug", ctx.T("posts.slug"), p.Slug) with
                {
                    Id = "post-slug",
                    Placeholder = ctx.T("posts.slugHint")
                },
                Ui.TextArea("excerpt", ctx.T("posts.excerpt"), p.Excerpt, 2) with
                {
                    Id = "post-excerpt", Placeholder = ctx.T("posts.excerptPlaceholder"),
                    Help = ctx.T("posts.excerptHint")
                },
                aiButton,
                Ui.RichText("content", ctx.T("posts.content"), p.ContentHtml) with { Id = "post-content" }),
            Ui.Card(
                Ui.MediaList("gallery", ctx.T("posts.gallery"), p.GalleryJson) with
                {
                    Id = "post-gallery"
                },
                Ui.Select("gallerylayout", ctx.T("posts.galleryLayout"), p.GalleryLayout,
                    Ui.Option("carousel", ctx.T("posts.galleryCarousel")),
                    Ui.Option("single", ctx.T("posts.gallerySingle")),
                    Ui.Option("grid", ctx.T("posts.galleryGrid"))))
        };
        // The date input shows the stored day as yyyy-MM-dd, the value PublishedAtFrom compares
        // against to decide whether the time is kept. An unticked checkbox posts nothing, which
        // Read treats as unpublished.
        var right = new List<UiNode>
        {
            Ui.Card(
                Ui.Checkbox("published", ctx.T("posts.publishedLabel"), p.IsPublished),
                Ui.Input("date", ctx.T("posts.date"), p.PublishedAt.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture),
                    UiInputType.Date) with
                {
                    Id = "post-date",
                    Help = ctx.T("posts.scheduledHint")
                }),
            // The language of this post — open posts pick theirs at creation, a translation's
            // sibling links and creation buttons live here too.
            await LanguageCardAsync(ctx, posts, p, original, languages, ct),
            Ui.Card(
                Ui.Image("titleimage", ctx.T("posts.titleImage"), p.TitleImage ?? "") with
                {
                    Id = "post-titleimage"
                })
        };

        // The submit posts action=save, the value EditAsync checks before saving. A new post gets
        // no view link because it has no stored URL yet.
        var footerButtons = new List<UiNode>
        {
            Ui.Submit(ctx.T("action.save"), name: "action", value: "save"),
            isNew ? null : Ui.Button(ctx.T("posts.view"), BlogUrls.Post(ctx, p), icon: "ti-external-link")
                with { NewTab = true },
            Ui.Button(ctx.T("action.back"), Section)
        };
        // Added after the language card, so tags and attachments render below it. The pool feeds
        // the tag autocomplete.
        right.Add(Ui.Card(
            Ui.Tags("tags", ctx.T("media.tags"), p.Tags, pool) with { Id = "post-tags" },
            Ui.MediaList("attachments", ctx.T("posts.attachments"), p.AttachmentsJson, withTitle: true) with
            {
                Id = "post-attachments"
            }));
        right.Add(Ui.Card(
            Ui.Input("sourceurl", ctx.T("posts.source"), p.SourceUrl ?? "") with
            {
                Id = "post-sourceurl", Placeholder = "https://www.instagram.com/p/…"
            },
            Ui.Input("sourcename", ctx.T("posts.sourceName"), p.SourceName ?? "") with
            {
                Id = "post-sourcename", Placeholder = ctx.T("posts.sourceNamePlaceholder"),
                Help = ctx.T("posts.sourceHint")
            }));
        var form = Ui.Columns(left, right);
        // Null entries, such as no error or no translation, are filtered out when the form is
        // built. The hidden translationOf keeps a translation's source across a failed save, where
        // EditAsync reads it from the form.
        var page = new List<UiNode?>
        {
            error is null ? null : Ui.Alert(error, UiTone.Danger),
            original is null ? null : Ui.Hidden("translationOf",
                original.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            form, Ui.FormActions(footerButtons.ToArray())
        };

        // The import dialog lives beside the form, OUTSIDE it. The editor script and the AI teaser
        // dialog load after the form.
        var importDialog = Ui.Dialog("pi-dialog", ctx.T("posts.import.heading"),
            Ui.Html($"<div id=\"pi-config\" data-url=\"{WebUtility.HtmlEncode($"{Section}/import-link")}\" data-busy=\"{WebUtility.HtmlEncode(ctx.T("posts.import.busy"))}\" " +
                $"data-done=\"{WebUtility.HtmlEncode(ctx.T("posts.import.done"))}\" data-overwrite=\"{WebUtility.HtmlEncode(ctx.T("posts.import.overwrite"))}\" " +
                $"data-failed=\"{WebUtility.HtmlEncode(ctx.T("posts.import.failed"))}\"></div>"),
            Ui.Inline(Ui.Input("pi-url", ctx.T("posts.import.url"), "", UiInputType.Url) with
            {
                Id = "pi-url", Placeholder = ctx.T("posts.import.placeholder")
            }, Ui.Button(ctx.T("posts.import.button"), "#", UiButtonKind.Primary, small: true)
                with { Href = null, NoSubmit = true, Data = new Dictionary<string, string> { ["pi-go"] = "" } }),
            Ui.Muted(ctx.T("posts.import.hint")),
            Ui.Html("<div id=\"pi-status\" class=\"post-import__status\" role=\"status\" hidden></div>"));
        // The editor script is always added. The teaser dialog is added only when AI is on,
        // matching the button above.
        var footScripts = new List<UiNode>
        {
            Ui.Html($"<script src=\"{WebUtility.HtmlEncode(ctx.AssetUrl("blog-editor.js"))}\"></script>")
        };
        if (aiOn) footScripts.Add(Ui.Html(AiTeaserDialog(ctx)));

        // The header button opens the import dialog through its id. The form gets the id
        // post-form.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(null, heading, Ui.Button(ctx.T("posts.import.heading"), "#", UiButtonKind.Secondary,
                "ti-link", small: true) with { Href = null, Opens = "pi-dialog" }),
            importDialog,
            new UiForm(page.Where(f => f is not null).Select(f => f!).ToList()) with { Id = "post-form" },
            Ui.Stack(footScripts.ToArray())), heading);
    }

    /// <summary>The language of this post — open posts pick theirs at creation; an existing post's
    /// translations are listed beside it and translations to be created are buttons here. Null when
    /// the site has a single language and nothing to add — the card vanishes (#43).</summary>
    private static async Task<UiNode?> LanguageCardAsync(IPluginContext ctx, IDataTable posts,
        BlogPost p, BlogPost? original, IReadOnlyList<string> languages, CancellationToken ct)
    {
        // The card is hidden only when there is at most one language and the post already uses it.
        // A post whose language the site doesn't list still shows the card.
        if (languages.Count <= 1 && languages.Contains(p.Locale)) return null;
        // New posts, including translations not yet saved, get a picker whose value LocaleFrom
        // reads on save.
        if (p.Id == 0)
        {
            var picker = Ui.Select("locale", ctx.T("blog.language"), p.Locale,
                languages.Select(l => Ui.Option(l, Lang(l))).ToArray());
            return original is null
                ? Ui.Card(picker)
                : Ui.Card(picker, Ui.Muted(ctx.T("blog.translation.of", original.Title, Lang(original.Locale))));
        }

        var items = new List<UiNode>
        {
            Ui.Text(ctx.T("blog.language") + ": " + Lang(p.Locale)) with { Strong = true }
        };
        var group = await BlogStore.TranslationsAsync(posts, p.TranslationGroup, ct);
        // Any entry for this post itself is dropped, and the rest are sorted by language code.
        var translations = group.Where(t => t.Id != p.Id).OrderBy(t => t.Locale).ToList();
        if (translations.Count > 0)
        {
            items.Add(Ui.Muted(ctx.T("blog.translation.list")));
            items.AddRange(translations.Select(t => Ui.Button(Lang(t.Locale) + " · " + t.Title,
                EditUrl(t.Id), UiButtonKind.Secondary, "ti-language", small: true)));
        }
        // Example: languages [de, en, fr] and a de post with an en translation give a link to en
        // and a create button for fr only.
        var missing = languages.Where(l => l != p.Locale && translations.All(t => t.Locale != l)).ToList();
        // Create links open the editor at id 0 with translationOf and the escaped locale in the
        // query, the pair EditAsync reads on first load.
        items.AddRange(missing.Select(l => Ui.Button(
            ctx.T("blog.translation.create", Lang(l)),
            $"{Section}/posts/0?translationOf={p.Id}&locale={Uri.EscapeDataString(l)}",
            UiButtonKind.Secondary, "ti-plus", small: true)));
        return Ui.Card(items.ToArray());
    }

    /// <summary>The AI teaser dialog markup plus its script.</summary>
    private static string AiTeaserDialog(IPluginContext ctx)
    {
        // Every label is HTML-encoded because it lands in attribute values and element text.
        string A(string key) => WebUtility.HtmlEncode(ctx.T(key));
        // The element ids and data-lbl attributes are what the loaded script works against, so
        // renaming one here breaks the dialog.
        return
            $"<dialog id=\"ai-seo-dialog\" class=\"ai-dialog\" data-lbl-before=\"{A("blog.ai.before")}\" " +
            $"data-lbl-after=\"{A("blog.ai.after")}\" data-lbl-working=\"{A("blog.ai.working")}\">" +
            $"<h3 id=\"ai-seo-title\">{A("editor.aiExcerptTitle")}</h3>" +
            $"<label class=\"ai-instr-label\" for=\"ai-seo-instruction\">{A("blog.ai.instruction")}</label>" +
            $"<textarea id=\"ai-seo-instruction\" rows=\"2\" placeholder=\"{A("blog.ai.placeholder")}\"></textarea>" +
            $"<div class=\"ai-dialog-actions\"><button type=\"button\" id=\"ai-seo-propose\" class=\"btn btn-sm\">{A("blog.ai.propose")}</button>" +
            $"<span id=\"ai-seo-status\" class=\"ai-status muted\"></span></div>" +
            "<div id=\"ai-seo-diff\" class=\"ai-diff\"></div>" +
            $"<div class=\"ai-dialog-foot\"><button type=\"button\" id=\"ai-seo-apply\" class=\"btn btn-sm\" disabled>{A("blog.ai.apply")}</button>" +
            $"<button type=\"button\" id=\"ai-seo-cancel\" class=\"btn btn-sm btn-ghost\">{A("blog.ai.cancel")}</button></div></dialog>" +
            // The script loads after the dialog markup.
            $"<script src=\"{WebUtility.HtmlEncode(ctx.AssetUrl("ai-seo-field.js"))}\"></script>";
    }

    // ---- inline import + AI behind the editor fields ----

    /// <summary>Imports a link for the editor dialog. Error answers are still 200 — the field shows
    /// them as text rather than failing blind. An old core without the wish answers with a
    /// note instead of guessing.</summary>
    public static async Task<PluginResult> ImportLinkAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Only POST is served. A GET gets a not-found result.
        if (!ctx.Request.IsPost) return PluginResult.NotFound();
        LinkImport parsed;
        // ImportAsync is kept in its own non-inlined method. If the site object lacks
        // ImportFromLinkAsync at run time, the MissingMethodException is then raised when
        // ImportAsync is called, inside this try, rather than when ImportLinkAsync itself is
        // compiled.
        try { parsed = await ImportAsync(ctx.Site, ctx.Request.F("url"), ct); }
        catch (MissingMethodException)
        {
            // The fallback result has ok false, the note as its error and empty fields, so the
            // JSON keeps the same shape.
            parsed = new LinkImport(false, ctx.T("blog.importUnsupported"), "", "", "", null, "", "", [], [], "");
        }
        // A missing date becomes JSON null. A present date uses the yyyy-MM-dd form the editor's
        // date input takes.
        return PluginResult.Json(new JsonObject
        {
            ["ok"] = parsed.Ok, ["error"] = parsed.Error, ["title"] = parsed.Title,
            ["excerpt"] = parsed.Excerpt, ["html"] = parsed.Html,
            ["date"] = parsed.PublishedAt?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["sourceUrl"] = parsed.SourceUrl, ["sourceName"] = parsed.SourceName,
            ["images"] = new JsonArray([.. parsed.Images.Select(i => JsonValue.Create(i))]),
            ["notes"] = new JsonArray([.. parsed.Notes.Select(i => JsonValue.Create(i))]),
            ["via"] = parsed.Via
        }, 200);
    }

    /// <summary>The SDK's link compiler — resolved indirectly: a previous core simply has no such
    /// method, and the static call site in the middle would make this plugin refuse to load
    /// against it at all.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Task<LinkImport> ImportAsync(IPluginSite site, string url, CancellationToken ct) =>
        site.ImportFromLinkAsync(url, ct);

    /// <summary>Teaser proposal for the editor dialog: at most 200 characters, drawn from the post's
    /// posted or stored content.</summary>
    public static async Task<PluginResult> AiExcerptAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Like the import endpoint, it answers only POST. Every refusal goes through Ai as a 200
        // with ok false.
        if (!ctx.Request.IsPost) return PluginResult.NotFound();
        if (!ctx.Site.AiEnabled) return Ai(ctx.T("blog.aiOff"));
        var html = ctx.Request.F("content");
        var heading = ctx.Request.F("title").Trim();
        // Stored content is used only when none is posted and the query id names a stored post. A
        // posted title still wins over the stored one.
        if (string.IsNullOrWhiteSpace(html) && long.TryParse(ctx.Request.Q("id"), out var id) && id != 0
            && await BlogStore.GetAsync(ctx.Data.Table("posts"), id, ct) is { } post)
        {
            html = post.ContentHtml;
            if (heading.Length == 0) heading = post.Title;
        }
        // Tags are replaced by spaces with a non-greedy pattern, then newlines and &nbsp; become
        // spaces and double spaces are reduced. Fewer than 10 characters of text are refused
        // before any AI call.
        var text = System.Text.RegularExpressions.Regex.Replace(html ?? "", "<.*?>", " ")
            .Replace("\n", " ").Replace("&nbsp;", " ").Replace("  ", " ").Trim();
        if (text.Length < 10) return Ai(ctx.T("blog.aiTooShort"));
        var instruction = ctx.Request.F("instruction");
        var extra = string.IsNullOrWhiteSpace(instruction) ? "" : "\n\nZusätzliche Anweisung: " + instruction.Trim();
        // Text beyond 6000 characters is cut: a 9000-character post sends only its first 6000.
        var cut = text.Length > 6000 ? text[..6000] : text;
        // The system message fixes the teaser's length, tone and plain-text output. The user
        // message carries the heading, the cut content and any extra instruction.
        var answer = await ctx.Site.AskAiAsync(new PluginAiCall([
            new PluginAiMessage("system", "Du bist SEO-Redakteur. Schreibe einen kurzen, einladenden Teaser für diesen Blog-Beitrag "
                + "(erscheint auf Karten und in Listen). Höchstens 200 Zeichen, ein bis zwei Sätze, aktiv "
                + "und konkret, in der Sprache des Beitrags. Fasse NUR den gegebenen Inhalt zusammen — "
                + "nichts erfinden, keine Platzhalter. Gib AUSSCHLIESSLICH den Text zurück: ohne "
                + "Anführungszeichen, ohne Label, ohne Markdown."),
            new PluginAiMessage("user", $"Titel: {heading}\n\nInhalt:\n{cut}{extra}")
        ]) { MaxTokens = 2000 }, ct);
        // A failed call reports the service's own error when there is one, and a generic text
        // otherwise.
        if (!answer.Ok)
            return Ai(string.IsNullOrWhiteSpace(answer.Error) ? ctx.T("blog.aiFailed") : answer.Error);
        // PlainLine and the trim strip formatting and any surrounding straight or typographic
        // quotes from the answer. An empty result is reported as no proposal.
        var excerpt = BlogText.PlainLine(answer.Text).Trim('"', '„', '“', '”', '\'');
        return excerpt.Length == 0 ? Ai(ctx.T("blog.aiNone")) : PluginResult.Json(new JsonObject
        {
            ["ok"] = true, ["proposed"] = excerpt
        }, 200);
    }

    /// <summary>
    /// Shared error answer for both dialogs: status 200 with ok false, so the client shows the
    /// message instead of treating the request as failed.
    /// </summary>
    internal static PluginResult Ai(string message) => PluginResult.Json(new JsonObject
    {
        ["ok"] = false, ["error"] = message
    }, 200);
}
