// Stand-in for the NorreRo content host, written for this project: renders admin Ui trees to
// plain HTML forms that post back, and wraps pages in plain public and admin layouts.
using System.Globalization;
using System.Text;
using NorreRo.Plugin;

namespace NorreRo.Host;

/// <summary>Ui tree → HTML. Ids and names as given; data-* and HTML from the plugin as is; a
/// RichText is a contenteditable div "{Id}-editor" synced into a hidden input (name, Id) on submit.
/// Tables search, filter and page on the server through ?q=, ?filter= and ?page=.</summary>
public static class UiRenderer
{
    /// <summary>Escapes the five HTML-significant characters and leaves letters such as ü as they are.</summary>
    public static string E(string? s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");
    private static string A(string name, string? value) => value is null ? "" : $" {name}=\"{E(value)}\"";
    private static string Tone(UiTone t) => "tone-" + t.ToString().ToLowerInvariant();
    private static string Btn(UiButtonKind k, bool small = false) => $"btn btn-{k.ToString().ToLowerInvariant()}{(small ? " btn-sm" : "")}";
    private static string Icon(string? icon) => icon is null ? "" : $"<i class=\"ti {E(icon)}\"></i> ";

    public static string Render(UiNode node, RequestData req)
    {
        var sb = new StringBuilder();
        Node(sb, node, req);
        return sb.ToString();
    }

    private static void All(StringBuilder sb, IEnumerable<UiNode> nodes, RequestData req)
    {
        foreach (var n in nodes) Node(sb, n, req);
    }

    private static void Node(StringBuilder sb, UiNode n, RequestData req)
    {
        var id = A("id", n.Id);
        switch (n)
        {
            case UiHtml h: sb.Append(h.Html); break;
            case UiText t:
                var inner = t.Strong ? $"<strong{(t.Inline ? id : "")}>{E(t.Text)}</strong>" : E(t.Text);
                sb.Append(t.Inline ? (t.Strong ? inner : $"<span{id}>{inner}</span>") : $"<p{id}>{inner}</p>");
                break;
            case UiMuted m: sb.Append($"<p class=\"muted\"{id}>{E(m.Text)}</p>"); break;
            case UiLink l: sb.Append(l.Inline ? "" : "<p>").Append($"<a href=\"{E(l.Href)}\"{id}>{E(l.Text)}</a>").Append(l.Inline ? "" : "</p>"); break;
            case UiBadge b: sb.Append($"<span class=\"badge {Tone(b.Tone)}\"{id}>{E(b.Text)}</span>"); break;
            case UiChips c: sb.Append("<span class=\"chips\">").AppendJoin("", c.Items.Select(i => $"<span class=\"chip\">{E(i)}</span>")).Append("</span>"); break;
            case UiAlert a: sb.Append($"<div class=\"alert {Tone(a.Tone)}\" role=\"alert\"{id}>{E(a.Text)}</div>"); break;
            case UiStat s:
                sb.Append($"<a class=\"tile {Tone(s.Tone)}\"{A("href", s.Href)}{id}><span class=\"tile-label\">{E(s.Label)}</span>" +
                    $"<strong class=\"tile-value\">{E(s.Value)}</strong><span class=\"tile-sub\">{E(s.Sub)}</span></a>");
                break;
            case UiButton b:
                var attrs = id + A("data-opens", b.Opens) + string.Concat((b.Data ?? new Dictionary<string, string>()).Select(d => A("data-" + d.Key, d.Value)));
                var label = Icon(b.Icon) + E(b.Label);
                sb.Append(b.Href is not null
                    ? $"<a class=\"{Btn(b.Kind, b.Small)}\" href=\"{E(b.Href)}\"{(b.NewTab ? " target=\"_blank\" rel=\"noopener\"" : "")}{attrs}>{label}</a>"
                    : $"<button type=\"{(b.NoSubmit || b.Opens is not null ? "button" : "submit")}\" class=\"{Btn(b.Kind, b.Small)}\"{attrs}>{label}</button>");
                break;
            case UiAction a:
                sb.Append($"<form method=\"post\" class=\"inline-form\"{A("data-confirm", a.Confirm)}{id}>" +
                    $"<input type=\"hidden\" name=\"action\" value=\"{E(a.Action)}\"><input type=\"hidden\" name=\"id\" value=\"{E(a.Value)}\">" +
                    $"<button type=\"submit\" class=\"{Btn(a.Kind, true)}\">{Icon(a.Icon)}{E(a.Label)}</button></form>");
                break;
            case UiSubmit s: sb.Append($"<button type=\"submit\" class=\"{Btn(UiButtonKind.Primary)}\"{A("name", s.Name)}{A("value", s.Value)}{id}>{E(s.Label)}</button>"); break;
            case UiHidden h: sb.Append($"<input type=\"hidden\" name=\"{E(h.Name)}\" value=\"{E(h.Value)}\"{id}>"); break;
            case UiDialog d:
                sb.Append($"<dialog{id} class=\"dialog\"><form method=\"dialog\" class=\"dialog-close\"><button class=\"btn btn-sm\" aria-label=\"close\">×</button></form><h3>{E(d.Title)}</h3>");
                All(sb, d.Children, req);
                sb.Append("</dialog>");
                break;
            case UiForm f: sb.Append($"<form method=\"post\"{id}>"); All(sb, f.Children, req); sb.Append("</form>"); break;
            case UiContainer c:
                var cls = c switch { UiInline => "inline", UiCard => "card", UiFormActions => "form-actions", _ => "stack" };
                sb.Append($"<div class=\"{cls}\"{id}>");
                All(sb, c.Children, req);
                sb.Append("</div>");
                break;
            case UiColumns c:
                sb.Append($"<div class=\"columns\"{id}><div class=\"col-main\">");
                All(sb, c.Main, req);
                sb.Append("</div><div class=\"col-side\">");
                All(sb, c.Side, req);
                sb.Append("</div></div>");
                break;
            case UiPageHead p:
                sb.Append($"<header class=\"page-head\"{id}>").Append(p.Kicker is null ? "" : $"<p class=\"kicker\">{E(p.Kicker)}</p>")
                    .Append($"<h1>{E(p.Title)}</h1><div class=\"inline\">");
                All(sb, p.Actions, req);
                sb.Append("</div></header>");
                break;
            case UiField f: Field(sb, f); break;
            case UiTable t: Table(sb, t, req); break;
            default: throw new NotSupportedException(n.GetType().Name);
        }
    }

    private static void Field(StringBuilder sb, UiField f)
    {
        var fid = f.Id ?? "f-" + f.Name;
        var common = $" name=\"{E(f.Name)}\" id=\"{E(fid)}\"{A("placeholder", f.Placeholder)}{(f.Required ? " required" : "")}";
        if (f is UiCheckbox cb)
        {
            sb.Append($"<div class=\"field\"><label class=\"check\"><input type=\"checkbox\" value=\"1\"{common}{(cb.Checked ? " checked" : "")}> {E(f.Label)}</label>");
        }
        else
        {
            var labelFor = f is UiRichText ? fid + "-editor" : fid;
            sb.Append($"<div class=\"field\"><label for=\"{E(labelFor)}\">{E(f.Label)}</label>");
            sb.Append(f switch
            {
                UiInput i => $"<input type=\"{i.Type.ToString().ToLowerInvariant()}\" value=\"{E(i.Value)}\"{common}>",
                UiTextArea t => $"<textarea rows=\"{t.Rows}\"{common}>{E(t.Value)}</textarea>",
                UiRichText r => $"<div class=\"richtext\" id=\"{E(fid)}-editor\" contenteditable=\"true\" data-sync=\"{E(fid)}\">{r.Value}</div>" +
                    $"<input type=\"hidden\" name=\"{E(f.Name)}\" id=\"{E(fid)}\" value=\"{E(r.Value)}\">",
                UiSelect s => $"<select{common}>" + string.Concat(s.Options.Select(o =>
                    $"<option value=\"{E(o.Value)}\"{(o.Value == s.Value ? " selected" : "")}>{E(o.Label)}</option>")) + "</select>",
                UiMediaList m => $"<textarea rows=\"3\" class=\"media-list\" data-media=\"{(m.WithTitle ? "name" : "alt")}\"{common}>{E(m.Json)}</textarea>" +
                    $"<small class=\"help\">JSON: [{{\"url\": \"/uploads/…\", \"{(m.WithTitle ? "name" : "alt")}\": \"…\"}}]</small>",
                UiImage i => $"<input type=\"text\" value=\"{E(i.Value)}\"{common}>" + (i.Value.Length > 0 ? $"<img class=\"preview\" src=\"{E(i.Value)}\" alt=\"\">" : ""),
                UiTags t => $"<input type=\"text\" value=\"{E(t.Value)}\" list=\"{E(fid)}-pool\"{common}><datalist id=\"{E(fid)}-pool\">" +
                    string.Concat(t.Pool.Select(p => $"<option value=\"{E(p)}\">")) + "</datalist>",
                _ => throw new NotSupportedException(f.GetType().Name),
            });
        }
        sb.Append(f.Help is null ? "" : $"<small class=\"help\">{E(f.Help)}</small>").Append("</div>");
    }

    private static void Table(StringBuilder sb, UiTable t, RequestData req)
    {
        string q = req.Q("q").Trim(), filter = req.Q("filter");
        var rows = t.Rows.Where(r => q.Length == 0 || r.Search.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(r => filter.Length == 0 || r.Tags == filter).ToList();
        int size = Math.Max(1, t.PageSize), pages = Math.Max(1, (rows.Count + size - 1) / size);
        int page = Math.Clamp(int.TryParse(req.Q("page"), out var p) ? p : 1, 1, pages);

        sb.Append($"<form method=\"get\" class=\"table-tools\"><input type=\"search\" name=\"q\" value=\"{E(q)}\" placeholder=\"{E(t.SearchPlaceholder)}\">");
        if (t.Filter is { } f)
            sb.Append($"<select name=\"filter\" aria-label=\"{E(f.Label)}\" onchange=\"this.form.submit()\">")
                .AppendJoin("", f.Options.Select(o => $"<option value=\"{E(o.Value)}\"{(o.Value == filter ? " selected" : "")}>{E(o.Label)}</option>"))
                .Append("</select>");
        sb.Append("<button type=\"submit\" class=\"btn btn-sm\">↵</button></form>");
        if (rows.Count == 0) sb.Append($"<p class=\"muted\">{E(t.Empty)}</p>");
        else
        {
            sb.Append("<table class=\"table\"><thead><tr>").AppendJoin("", t.Columns.Select(c => $"<th>{E(c.Header)}</th>")).Append("</tr></thead><tbody>");
            foreach (var r in rows.Skip((page - 1) * size).Take(size))
            {
                sb.Append($"<tr{A("data-tags", r.Tags)}>");
                foreach (var cell in r.Cells)
                {
                    sb.Append("<td>");
                    if (cell is UiNode node) Node(sb, node, req); else sb.Append(E(Convert.ToString(cell, CultureInfo.InvariantCulture)));
                    sb.Append("</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
        }
        if (pages > 1)
        {
            sb.Append("<nav class=\"pager\">");
            for (int i = 1; i <= pages; i++)
                sb.Append(i == page ? $"<strong>{i}</strong> " : $"<a href=\"?q={Uri.EscapeDataString(q)}&amp;filter={Uri.EscapeDataString(filter)}&amp;page={i}\">{i}</a> ");
            sb.Append("</nav>");
        }
        All(sb, t.Below ?? [], req);
    }
}

/// <summary>The plain layouts around pages.</summary>
public static class HtmlPages
{
    private static string E(string? s) => UiRenderer.E(s);

    private const string PublicStyle = "<style>:root{--accent:#a4512a;--ink:#2b2520;--bg-alt:#f5f0e8}body{margin:0;font-family:system-ui,sans-serif}" +
        ".container{max-width:1100px;margin:0 auto;padding:0 20px}.section{padding:40px 0}.gallery-grid{display:grid;gap:10px}.gallery-grid img{width:100%}</style>";

    /// <summary>The plugin's HTML with title, description, meta (og:/article: as property) and hreflang links.</summary>
    public static string Public(PluginHost host, string locale, PluginResult r)
    {
        var origin = host.Settings.Origin.TrimEnd('/');
        var head = new StringBuilder($"<title>{E(r.Title)}</title>");
        if (!string.IsNullOrWhiteSpace(r.Description)) head.Append($"<meta name=\"description\" content=\"{E(r.Description)}\">");
        foreach (var (k, v) in r.Meta)
            head.Append($"<meta {(k.StartsWith("og:") || k.StartsWith("article:") ? "property" : "name")}=\"{E(k)}\" content=\"{E(v)}\">");
        foreach (var (l, url) in r.Alternates)
            head.Append($"<link rel=\"alternate\" hreflang=\"{E(l)}\" href=\"{E(origin + url)}\">");
        return $"<!doctype html><html lang=\"{E(locale)}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            $"{head}{PublicStyle}</head><body><main>{r.Html}</main></body></html>";
    }

    private const string AdminStyle = "<style>body{margin:0;font-family:system-ui,sans-serif;background:#f6f6f4}nav.top{background:#222;padding:10px 20px}" +
        "nav.top a{color:#fff;margin-right:16px}main{padding:20px}.card,.tile{display:block;background:#fff;border:1px solid #ddd;padding:12px;margin:0 0 12px}" +
        ".columns{display:grid;grid-template-columns:2fr 1fr;gap:16px}.field{margin-bottom:10px}.field label{display:block;font-weight:600}" +
        ".field input:not([type=checkbox]),.field textarea,.field select{width:100%;box-sizing:border-box}.richtext{min-height:160px;border:1px solid #aaa;background:#fff}" +
        ".help,.muted{color:#777}.inline{display:flex;gap:8px;align-items:center}.inline-form{display:inline}.tile-value{display:block;font-size:28px}" +
        ".table{width:100%;background:#fff}.table td{border-bottom:1px solid #ddd}.tone-danger{background:#fdd}.flash{background:#dfd}</style>";

    // Opens dialogs named by data-opens, asks data-confirm before a post, copies rich text into its field.
    private const string AdminScript = "<script>document.addEventListener('click',function(e){var o=e.target.closest('[data-opens]');" +
        "if(!o)return;var d=document.getElementById(o.dataset.opens);if(d&&!d.open){e.preventDefault();d.showModal();}});" +
        "document.addEventListener('submit',function(e){var f=e.target,c=f.dataset.confirm;if(c&&!confirm(c)){e.preventDefault();return;}" +
        "f.querySelectorAll('[data-sync]').forEach(function(x){var h=document.getElementById(x.dataset.sync);if(h)h.value=x.innerHTML;});},true);</script>";

    public static string Admin(PluginHost host, string title, string body, string? flash)
    {
        var loc = host.Settings.Culture;
        var nav = new StringBuilder($"<a href=\"/admin\">{(loc == "de" ? "Übersicht" : "Dashboard")}</a>");
        foreach (var s in host.Registry.Sections)
            foreach (var p in s.Pages.Where(p => p.TitleKey is not null))
                nav.Append($"<a href=\"/admin/p/{host.PluginId}/{E(p.Path)}\">{E(host.T(loc, s.TitleKey, []))}: {E(host.T(loc, p.TitleKey!, []))}</a>");
        return $"<!doctype html><html lang=\"{E(loc)}\"><head><meta charset=\"utf-8\"><title>{E(title)} · Admin</title>{AdminStyle}</head>" +
            $"<body><nav class=\"top\">{nav}</nav><main>{(flash is null ? "" : $"<p class=\"flash\" role=\"status\">{E(flash)}</p>")}{body}</main>{AdminScript}</body></html>";
    }

    /// <summary>The dashboard: the plugin's tiles and its recently edited items.</summary>
    public static string Dashboard(PluginHost host, List<UiNode> tiles, List<RecentItem> recent, RequestData req, string? flash)
    {
        bool de = host.Settings.Culture == "de";
        var sb = new StringBuilder($"<h1>{(de ? "Übersicht" : "Dashboard")}</h1><div class=\"tiles\">");
        foreach (var t in tiles) sb.Append(UiRenderer.Render(t, req));
        sb.Append($"</div><h2>{(de ? "Zuletzt bearbeitet" : "Recently edited")}</h2><ul class=\"recent\">");
        foreach (var r in recent.OrderByDescending(r => r.UpdatedAt))
            sb.Append($"<li><i class=\"ti {E(r.Icon)}\"></i> <a href=\"{E(r.Url)}\">{E(r.Title)}</a>")
                .Append(r.Published ? "" : $" <span class=\"badge\">{(de ? "Entwurf" : "Draft")}</span>")
                .Append($" <time datetime=\"{r.UpdatedAt:o}\">{r.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)}</time></li>");
        return Admin(host, de ? "Übersicht" : "Dashboard", sb.Append("</ul>").ToString(), flash);
    }
}
