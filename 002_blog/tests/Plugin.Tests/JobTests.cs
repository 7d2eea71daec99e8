// One test per job B1–B15 (shared/JOBS.md): each goes through the plugin as the host stand-in
// joins it — Configure, then the registered routes, pages, feeds, operations and events.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin;
using Xunit;

namespace Plugin.Tests;

/// <summary>
/// Each test starts its own TestSite and seeds posts through Insert, operations or the admin forms.
/// It then checks rendered HTML, status codes, JSON answers or registry entries.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task B1_Load_ReadsBothStringTablesAndKeysSlugsPerLanguage()
    {
        var site = await TestSite.StartAsync();
        // The same key yields the German and English string, and both tables must hold exactly the
        // same keys, so a key added to one language alone fails here.
        Assert.Equal("Beiträge", site.Host.T("de", "posts.title", []));
        Assert.Equal("Posts", site.Host.T("en", "posts.title", []));
        Assert.Equal(site.Host.Registry.Strings["de"].Keys.Order(), site.Host.Registry.Strings["en"].Keys.Order());

        // Slugs are unique per language only: the same title gets one slug in de and one in en,
        // but a second German insert with that slug throws.
        await site.Insert("Same Slug", "de");
        await site.Insert("Same Slug", "en");
        await Assert.ThrowsAnyAsync<Exception>(() => site.Insert("Same Slug", "de"));
    }

    [Fact]
    public async Task B2_Overview_ListsLivePostsPerLanguageWithAlternates()
    {
        var site = await TestSite.StartAsync();
        await site.Insert("Erster Beitrag", "de");
        await site.Insert("First post", "en");

        // The German overview sits at the unprefixed path and lists only German posts. It links to
        // the English overview as an hreflang alternate.
        var de = await site.Get("/blog");
        Assert.Equal(200, de.Status);
        Assert.Contains("/blog/erster-beitrag", de.Body);
        Assert.DoesNotContain("first-post", de.Body);
        Assert.Contains("hreflang=\"en\" href=\"https://example.org/en/blog\"", de.Body);
        Assert.Contains("/en/blog/first-post", (await site.Get("/en/blog")).Body);
        // English posts are listed under the en prefix. A language the site does not run, such as
        // fr here, answers 404.
        Assert.Equal(404, (await site.Get("/fr/blog")).Status);
    }

    [Fact]
    public async Task B3_PostPage_RendersPostMetaAlternatesAndDiscussion()
    {
        var site = await TestSite.StartAsync();
        // The discussion event is answered with a div that echoes the source it was given. This
        // lets the page check below see the source id the post page passes, which is blog: plus
        // the slug.
        site.Host.Registry.On("content.discussion", (ctx, p, ct) =>
            Task.FromResult<JsonNode?>(new JsonObject { ["html"] = $"<div id=\"comments\">{p!["source"]}</div>" }));
        var de = await site.Op("post.create", """{"title":"Pilzzucht","excerpt":"Kurz gesagt.","tags":"Pilze","titleImage":"/uploads/p.jpg","contentHtml":"<p>Text</p>"}""");
        // translationOf takes the id returned by the German create, putting the English post in
        // its translation group. That link is what produces the en alternate on the German page.
        await site.Op("post.create", $$"""{"title":"Mushrooms","locale":"en","translationOf":{{de["data"]!["id"]}}}""");

        var page = (await site.Get("/blog/pilzzucht")).Body;
        Assert.Contains("<h1 class=\"post-title\">Pilzzucht</h1>", page);
        // The relative title image path is made absolute for og:image, and the excerpt becomes the
        // meta description.
        Assert.Contains("<meta property=\"og:image\" content=\"https://example.org/uploads/p.jpg\">", page);
        Assert.Contains("<meta name=\"description\" content=\"Kurz gesagt.\">", page);
        Assert.Contains("<span class=\"post-tag\">Pilze</span>", page);
        Assert.Contains("hreflang=\"en\" href=\"https://example.org/en/blog/mushrooms\"", page);
        Assert.Contains("<div id=\"comments\">blog:pilzzucht</div>", page);
        Assert.Equal(404, (await site.Get("/blog/unknown")).Status);
        // A German slug under the English prefix is not found, because post lookups are per
        // language.
        Assert.Equal(404, (await site.Get("/en/blog/pilzzucht")).Status);
    }

    [Fact]
    public async Task B4_PostsBlock_ShowsTaggedCardsInColumns()
    {
        var site = await TestSite.StartAsync();
        await site.Insert("Tagged", tags: "Garten, Pilze");
        await site.Insert("Other", tags: "Reisen");

        // Block options are path segments: tag=Garten keeps only posts tagged Garten, columns=2
        // sets the grid class, and showFilter=yes adds tag filter links.
        var html = (await site.Get("/block/posts/display=cards/tag=Garten/columns=2/showFilter=yes")).Body;
        Assert.Contains("posts-grid cols-2", html);
        Assert.Contains("<h3 class=\"post-card__title\">Tagged</h3>", html);
        Assert.DoesNotContain("Other", html);
        // Filter links keep the whole block path and add the chosen tag as ptag.
        Assert.Contains("href=\"/block/posts/display=cards/tag=Garten/columns=2/showFilter=yes?ptag=Pilze\"", html);
    }

    [Fact]
    public async Task B5_LinkTargets_GiveOverviewsAndLivePostsPerLanguage()
    {
        var site = await TestSite.StartAsync();
        await site.Insert("Live");
        await site.Insert("Draft", published: false);
        var ctx = site.Context();

        // Page targets give one overview per language, labelled with the language in capitals.
        var pages = (await site.Host.Registry.LinkTargets["blog.lt.pages"](ctx, default)).ToList();
        Assert.Equal([new LinkTarget("Blog (DE)", "/blog"), new LinkTarget("Blog (EN)", "/en/blog")], pages);
        // Post targets list only published posts, labelled with title and language, so the draft
        // is absent.
        var posts = (await site.Host.Registry.LinkTargets["blog.lt.posts"](ctx, default)).ToList();
        Assert.Equal([new LinkTarget("Live (DE)", "/blog/live")], posts);
    }

    [Fact]
    public async Task B6_AdminList_ShowsLanguagesAndDeletesPostedId()
    {
        var site = await TestSite.StartAsync();
        var id = await site.Insert("Weg damit");
        await site.Insert("Stays", "en");

        var list = (await site.Get("/admin/p/blog/posts")).Body;
        // The list offers a language filter option per language and marks each post with its
        // language badge.
        Assert.Contains("<option value=\"lang-en\">EN</option>", list);
        Assert.Contains("<span class=\"badge tone-brand\">DE</span>", list);
        var del = await site.Post("/admin/p/blog/posts", ("action", "delete"), ("id", id.ToString()));
        // Deleting the posted id answers 303 back to the plugin's admin root. The notice appears
        // on the next request to that page.
        Assert.Equal((303, "/admin/p/blog"), (del.Status, del.Location));
        Assert.Null(await site.Posts.GetAsync(id));
        Assert.Contains("Beitrag gelöscht.", (await site.Get("/admin/p/blog")).Body);
    }

    [Fact]
    public async Task B7_Editor_SavesNewPostAndEmitsSavedEvent()
    {
        var site = await TestSite.StartAsync();
        // Id 0 in the editor path stands for a new post. The editor page loads its script and a
        // contenteditable body.
        var editor = (await site.Get("/admin/p/blog/posts/0")).Body;
        Assert.Contains("<script src=\"/assets/blog/blog-editor.js\">", editor);
        Assert.Contains("id=\"post-content-editor\" contenteditable=\"true\"", editor);

        var saved = await site.Post("/admin/p/blog/posts/0", ("action", "save"), ("title", "Neu hier"),
            ("content", "<p>Hallo</p>"), ("published", "1"), ("tags", "a, A, b"));
        Assert.Equal(303, saved.Status);
        // The new id is the last path segment of the redirect target.
        var id = long.Parse(saved.Location!.Split('/').Last());
        var post = await site.Read(id);
        Assert.Equal(("neu-hier", "a, b", true), (post.Slug, post.Tags, post.IsPublished));
        // One save emits exactly one event, named blog.post.saved and carrying the new post's id.
        var (name, payload) = Assert.Single(site.Host.Emitted);
        Assert.Equal("blog.post.saved", name);
        Assert.Equal(id, (long)payload["id"]!);

        // A blank title fails validation. The form is rendered again with the entered slug kept,
        // instead of redirecting.
        var failed = await site.Post("/admin/p/blog/posts/0", ("action", "save"), ("title", " "), ("slug", "kept-slug"));
        Assert.Contains("Bitte einen Titel eingeben.", failed.Body);
        Assert.Contains("value=\"kept-slug\"", failed.Body);
    }

    [Fact]
    public async Task B8_ImportLink_AnswersWithWhatThePageHolds()
    {
        var site = await TestSite.StartAsync();
        // Binding port 0 lets the system choose a free port, which is read and then released so
        // HttpListener can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Answers exactly one request with a fixed page and then closes the response. The import
        // call below is that request.
        _ = Task.Run(async () =>
        {
            var c = await server.GetContextAsync();
            var page = "<html><head><title>Fern Walk</title><meta name=\"description\" content=\"A walk.\">" +
                "<meta property=\"article:published_time\" content=\"2024-05-06T08:00:00Z\"></head><body><p>One.</p><p>Two.</p></body></html>";
            await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(page));
            c.Response.Close();
        });

        var answer = JsonNode.Parse((await site.Post("/admin/p/blog/import-link", ("url", $"http://127.0.0.1:{port}/walk"))).Body)!;
        Assert.True((bool)answer["ok"]!);
        // Title comes from the title element and the excerpt from the description meta. html joins
        // the body paragraphs, and date is the day part of article:published_time.
        Assert.Equal(("Fern Walk", "A walk.", "<p>One.</p><p>Two.</p>", "2024-05-06"),
            ((string?)answer["title"], (string?)answer["excerpt"], (string?)answer["html"], (string?)answer["date"]));
        // The import endpoint takes only POST; a GET answers 404.
        Assert.Equal(404, (await site.Get("/admin/p/blog/import-link")).Status);
    }

    [Fact]
    public async Task B9_AiExcerpt_ProposesTeaserOrRefusesAsOkFalse()
    {
        var site = await TestSite.StartAsync();
        var id = await site.Insert("Stored", content: "<p>First sentence here. Second one follows.</p>");
        // With an id and empty posted content, the proposal is the stored post's text with its
        // tags removed.
        var ok = JsonNode.Parse((await site.Post($"/admin/p/blog/ai-excerpt?id={id}", ("content", ""))).Body)!;
        Assert.Equal("First sentence here. Second one follows.", (string?)ok["proposed"]);
        var tooShort = JsonNode.Parse((await site.Post("/admin/p/blog/ai-excerpt?id=0", ("content", "<p>Kurz</p>"))).Body)!;
        // Content as short as one word is refused in the JSON body with ok false, not with an
        // error status.
        Assert.False((bool)tooShort["ok"]!);

        // On a site started with AI switched off, the endpoint still answers 200 but carries an
        // error text, and the editor omits the AI dialog.
        var off = await TestSite.StartAsync(ai: false);
        var refused = await off.Post("/admin/p/blog/ai-excerpt", ("content", "Long enough content here."));
        Assert.Equal((200, "Die KI ist auf dieser Website ausgeschaltet."), (refused.Status, (string?)JsonNode.Parse(refused.Body)!["error"]));
        Assert.DoesNotContain("ai-seo-dialog", (await off.Get("/admin/p/blog/posts/0")).Body);
    }

    [Fact]
    public async Task B10_Tile_CountsAllPostsAndDrafts()
    {
        var site = await TestSite.StartAsync();
        await site.Insert("A");
        await site.Insert("B");
        await site.Insert("C", published: false);

        // The tile counts every post, drafts included, and names the draft count in its sub line.
        // The dashboard renders the same value.
        var tile = (UiStat)await site.Host.Registry.Tiles.Single()(site.Context(), default);
        Assert.Equal(("3", "davon 1 Entwurf", "/admin/p/blog"), (tile.Value, tile.Sub, tile.Href));
        Assert.Contains("<strong class=\"tile-value\">3</strong>", (await site.Get("/admin")).Body);
    }

    [Fact]
    public async Task B11_RecentlyEdited_GivesThirtyNewestByUpdatedAt()
    {
        var site = await TestSite.StartAsync();
        var start = DateTime.UtcNow.AddDays(-1);
        // Creates 32 posts whose updated times are a minute apart, so Post 31 is the newest. Only
        // Post 31 is a draft.
        for (int i = 0; i < 32; i++) await site.Insert($"Post {i}", published: i != 31, updated: start.AddMinutes(i));

        var items = (await site.Host.Registry.Recent.Single()(site.Context(), default)).ToList();
        // Only the 30 newest come back, drafts included, newest first. That runs from Post 31 down
        // to Post 2, leaving out Post 0 and Post 1.
        Assert.Equal(30, items.Count);
        Assert.Equal(("Post 31", false), (items[0].Title, items[0].Published));
        Assert.Equal("Post 2", items[^1].Title);
    }

    [Fact]
    public async Task B12_Sitemap_ListsOverviewsAndLivePostsPerLanguage()
    {
        // fr is configured but gets no post, so it is expected to have no overview entry.
        var site = await TestSite.StartAsync(languages: "de,en,fr");
        await site.Insert("Live");
        await site.Insert("Draft", published: false);
        await site.Insert("Later", at: DateTime.UtcNow.AddDays(3));
        await site.Insert("English", "en");

        var locs = JsonNode.Parse((await site.Get("/api/sitemap")).Body)!.AsArray().Select(e => (string?)e!["loc"]).ToList();
        // Only the de and en overviews and their live posts appear. The draft and the post dated
        // three days ahead are left out.
        Assert.Equal(["https://example.org/blog", "https://example.org/blog/live", "https://example.org/en/blog",
            "https://example.org/en/blog/english"], locs);
    }

    [Fact]
    public async Task B13_Operations_AnswerWithUndoEntriesThatRun()
    {
        var site = await TestSite.StartAsync();
        // A create answers applied and carries an undo entry naming post.delete.
        var created = await site.Api("/api/op/post.create", """{"title":"Op Post","tags":"x","publish":false}""");
        Assert.Equal(("applied", "post.delete"), ((string?)created["status"], (string?)created["undo"]!["name"]));
        // The tag filter matches the stored x when asked for X, so tag matching ignores case.
        Assert.Equal("1 Beiträge", (string?)(await site.Api("/api/op/post.list", """{"tag":"X"}"""))["message"]);
        Assert.Equal("/blog/op-post", (string?)(await site.Api("/api/op/post.read", """{"slug":"op-post"}"""))["data"]!["url"]);

        // Posting the undo entry unchanged to the undo endpoint runs it, deleting the post again,
        // so the count drops to 0.
        Assert.Equal("applied", (string?)(await site.Api("/api/undo", created["undo"]!.ToJsonString()))["status"]);
        Assert.Equal(0, await site.Posts.CountAsync(null));
        // A JSON array body, where an object is expected, is rejected with 400.
        Assert.Equal(400, (await site.Host.HandleAsync(new("POST", "/api/op/post.create") { Body = "[]" })).Status);
    }

    [Fact]
    public async Task B14_SiteSearch_ReturnsScoredHitsOrNull()
    {
        var site = await TestSite.StartAsync();
        await site.Insert("Pilzzucht im Keller", content: "<p>Substrat</p>");
        await site.Insert("Gartenarbeit", content: "<p>Auch Pilzzucht geht.</p>");

        // Both posts contain Pilzzucht, and the one with it in the title ranks first. Each hit is
        // labelled with a kind.
        var items = (await site.Event("site.search", """{"q":"Wie klappt Pilzzucht?"}"""))!["items"]!.AsArray();
        Assert.Equal(["/blog/pilzzucht-im-keller", "/blog/gartenarbeit"], items.Select(i => (string?)i!["url"]));
        Assert.Equal("Blogbeitrag", (string?)items[0]!["kind"]);
        // A query of only words such as Wie, und and was, and a query for a word in no post, both
        // answer null rather than an empty list.
        Assert.Null(await site.Event("site.search", """{"q":"Wie und was?"}"""));
        Assert.Null(await site.Event("site.search", """{"q":"Tomaten"}"""));
    }

    [Fact]
    public async Task B15_ContentItem_MapsSourceToLivePost()
    {
        var site = await TestSite.StartAsync();
        await site.Insert("Mein Beitrag");
        await site.Insert("My post", "en");
        await site.Insert("Entwurf", published: false);

        // A source is blog: plus the slug. A non-default language puts its locale and an
        // underscore before the slug.
        Assert.Equal("/blog/mein-beitrag", (string?)(await site.Event("content.item", """{"source":"blog:mein-beitrag"}"""))!["url"]);
        Assert.Equal("My post", (string?)(await site.Event("content.item", """{"source":"blog:en_my-post"}"""))!["title"]);
        // A draft's source and another plugin's source both answer null.
        Assert.Null(await site.Event("content.item", """{"source":"blog:entwurf"}"""));
        Assert.Null(await site.Event("content.item", """{"source":"faq:12"}"""));
    }
}
