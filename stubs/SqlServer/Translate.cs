// A stand-in for SQL Server, written for this project (SQL Server itself can't be had here).
// Translate.cs: cuts a T-SQL batch into statements and rewrites the T-SQL this project sends into
// SQLite: [brackets], dbo., N'..', TOP n, GETDATE(), NEWID(), ISNULL, LEN, SCOPE_IDENTITY(),
// string '+', IDENTITY(1,1), (max), COLLATE, CLUSTERED, ON [PRIMARY], WITH (index options).
using System.Text;

class Tok
{
    public string Pre = "", Text = "";   // Pre: the whitespace before the token
    public char Kind;                    // w word, q quoted name, s string, n number, v @variable, p punctuation
    public string Up => Kind == 'w' ? Text.ToUpperInvariant() : "";
    public bool Is(string word) => Kind == 'w' && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsP(string p) => Kind == 'p' && Text == p;
    public bool IsName(string n) => (Kind == 'w' || Kind == 'q') && Text.Equals(n, StringComparison.OrdinalIgnoreCase);
}

static class TSql
{
    public static List<Tok> Tokens(string s)
    {
        var list = new List<Tok>();
        var pre = new StringBuilder();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i], d = i + 1 < n ? s[i + 1] : '\0';
            if (char.IsWhiteSpace(c)) { pre.Append(c); i++; continue; }
            if (c == '-' && d == '-') { while (i < n && s[i] != '\n') i++; pre.Append(' '); continue; }
            if (c == '/' && d == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; pre.Append(' '); continue; }
            var t = new Tok { Pre = pre.ToString() };
            pre.Clear();
            if ((c == 'N' || c == 'n') && d == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                for (i++; i < n; i++)
                {
                    if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i++; } else break; }
                    else sb.Append(s[i]);
                }
                i++;
                t.Kind = c == '\'' ? 's' : 'q'; t.Text = sb.ToString();
            }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                int st = i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                t.Kind = c == '@' ? 'v' : 'w'; t.Text = s[st..i];
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(d)))
            {
                int st = i;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                t.Kind = 'n'; t.Text = s[st..i];
            }
            else
            {
                string two = s.Substring(i, Math.Min(2, n - i));
                t.Kind = 'p'; t.Text = two is "<>" or "!=" or ">=" or "<=" or "||" ? two : c.ToString();
                i += t.Text.Length;
            }
            list.Add(t);
        }
        return list;
    }

    static readonly HashSet<string> Starters = new() { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "USE", "BACKUP",
        "CREATE", "ALTER", "DROP", "WITH", "EXEC", "EXECUTE", "PRINT", "IF", "TRUNCATE", "GO" };

    // Statements end at ';' or where a new one plainly begins (T-SQL needs no separator).
    public static List<List<Tok>> Split(string batch)
    {
        var t = Tokens(batch);
        var all = new List<List<Tok>>();
        var cur = new List<Tok>();
        string head = null;
        int depth = 0;
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsP(";") && depth == 0) { if (cur.Count > 0) all.Add(cur); cur = new(); head = null; continue; }
            if (k.IsP("(")) depth++;
            if (k.IsP(")")) depth--;
            if (depth == 0 && Starters.Contains(k.Up))
            {
                string key = k.Up, prev = cur.Count > 0 ? cur[^1].Up : "";
                bool cte = key == "WITH" && i + 3 < t.Count && t[i + 2].Is("AS") && t[i + 3].IsP("(");
                if (head == null) head = key;
                else if (head == "IF") head = key;                          // IF cond <statement>
                else if (!(prev == "ON" && key is "UPDATE" or "DELETE" || prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT"
                    || key == "WITH" && (!cte || head == "CREATE")
                    || head == "ALTER" && key is "DROP" or "SET"
                    || head == "UPDATE" && key == "SET"
                    || head == "INSERT" && key == "SELECT"
                    || head == "CREATE" && key == "SELECT"
                    || head == "WITH" && key is "SELECT" or "INSERT" or "UPDATE" or "DELETE"))
                {
                    all.Add(cur); cur = new(); head = key;
                }
            }
            cur.Add(k);
        }
        if (cur.Count > 0) all.Add(cur);
        return all;
    }

    static readonly HashSet<string> TypeNames = new(StringComparer.OrdinalIgnoreCase) { "int", "bigint", "smallint", "tinyint",
        "bit", "datetime", "datetime2", "smalldatetime", "date", "time", "nvarchar", "varchar", "nchar", "char", "ntext", "text",
        "uniqueidentifier", "float", "real", "decimal", "numeric", "money", "smallmoney", "image", "varbinary", "binary", "xml" };
    static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase) { "nvarchar", "varchar", "nchar", "char", "ntext", "text" };

    static int Match(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].IsP("(")) depth++;
            if (t[i].IsP(")") && --depth == 0) return i;
        }
        return t.Count - 1;
    }

    static Tok Word(string text, string pre = " ") => new Tok { Kind = 'w', Text = text, Pre = pre };

    // Index of the ',' or ')' that ends the list element starting at i (or t.Count).
    public static int End(List<Tok> t, int i)
    {
        for (int depth = 0; i < t.Count; i++)
        {
            if (t[i].IsP("(")) depth++;
            else if (t[i].IsP(")") && depth-- == 0 || t[i].IsP(",") && depth == 0) break;
        }
        return i;
    }

    // IDENTITY(1,1) becomes INTEGER PRIMARY KEY AUTOINCREMENT; a separate table PRIMARY KEY for it goes.
    static void Identity(List<Tok> t)
    {
        int i = t.FindIndex(k => k.Is("IDENTITY"));
        if (i < 2) return;
        int end = i + 1 < t.Count && t[i + 1].IsP("(") ? Match(t, i + 1) : i;
        if (t[i - 1].Text.Contains("int", StringComparison.OrdinalIgnoreCase)) t[i - 1] = Word("INTEGER", t[i - 1].Pre);
        int pk = t.FindIndex(end + 1, End(t, end + 1) - end - 1, k => k.Is("KEY"));
        if (pk >= 0) t.Insert(pk + 1, Word("AUTOINCREMENT"));
        t.RemoveRange(i, end - i + 1);
        if (pk >= 0) return;
        t.InsertRange(i, new[] { Word("PRIMARY"), Word("KEY"), Word("AUTOINCREMENT") });
        for (int k = 0; k < t.Count; k++)                                   // ", [CONSTRAINT x] PRIMARY KEY (...)"
        {
            int s = k + 1 < t.Count && t[k + 1].Is("CONSTRAINT") ? k + 3 : k + 1;
            if (t[k].IsP(",") && s + 1 < t.Count && t[s].Is("PRIMARY") && t[s + 1].Is("KEY")) { t.RemoveRange(k, End(t, s) - k); return; }
        }
    }

    // Rewrites one statement for SQLite.
    public static string ToSqlite(List<Tok> stmt)
    {
        var t = new List<Tok>(stmt);
        bool create = t.Count > 0 && (t[0].Is("CREATE") || t[0].Is("ALTER"));
        if (create) Identity(t);
        var sb = new StringBuilder();
        var limits = new Dictionary<int, string>();
        int depth = 0;
        Tok At(int j) => j >= 0 && j < t.Count ? t[j] : new Tok();
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            string u = k.Up, outText;
            if (k.IsName("dbo") && At(i + 1).IsP(".")) { sb.Append(k.Pre); i++; continue; }
            // TOP 10 PERCENT loses its PERCENT here and becomes LIMIT 10, so it returns ten rows.
            // SQL Server instead returns ten percent of the rows.
            if (u is "CLUSTERED" or "NONCLUSTERED" || u == "PERCENT" && At(i - 1).Kind == 'n') { sb.Append(k.Pre); continue; }
            // COLLATE and the collation name after it are dropped, so an explicit collation has no
            // effect here. SQL Server applies it.
            if (u is "COLLATE" or "TEXTIMAGE_ON" || create && u == "ON" && At(i + 1).IsName("PRIMARY") && !At(i + 2).Is("KEY"))
            { sb.Append(k.Pre); i++; continue; }
            if (create && u == "WITH" && At(i + 1).IsP("(")) { sb.Append(k.Pre); i = Match(t, i + 1); continue; }
            if (k.IsP("(") && At(i + 1).Is("max") && At(i + 2).IsP(")")) { i += 2; continue; }
            bool call = At(i + 1).IsP("(") && At(i + 2).IsP(")");
            if (k.IsP("(")) depth++;
            if (k.IsP(")"))
            {
                if (limits.Remove(depth, out var lim)) sb.Append(" LIMIT " + lim);
                depth--;
            }
            if (u == "SELECT")
            {
                int j = At(i + 1).Is("DISTINCT") ? i + 2 : i + 1;
                if (At(j).Is("TOP"))
                {
                    bool paren = At(j + 1).IsP("(");
                    limits[depth] = At(paren ? j + 2 : j + 1).Text;
                    sb.Append(k.Pre).Append(k.Text);
                    if (j > i + 1) sb.Append(t[i + 1].Pre).Append(t[i + 1].Text);
                    i = paren ? j + 3 : j + 1;
                    continue;
                }
            }
            // The SQLite datetime text keeps whole seconds only, while SQL Server's GETDATE keeps
            // fractions of a second. In the rewrites below, LEN also becomes LENGTH, which counts
            // trailing spaces that SQL Server's LEN leaves out.
            if (call && u is "GETDATE" or "SYSDATETIME") { outText = "(datetime('now','localtime'))"; i += 2; }
            else if (call && u is "GETUTCDATE" or "SYSUTCDATETIME") { outText = "(datetime('now'))"; i += 2; }
            else if (call && u == "NEWID") { outText = "(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6)))"; i += 2; }
            else if (call && u == "SCOPE_IDENTITY" || k.Kind == 'v' && k.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) { outText = "last_insert_rowid()"; i += k.Kind == 'v' ? 0 : 2; }
            else if (u == "ISNULL" && At(i + 1).IsP("(")) outText = "IFNULL";
            else if (u == "LEN" && At(i + 1).IsP("(")) outText = "LENGTH";
            else if (k.IsP("+") && (At(i - 1).Kind == 's' || At(i + 1).Kind == 's')) outText = "||";
            else if (k.Kind == 's') outText = "'" + k.Text.Replace("'", "''") + "'";
            else if (k.Kind == 'q') outText = TypeNames.Contains(k.Text) ? k.Text : "\"" + k.Text.Replace("\"", "\"\"") + "\"";
            else outText = k.Text;
            sb.Append(k.Pre).Append(outText);
            if (u == "INSERT" && !At(i + 1).Is("INTO")) sb.Append(" INTO");   // T-SQL may leave out INTO / FROM
            if (u == "DELETE" && i == 0 && !At(i + 1).Is("FROM")) sb.Append(" FROM");
            // CREATE TABLE: text columns compare case-insensitively, as under SQL Server's default collation.
            if (create && depth == 1 && TextTypes.Contains(k.Text) && (k.Kind == 'w' || k.Kind == 'q')
                && (At(i - 1).Kind is 'w' or 'q') && (At(i - 2).IsP("(") || At(i - 2).IsP(",")))
            {
                if (At(i + 1).IsP("(") && At(i + 2).Is("max")) i += 3;
                else if (At(i + 1).IsP("(")) { int e = Match(t, i + 1); for (int j = i + 1; j <= e; j++) sb.Append(t[j].Pre).Append(t[j].Text); i = e; }
                // SQLite's NOCASE folds only the ASCII letters A to Z. SQL Server's default
                // case-insensitive collations also match accented letters of the other case.
                sb.Append(" COLLATE NOCASE");
            }
        }
        if (limits.Remove(0, out var top)) sb.Append(" LIMIT " + top);
        return sb.ToString();
    }
}
