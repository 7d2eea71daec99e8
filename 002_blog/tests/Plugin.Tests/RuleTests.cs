// The rules the jobs rest on: slugs per language, translation groups, undo and restore, the German
// relabel, search scoring, overview paging, scheduled posts, source ids and posted dates.
using System.Text.Json.Nodes;
using NorreRo.Plugin;
using NorreRo.Plugin.Blog;
using Xunit;

namespace Plugin.Tests;

public class RuleTests
{
    /// <summary>
    /// Posts the editor form as a published save and returns the id taken from the redirect. Every
    /// call must succeed with 303.
    /// </summary>
    private static async Task<long> Save(TestSite site, long id, params (string, string)[] form)
    {
        var r = await site.Post($"/admin/p/blog/posts/{id}", [("action", "save"), ("published", "1"), .. form]);
        Assert.Equal(303, r.Status);
        return long.Parse(r.Location!.Split('/').Last());
    }

    [Fact]
    public async Task Slugs_AreUniquePerLanguageAndFreeSlugSuffixesTheBase()
    {
        var site = await TestSite.StartAsync();
        var first = await Save(site, 0, ("title", "Hallo Welt"));
        var second = await Save(site, 0, ("title", "Hallo Welt"));
        var third = await Save(site, 0, ("title", "Hallo Welt"));
        var english = await Save(site, 0, ("title", "Hallo Welt"), ("locale", "en"));
        // Within one language a repeated title gets -2, then -3, after the base. The English post
        // can still use the bare slug.
        Assert.Equal(["hallo-welt", "hallo-welt-2", "hallo-welt-3", "hallo-welt"],
            [(await site.Read(first)).Slug, (await site.Read(second)).Slug, (await site.Read(third)).Slug, (await site.Read(english)).Slug]);

        // Saving a post under its own slug keeps it; a title with nothing sluggable falls back to the default word.
        await Save(site, first, ("title", "Hallo Welt neu"), ("slug", "hallo-welt"));
        Assert.Equal("hallo-welt", (await site.Read(first)).Slug);
        Assert.Equal("beitrag", (await site.Read(await Save(site, 0, ("title", "???")))).Slug);

        // Operations never add a suffix: create with a slug that normalises to a taken one is
        // skipped with skipped-exists, and update to a taken slug fails.
        Assert.Equal("skipped-exists", (string?)(await site.Op("post.create", """{"title":"x","slug":"Hallo Welt"}"""))["status"]);
        Assert.Equal("failed", (string?)(await site.Op("post.update", $$"""{"id":{{second}},"slug":"hallo-welt"}"""))["status"]);
        // The failed update leaves the old slug in place. Setting a post's slug to its own current
        // value is allowed.
        Assert.Equal("hallo-welt-2", (await site.Read(second)).Slug);
        Assert.Equal("applied", (string?)(await site.Op("post.update", $$"""{"id":{{second}},"slug":"hallo-welt-2"}"""))["status"]);
    }

    [Fact]
    public async Task TranslationGroups_LinkOnePostPerLanguage()
    {
        var site = await TestSite.StartAsync(languages: "de,en,fr");
        var a = (long)(await site.Op("post.create", """{"title":"Apfel"}"""))["data"]!["id"]!;
        var pear = (long)(await site.Op("post.create", """{"title":"Birne"}"""))["data"]!["id"]!;
        // Standalone posts share no group, so none is another's translation, even when rows hold '' for it.
        foreach (var id in new[] { a, pear })
            await site.Posts.UpdateAsync(id, new Dictionary<string, object?> { ["TranslationGroup"] = "" });
        // An empty TranslationGroup must not count as a shared group; if it did, Apfel and Birne
        // would list each other.
        Assert.Empty((await site.Op("post.read", $$"""{"id":{{a}}}"""))["data"]!["translations"]!.AsArray());

        // A group holds one post per language: a second en is skipped, a translation into the
        // source's own default language fails, and an unknown source id fails.
        Assert.Equal("applied", (string?)(await site.Op("post.create", $$"""{"title":"Apple","locale":"en","translationOf":{{a}}}"""))["status"]);
        Assert.Equal("skipped-exists", (string?)(await site.Op("post.create", $$"""{"title":"Apple 2","locale":"en","translationOf":{{a}}}"""))["status"]);
        Assert.Equal("failed", (string?)(await site.Op("post.create", $$"""{"title":"Apfel 2","translationOf":{{a}}}"""))["status"]);
        Assert.Equal("failed", (string?)(await site.Op("post.create", """{"title":"Nix","locale":"en","translationOf":999}"""))["status"]);

        // The editor's translation joins the same group; a second one into a language is refused.
        var fr = await Save(site, 0, ("translationOf", a.ToString()), ("locale", "fr"), ("title", "Pomme"));
        // The editor save gives the source post a group and puts the new post in the same group.
        var group = (await site.Read(a)).TranslationGroup;
        Assert.NotEmpty(group);
        Assert.Equal(group, (await site.Read(fr)).TranslationGroup);
        var translations = (await site.Op("post.read", $$"""{"id":{{a}}}"""))["data"]!["translations"]!.AsArray();
        // A post's translations list the other languages only, not the post itself.
        Assert.Equal(["en", "fr"], translations.Select(t => (string?)t!["locale"]).Order());
        var again = await site.Post("/admin/p/blog/posts/0", ("action", "save"), ("translationOf", a.ToString()), ("locale", "fr"), ("title", "Pomme 2"));
        Assert.Contains("Es gibt schon eine Übersetzung in FR.", again.Body);
        // The refused save adds nothing, so the group still holds three posts: de, en and fr.
        Assert.Equal(3, await site.Posts.CountAsync(DataQuery.Everything.Eq("TranslationGroup", group)));
    }

    [Fact]
    public async Task UndoAndRestore_BringBackThePostButNeverOverAnotherOwner()
    {
        var site = await TestSite.StartAsync();
        var created = await site.Op("post.create", """{"title":"Original","tags":"a","contentHtml":"<p>Body</p>"}""");
        var id = (long)created["data"]!["id"]!;
        // The gallery and an earlier CreatedAt are written straight to the store, so the checks
        // below can tell whether undo and restore carry fields the operations never set.
        await site.Posts.UpdateAsync(id, new Dictionary<string, object?>
        {
            ["GalleryJson"] = """[{"url":"/uploads/g.jpg","alt":"G"}]""", ["CreatedAt"] = DateTime.UtcNow.AddHours(-1),
        });
        var before = await site.Read(id);

        // Update, then its undo: the old title, slug and state return under the same id.
        var updated = await site.Op("post.update", $$"""{"id":{{id}},"title":"Changed","slug":"changed","publish":false,"titleImage":null}""");
        var changed = await site.Read(id);
        Assert.Equal(("Changed", "changed", false), (changed.Title, changed.Slug, changed.IsPublished));
        await site.Undo(updated);
        var back = await site.Read(id);
        Assert.Equal((before.Title, before.Slug, before.IsPublished, before.CreatedAt, before.PublishedAt, before.GalleryJson),
            (back.Title, back.Slug, back.IsPublished, back.CreatedAt, back.PublishedAt, back.GalleryJson));

        // Delete, another post takes the slug: the undo refuses; once the slug is free it restores.
        var deleted = await site.Op("post.delete", $$"""{"id":{{id}}}""");
        // The new post takes the deleted post's slug, so undoing the delete fails and the new post
        // keeps the slug.
        var other = await site.Op("post.create", """{"title":"Someone else","slug":"original"}""");
        var refused = await site.Undo(deleted);
        Assert.Equal("failed", (string?)refused["status"]);
        Assert.Equal("Someone else", (await BlogStore.BySlugAsync(site.Posts, "original", "de"))!.Title);
        // Undoing the other post's creation frees the slug. The same delete undo entry then
        // applies and restores content, tags, gallery and CreatedAt.
        await site.Undo(other);
        Assert.Equal("applied", (string?)(await site.Undo(deleted))["status"]);
        var restored = (await BlogStore.BySlugAsync(site.Posts, "original", "de"))!;
        Assert.Equal((before.Title, before.ContentHtml, before.CreatedAt, before.GalleryJson, before.Tags),
            (restored.Title, restored.ContentHtml, restored.CreatedAt, restored.GalleryJson, restored.Tags));

        // A record whose createdAt matches the slug's owner is that post: it is overwritten in place.
        var record = deleted["undo"]!["args"]!.AsObject();
        // Id is cleared so the only way to match is through slug and createdAt. The count of 1
        // shows that no second row was added.
        record["id"] = 0;
        record["title"] = "Restored again";
        Assert.Equal("applied", (string?)(await site.Op("post.restore", record.ToJsonString()))["status"]);
        Assert.Equal(("Restored again", 1L), ((await site.Read(restored.Id)).Title, await site.Posts.CountAsync(null)));
    }

    [Fact]
    public async Task GermanPosts_MoveToTheDefaultLocaleOnLoadUnlessTheirSlugClashes()
    {
        var german = await TestSite.StartAsync();
        var alpha = await german.Insert("Alpha", "de");
        var beta = await german.Insert("Beta", "de");
        await german.Insert("Beta", "en");

        // A second site opens the same file with English as default and German not offered. Alpha
        // moves to en, but Beta stays de because en already has a post with slug beta.
        var english = await TestSite.StartAsync(culture: "en", languages: "en,fr", file: german.File);
        Assert.Equal("en", (await english.Read(alpha)).Locale);
        Assert.Equal("de", (await english.Read(beta)).Locale);
        // The moved post is then served at the unprefixed path of the new default language.
        Assert.Equal(200, (await english.Get("/blog/alpha")).Status);

        var keeps = await TestSite.StartAsync();
        var gamma = await keeps.Insert("Gamma", "de");
        // When German is still among the languages, its posts do not move.
        var withGerman = await TestSite.StartAsync(culture: "en", languages: "en,de", file: keeps.File);
        Assert.Equal("de", (await withGerman.Read(gamma)).Locale);
    }

    [Fact]
    public async Task Search_ScoresTitleAndCoverageCapsRepeatsAndCentresTheSnippet()
    {
        var site = await TestSite.StartAsync();
        // Five posts: title only, body with the term repeated 50 times, one body hit, a body with
        // both terms, and a long body for the snippet test.
        await site.Insert("Pilzzucht", content: "<p>Nur Titel.</p>");
        await site.Insert("Spam", content: string.Concat(Enumerable.Repeat("pilzzucht ", 50)));
        await site.Insert("Einmal", content: "<p>Etwas über Pilzzucht.</p>");
        await site.Insert("Beides", content: "<p>Pilzzucht im Keller.</p>");
        await site.Insert("Lang", content: "<p>" + new string('x', 1000) + " Trüffel " + new string('y', 1000) + "</p>");

        var hits = (await site.Event("site.search", """{"q":"Pilzzucht Keller","max":10}"""))!["items"]!.AsArray()
            .ToDictionary(i => (string)i!["title"]!, i => (double)i!["score"]!);
        // Spam: 6 capped hits × (1 + 1/2); title: 4 × 1.5; both terms: (1 + 1) × 2; one body hit: 1 × 1.5.
        Assert.Equal(new Dictionary<string, double> { ["Spam"] = 9, ["Pilzzucht"] = 6, ["Beides"] = 4, ["Einmal"] = 1.5 }, hits);
        // max 0 still yields one hit, not none, and the unknown locale xx does not empty the
        // result.
        var one = (await site.Event("site.search", """{"q":"pilzzucht","max":0,"locale":"xx"}"""))!["items"]!.AsArray();
        Assert.Single(one);

        var snippet = (string)(await site.Event("site.search", """{"q":"trüffel"}"""))!["items"]![0]!["text"]!;
        // The hit at 1001 of 2009 characters: the slice starts 300 before it and runs 900 long.
        Assert.StartsWith("… " + new string('x', 299) + " Trüffel", snippet);
        Assert.EndsWith(new string('y', 1601 - 1009) + " …", snippet);
    }

    [Fact]
    public async Task Overview_PagesTenAtATimeAndFiltersByTag()
    {
        var site = await TestSite.StartAsync();
        var now = DateTime.UtcNow.AddHours(-1);
        // Creates 23 posts a minute apart, starting an hour ago: the first 20 are tagged Rot and
        // the last 3 Blau.
        for (int i = 0; i < 23; i++) await site.Insert($"Post {i:00}", at: now.AddMinutes(i), tags: i < 20 ? "Rot" : "Blau");
        static int Count(string html) => html.Split("<article class=\"blog-post\">").Length - 1;

        var first = (await site.Get("/blog")).Body;
        // Ten posts per page, newest first. 23 posts make three pages, the last holding 3, and a
        // page number past the end shows the last page.
        Assert.Equal(10, Count(first));
        Assert.True(first.IndexOf("Post 22", StringComparison.Ordinal) < first.IndexOf("Post 21", StringComparison.Ordinal));
        Assert.Contains("href=\"/blog?pseite=3\"", first);
        Assert.Equal(3, Count((await site.Get("/blog?pseite=3")).Body));
        Assert.Contains("aria-current=\"page\">3<", (await site.Get("/blog?pseite=9")).Body);

        // The tag filter ignores case, so rot matches Rot, and page 2 of the 20 red posts holds
        // 10.
        var red = (await site.Get("/blog?ptag=rot&pseite=2")).Body;
        Assert.Equal(10, Count(red));
        Assert.DoesNotContain("Post 22", red);
        // The active filter link uses the stored spelling Rot. The prev link keeps the tag as
        // typed and drops pseite for page 1.
        Assert.Contains("class=\"pfilter active\" href=\"/blog?ptag=Rot\"", red);
        Assert.Contains("href=\"/blog?ptag=rot\" rel=\"prev\"", red);
    }

    [Fact]
    public async Task ScheduledPosts_StayHiddenFromVisitorsUntilDue()
    {
        var site = await TestSite.StartAsync();
        // A post dated two days ahead is hidden from its page, the overview, search and the
        // sitemap, and is marked Geplant in the admin list.
        await site.Insert("Spaeter", at: DateTime.UtcNow.AddDays(2), content: "<p>Morgen</p>");
        await site.Insert("Jetzt", content: "<p>Heute</p>");

        Assert.Equal(404, (await site.Get("/blog/spaeter")).Status);
        Assert.DoesNotContain("/blog/spaeter", (await site.Get("/blog")).Body);
        Assert.Null(await site.Event("site.search", """{"q":"morgen"}"""));
        Assert.DoesNotContain("spaeter", (await site.Get("/api/sitemap")).Body);
        Assert.Contains("Geplant", (await site.Get("/admin/p/blog/posts")).Body);

        // A site opened as admin on the same file sees the post on its page and in the overview,
        // but content.item still answers null for it.
        var admin = await TestSite.StartAsync(admin: true, file: site.File);
        Assert.Equal(200, (await admin.Get("/blog/spaeter")).Status);
        Assert.Contains("/blog/spaeter", (await admin.Get("/blog")).Body);
        Assert.Null(await admin.Event("content.item", """{"source":"blog:spaeter"}"""));
    }

    [Fact]
    public async Task ParseSource_SplitsLocaleAtTheFirstUnderscore()
    {
        var ctx = (await TestSite.StartAsync()).Context();
        // Only the first underscore splits off a locale, so en_my_post gives en and my_post.
        Assert.Equal(("en", "my_post"), BlogUrls.ParseSource(ctx, "blog:en_my_post"));
        // Without an underscore the default de applies. A leading underscore does not split
        // either; it stays part of the slug.
        Assert.Equal(("de", "plain"), BlogUrls.ParseSource(ctx, "blog:plain"));
        Assert.Equal(("de", "_lead"), BlogUrls.ParseSource(ctx, "blog:_lead"));
        // An empty slug, another prefix or null answers null.
        Assert.Null(BlogUrls.ParseSource(ctx, "blog:"));
        Assert.Null(BlogUrls.ParseSource(ctx, "faq:1"));
        Assert.Null(BlogUrls.ParseSource(ctx, null));
    }

    [Fact]
    public void PublishedAtFrom_KeepsTheStoredTimeUnlessTheDayChanged()
    {
        var stored = new DateTime(2024, 3, 5, 14, 30, 0, DateTimeKind.Utc);
        // The same day as the stored time keeps the stored time. Blank or unreadable input keeps
        // it too.
        Assert.Equal(stored, BlogAdmin.PublishedAtFrom("2024-03-05", stored));
        Assert.Equal(stored, BlogAdmin.PublishedAtFrom(" ", stored));
        Assert.Equal(stored, BlogAdmin.PublishedAtFrom("not a date", stored));
        // A different day gives midnight of that day, marked UTC. The slash form is read month
        // first.
        var moved = BlogAdmin.PublishedAtFrom("2024-04-01", stored);
        Assert.Equal((new DateTime(2024, 4, 1), DateTimeKind.Utc), (moved, moved.Kind));
        Assert.Equal(new DateTime(2024, 4, 2), BlogAdmin.PublishedAtFrom("04/02/2024", stored));
    }
}
