/*
 * Turns post fields into display and search text and vets values operators type in. Search runs in
 * three steps. Terms reduces a query to lowercase keywords, so "Wie züchte ich Pilze?" gives
 * züchte and pilze. Score ranks a post by those keywords against its lowercased title and text.
 * ExcerptOf then cuts a passage around the earliest hit. The link and list cleaners admit only
 * http(s) or site-relative addresses.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Blog;

/// <summary>Text helpers for dates, tags, search and sanitising.</summary>
internal static class BlogText
{
    private const int Excerpt = 900; // ~150 words
    private static readonly string[] MonthsDe = ["Januar", "Februar", "März", "April", "Mai", "Juni",
        "Juli", "August", "September", "Oktober", "November", "Dezember"];
    private static readonly string[] MonthsEn = ["January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"];
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "der","die","das","den","dem","des","ein","eine","einen","einem","einer","und","oder","aber","mit","für","von","vom",
        "zum","zur","auf","aus","bei","bis","ist","sind","war","wie","was","wer","wann","wo","warum","welche","welcher",
        "welches","kann","können","ich","du","sie","wir","ihr","mir","mich","mein","meine","dein","ihre","ihren","es","nicht",
        "auch","noch","nur","gibt","habe","hat","haben","wird","werden","bitte","danke","hallo","the","and","for","you","your",
        "what","how","are","can","with","this","that","does","is","an","in","im","am","um","so","da","als","wenn","dass","man",
        "mal","gerne","eure","euer","euch","uns","unser","unsere"
    };

    /// <summary>
    /// Null gives no tags, and blanks between commas are dropped, so " a,, b " gives a and b.
    /// </summary>
    public static IEnumerable<string> SplitTags(string? csv) =>
        (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Tags that differ only in case collapse to the first spelling, so "Pilze, pilze" becomes
    /// "Pilze".
    /// </summary>
    public static string NormalizeTags(string? input) =>
        string.Join(", ", SplitTags(input).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>Human date per locale; language of the prose itself is the author's business, not ours.</summary>
    public static string LongDate(DateTime d, string locale) => (locale ?? "de") switch
    {
        "de" => $"{d.Day:00}. {MonthsDe[d.Month - 1]} {d.Year}",
        "en" => $"{d.Day} {MonthsEn[d.Month - 1]} {d.Year}",
        _ => $"{d.Day:00}.{d.Month:00}.{d.Year}"
    };

    /// <summary>
    /// Words a search box throws in shouldn't need grammar to match: whatever marks the question isn't in the answer.
    /// Lowercased words of at least three letters or digits, minus stop words, at most twelve.
    /// </summary>
    public static IReadOnlyList<string> Terms(string query) => Regex.Matches((query ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]{3,}")
        .Select(m => m.Value).Where(w => !Stop.Contains(w)).Distinct().Take(12).ToList();

    /// <summary>
    /// Score = which terms matched at all (a title hit weighs more, so "Pilzzucht" outranks a body that mentions it once) times
    /// how often they come up (capped, so a word spammed fifty times can't beat a real article). A post matching no term scores 0.
    /// </summary>
    /// <remarks>Every term is expected already lowercased, as are the title and text.</remarks>
    public static double Score(string titleLower, string textLower, IReadOnlyList<string> terms)
    {
        double s = 0; int matched = 0;
        foreach (var t in terms)
        {
            bool inTitle = titleLower.Contains(t, StringComparison.Ordinal);
            // Body hits stop counting at six, so one term adds at most 4 + 6 = 10 to s.
            int occurrences = Count(textLower, t, 6);
            if (inTitle || occurrences > 0) matched++;
            s += (inTitle ? 4 : 0) + occurrences;
        }
        // The coverage factor runs from just above 1 to 2. With pilz in the title and twice in the
        // text, and zucht absent: s = 6, matched = 1, score 6 × 1.5 = 9. An empty term list leaves
        // matched at 0, so the division never runs.
        return matched == 0 ? 0 : s * (1 + (double)matched / terms.Count);
    }

    private static int Count(string text, string term, int cap)
    {
        int n = 0, at = 0;
        // The search resumes after each hit, so matches never overlap: "aaaa" holds "aa" twice.
        while (n < cap && (at = text.IndexOf(term, at, StringComparison.Ordinal)) >= 0) { n++; at += term.Length; }
        return n;
    }

    /// <summary>A slice that shows <em>why</em> the post answered, started where a question word lies rather than at 0.</summary>
    public static string ExcerptOf(string text, IReadOnlyList<string> terms)
    {
        if (text.Length <= Excerpt) return text;
        var lower = text.ToLowerInvariant();
        // With no hit at all, the slice starts at 0, like a plain lead.
        int first = terms.Select(t => lower.IndexOf(t, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        // Example with 2000 characters and the first hit at 1000: start 700, end 1600, ellipses on
        // both sides. A hit at 100 gives start 0 and a trailing ellipsis only.
        int start = Math.Max(0, first - 300), end = Math.Min(text.Length, start + Excerpt);
        return (start > 0 ? "… " : "") + text[start..end].Trim() + (end < text.Length ? " …" : "");
    }

    /// <summary>
    /// Script and style blocks go with their contents. Other tags become spaces so neighbouring
    /// words stay apart, and entities are decoded last.
    /// </summary>
    public static string Plain(string html) => WebUtility.HtmlDecode(
        Regex.Replace(Regex.Replace(html ?? "", @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline), "<[^>]+>", " "));

    /// <summary>
    /// A homepage or portfolio address, or <c>null</c> when there isn't one worth storing. Operators type these without thinking,
    /// so a bare host gets <c>https://</c> put in front of it and anything that still isn't a web address is refused outright:
    /// this value is printed on the public site, and a <c>javascript:</c> or <c>data:</c> link in a profile would be an XSS.
    /// </summary>
    public static string? NormalizeUrl(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0 || s.Length > 2000) return null;
        if (!s.Contains("://")) s = "https://" + s;
        // A host without a dot, such as localhost, is refused. The parsed Uri's text for
        // example.org ends in a slash.
        return Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http") && u.Host.Contains('.')
            ? u.ToString() : null;
    }

    /// <summary>
    /// Every whitespace run, line breaks included, collapses to one space.
    /// </summary>
    public static string PlainLine(string? s) => Regex.Replace(Plain(s ?? ""), @"\s+", " ").Trim();

    /// <summary>
    /// A single leading slash passes but // does not; &amp;&amp; binds tighter than ||. A quote,
    /// angle bracket or backslash anywhere refuses the value.
    /// </summary>
    public static bool IsSafeUrl(string? u) => !string.IsNullOrWhiteSpace(u)
        && (u.StartsWith('/') && !u.StartsWith("//") || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        && u.IndexOfAny(['"', '\'', '<', '>', '\\']) < 0;

    /// <summary>Gallery images arrive as operator-typed JSON; keep only safe <c>url</c> + <c>alt</c> pairs.</summary>
    public static string CleanGallery(string? json) => CleanList(json, "alt");

    /// <summary>Downloads arrive as operator-typed JSON; keep only safe <c>url</c> + <c>name</c> pairs.</summary>
    public static string CleanAttachments(string? json) => CleanList(json, "name");

    /// <summary>Keep only safe <c>url</c> + the given text field pairs, in order — gallery images and downloads alike.</summary>
    private static string CleanList(string? json, string labelField)
    {
        var items = new JsonArray();
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
            // A root that is an object or a scalar yields an empty list rather than an error.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return "[]";
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-string url becomes empty and is refused; the label below stays
                // untrimmed.
                var url = e.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? (u.GetString() ?? "").Trim() : "";
                if (!IsSafeUrl(url)) continue;
                var label = e.TryGetProperty(labelField, out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() ?? "" : "";
                // Only these two fields are copied, so other properties are dropped.
                items.Add(new JsonObject { ["url"] = url, [labelField] = label });
            }
        }
        catch (JsonException) { /* malformed input → empty list */ }
        return items.ToJsonString();
    }
}
