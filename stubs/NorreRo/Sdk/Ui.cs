// Stand-in for the NorreRo plugin SDK, written for this project: the admin Ui builders and their
// node records, only those the blog plugin builds. The host renders the tree to HTML.
namespace NorreRo.Plugin;

public enum UiTone { Ok, Brand, Info, Success, Danger }
public enum UiButtonKind { Primary, Secondary, Danger }
public enum UiInputType { Text, Url, Date }

/// <summary>Every node may carry an element id.</summary>
public abstract record UiNode
{
    public string? Id { get; init; }
}

public sealed record UiText(string Text) : UiNode
{
    public bool Inline { get; init; }
    public bool Strong { get; init; }
}
public sealed record UiMuted(string Text) : UiNode;
/// <summary>HTML given as is.</summary>
public sealed record UiHtml(string Html) : UiNode;
public sealed record UiLink(string Href, string Text, bool Inline) : UiNode;
public sealed record UiBadge(string Text, UiTone Tone) : UiNode;
public sealed record UiChips(IReadOnlyList<string> Items) : UiNode;
public sealed record UiAlert(string Text, UiTone Tone) : UiNode;
/// <summary>A dashboard tile: label, big value, subtitle, link.</summary>
public sealed record UiStat(string Label, string Value, string? Sub, UiTone Tone, string? Href) : UiNode;

/// <summary>A link styled as a button, or with Href null a button that neither navigates nor
/// (with NoSubmit) submits; Opens names a dialog it opens; Data becomes data-* attributes.</summary>
public sealed record UiButton(string Label, string? Href, UiButtonKind Kind, string? Icon, bool Small) : UiNode
{
    public bool NoSubmit { get; init; }
    public bool NewTab { get; init; }
    public string? Opens { get; init; }
    public IReadOnlyDictionary<string, string>? Data { get; init; }
}
/// <summary>A button that posts action=Action and id=Value back to the page, after an optional confirm.</summary>
public sealed record UiAction(string Label, string Action, string Value, UiButtonKind Kind, string? Confirm, string? Icon) : UiNode;
public sealed record UiSubmit(string Label, string? Name, string? Value) : UiNode;

public abstract record UiContainer(IReadOnlyList<UiNode> Children) : UiNode;
public sealed record UiStack(IReadOnlyList<UiNode> Children) : UiContainer(Children);
public sealed record UiInline(IReadOnlyList<UiNode> Children) : UiContainer(Children);
public sealed record UiCard(IReadOnlyList<UiNode> Children) : UiContainer(Children);
public sealed record UiFormActions(IReadOnlyList<UiNode> Children) : UiContainer(Children);
/// <summary>A form that posts back to the page's own URL.</summary>
public sealed record UiForm(IReadOnlyList<UiNode> Children) : UiContainer(Children);
public sealed record UiDialog(string Title, IReadOnlyList<UiNode> Children) : UiContainer(Children);
public sealed record UiColumns(IReadOnlyList<UiNode> Main, IReadOnlyList<UiNode> Side) : UiNode;
public sealed record UiPageHead(string? Kicker, string Title, IReadOnlyList<UiNode> Actions) : UiNode;

/// <summary>A form field: posted under Name.</summary>
public abstract record UiField(string Name, string Label) : UiNode
{
    public string? Help { get; init; }
    public string? Placeholder { get; init; }
    public bool Required { get; init; }
}
public sealed record UiInput(string Name, string Label, string Value, UiInputType Type) : UiField(Name, Label);
public sealed record UiTextArea(string Name, string Label, string Value, int Rows) : UiField(Name, Label);
/// <summary>Rich HTML text; its editable element has the id "{Id}-editor".</summary>
public sealed record UiRichText(string Name, string Label, string Value) : UiField(Name, Label);
public sealed record UiOption(string Value, string Label);
public sealed record UiSelect(string Name, string Label, string Value, IReadOnlyList<UiOption> Options) : UiField(Name, Label);
public sealed record UiCheckbox(string Name, string Label, bool Checked) : UiField(Name, Label);
/// <summary>A list of media as JSON [{url, alt|name}].</summary>
public sealed record UiMediaList(string Name, string Label, string Json, bool WithTitle) : UiField(Name, Label);
public sealed record UiImage(string Name, string Label, string Value) : UiField(Name, Label);
public sealed record UiTags(string Name, string Label, string Value, IReadOnlyList<string> Pool) : UiField(Name, Label);
public sealed record UiHidden(string Name, string Value) : UiNode;

public sealed record UiColumn(string Header, bool CardTitle);
/// <summary>A table row; Search is the text the table's search matches, Tags what its filter matches.</summary>
public sealed record UiRow(string Search, IReadOnlyList<object> Cells)
{
    public string? Tags { get; init; }
}
public sealed record UiListFilter(string Label, IReadOnlyList<(string Value, string Label)> Options);
/// <summary>A searchable, paged table; Below follows it, Filter narrows rows by their Tags.</summary>
public sealed record UiTable(IReadOnlyList<UiColumn> Columns, IReadOnlyList<UiRow> Rows, string SearchPlaceholder,
    int PageSize, string Empty) : UiNode
{
    public IReadOnlyList<UiNode>? Below { get; init; }
    public UiListFilter? Filter { get; init; }
}

public static class Ui
{
    private static List<UiNode> Some(IEnumerable<UiNode?> nodes) => nodes.OfType<UiNode>().ToList();

    public static UiText Text(string text) => new(text);
    public static UiMuted Muted(string text) => new(text);
    public static UiHtml Html(string html) => new(html);
    public static UiLink Link(string href, string text, bool inline = false) => new(href, text, inline);
    public static UiBadge Badge(string text, UiTone tone) => new(text, tone);
    public static UiChips Chips(IEnumerable<string> items) => new(items.ToList());
    public static UiAlert Alert(string text, UiTone tone) => new(text, tone);
    public static UiStat Stat(string label, string value, string? sub, UiTone tone, string? href = null) => new(label, value, sub, tone, href);

    public static UiButton Button(string label, string? href, UiButtonKind kind = UiButtonKind.Secondary, string? icon = null, bool small = false) =>
        new(label, href, kind, icon, small);
    public static UiAction Action(string label, string action, string value, UiButtonKind kind = UiButtonKind.Secondary,
        string? confirm = null, string? icon = null) => new(label, action, value, kind, confirm, icon);
    public static UiSubmit Submit(string label, string? name = null, string? value = null) => new(label, name, value);

    public static UiStack Stack(params UiNode?[] children) => new(Some(children));
    public static UiInline Inline(params UiNode?[] children) => new(Some(children));
    public static UiCard Card(params UiNode?[] children) => new(Some(children));
    public static UiFormActions FormActions(params UiNode?[] children) => new(Some(children));
    public static UiColumns Columns(IEnumerable<UiNode?> main, IEnumerable<UiNode?> side) => new(Some(main), Some(side));
    public static UiDialog Dialog(string id, string title, params UiNode?[] children) => new(title, Some(children)) { Id = id };
    public static UiPageHead PageHead(string? kicker, string title, params UiNode?[] actions) => new(kicker, title, Some(actions));

    public static UiInput Input(string name, string label, string value, UiInputType type = UiInputType.Text) => new(name, label, value, type);
    public static UiTextArea TextArea(string name, string label, string value, int rows = 4) => new(name, label, value, rows);
    public static UiRichText RichText(string name, string label, string value) => new(name, label, value);
    public static UiOption Option(string value, string label) => new(value, label);
    public static UiSelect Select(string name, string label, string value, params UiOption[] options) => new(name, label, value, options);
    public static UiCheckbox Checkbox(string name, string label, bool isChecked) => new(name, label, isChecked);
    public static UiMediaList MediaList(string name, string label, string json, bool withTitle = false) => new(name, label, json, withTitle);
    public static UiImage Image(string name, string label, string value) => new(name, label, value);
    public static UiTags Tags(string name, string label, string value, IEnumerable<string> pool) => new(name, label, value, pool.ToList());
    public static UiHidden Hidden(string name, string value) => new(name, value);

    public static UiColumn Column(string header, bool cardTitle = false) => new(header, cardTitle);
    public static UiRow RowFor(string search, params object[] cells) => new(search, cells);
    public static UiListFilter ListFilter(string label, params (string Value, string Label)[] options) => new(label, options);
    public static UiTable Table(IEnumerable<UiColumn> columns, IEnumerable<UiRow> rows, string searchPlaceholder, int pageSize, string empty) =>
        new(columns.ToList(), rows.ToList(), searchPlaceholder, pageSize, empty);
}
