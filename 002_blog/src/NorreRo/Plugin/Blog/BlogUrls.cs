/*
 * Builds locale-prefixed addresses and blog: source ids for posts, and reads such ids back. The
 * default locale gets neither a prefix nor a locale in the id. Host members that older hosts may
 * lack are called from small non-inlined methods inside try blocks. A MissingMethodException then
 * falls back to inline behaviour or an unchanged page.
 */
using System.Runtime.CompilerServices;

namespace NorreRo.Plugin.Blog;

/// <summary>Locale plumbing for blog URLs and source ids, with fallbacks for hosts that lack the newer members.</summary>
internal static class BlogUrls
{
    public static string Default(IPluginContext ctx) => ctx.Site.DefaultCulture;
    public static string Current(IPluginContext ctx) => string.IsNullOrEmpty(ctx.Locale) ? Default(ctx) : ctx.Locale;

    public static IReadOnlyList<string> Languages(IPluginContext ctx)
    {
        // An empty list and an InvalidOperationException both fall back to the default locale
        // alone.
        try { var l = ctx.Site.Locales; if (l.Count > 0) return l; } catch (InvalidOperationException) { /* no content locales: single-locale site */ }
        return [Default(ctx)];
    }

    /// <summary>
    /// The default locale always counts, even when it is absent from Languages.
    /// </summary>
    public static bool Publishes(IPluginContext ctx, string locale) =>
        locale == Default(ctx) || Languages(ctx).Contains(locale, StringComparer.OrdinalIgnoreCase);

    /// <summary>Prefix a non-default locale puts on a URL; hosts without the helper get the equivalent inline.</summary>
    public static string Prefix(IPluginContext ctx, string locale)
    {
        // The fallback gives an en post /en/blog/slug and a default-locale post /blog/slug.
        try { return PrefixOf(ctx.Site, locale); }
        catch (MissingMethodException) { return string.IsNullOrEmpty(locale) || locale == Default(ctx) ? "" : "/" + locale; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] // an inlined call would dodge the fallback above and fail at the caller, not here
    private static string PrefixOf(IPluginSite site, string locale) => site.LocalePrefix(locale);

    public static string Overview(IPluginContext ctx, string locale) => Prefix(ctx, locale) + "/blog";
    public static string Post(IPluginContext ctx, BlogPost p) => Prefix(ctx, p.Locale) + "/blog/" + p.Slug;

    /// <summary>Source ids say which translation: the default locale keeps <c>blog:{slug}</c>, others carry the
    /// locale as <c>blog:{locale}_{slug}</c>.</summary>
    public static string Source(IPluginContext ctx, BlogPost p) =>
        "blog:" + (p.Locale == Default(ctx) ? "" : p.Locale + "_") + p.Slug;

    public static (string Locale, string Slug)? ParseSource(IPluginContext ctx, string? source)
    {
        if (source is null || !source.StartsWith("blog:", StringComparison.Ordinal) || source.Length < 6) return null;
        var rest = source[5..];
        int us = rest.IndexOf('_');
        // The text splits at the first underscore: blog:en_my-post gives (en, my-post). An id with
        // no underscore, or one that starts with an underscore, maps to the default locale with
        // the rest as its slug.
        return us <= 0 ? (Default(ctx), rest) : (rest[..us], rest[(us + 1)..]);
    }

    /// <summary>Apply alternate links when the host supports them; pages stay correct (just not alternate-linked) on older hosts.</summary>
    public static PluginResult WithTranslations(PluginResult page, IReadOnlyList<KeyValuePair<string, string>> alternates)
    {
        // With no alternates, the host member is never reached.
        if (alternates.Count == 0) return page;
        try { return Alternates(page, alternates); }
        catch (MissingMethodException) { return page; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static PluginResult Alternates(PluginResult page, IReadOnlyList<KeyValuePair<string, string>> alternates) =>
        page.WithAlternates(alternates);
}
