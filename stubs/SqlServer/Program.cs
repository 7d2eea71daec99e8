// A stand-in for SQL Server, written for this project (SQL Server itself can't be had here).
// Program.cs: listens on 127.0.0.1 only, speaks TDS to Mono's System.Data.SqlClient and keeps each
// catalog as a SQLite file DIR/NAME.db (Microsoft.Data.Sqlite), made by CREATE DATABASE (master by its first connect).
// Start: dotnet run --project stubs/SqlServer -- --port P --data DIR
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

int port = 1433;
string dir = "data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") dir = args[i + 1];
}
dir = Path.GetFullPath(dir);
Directory.CreateDirectory(dir);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}");
int spid = 50;
while (true)
{
    var session = new Session(listener.AcceptTcpClient(), dir, Interlocked.Increment(ref spid));
    new Thread(session.Run) { IsBackground = true }.Start();
}

class Session
{
    /// <summary>
    /// All connections share this one lock, so requests run strictly one at a time; SQL Server
    /// itself serves sessions concurrently.
    /// </summary>
    static readonly object Gate = new();   // one request at a time across all connections
    readonly TcpClient client;
    readonly string dir;
    readonly int spid;
    int packetSize = 4096;
    string loginDb = "master", db;
    SqliteConnection conn;

    public Session(TcpClient c, string d, int id) { client = c; dir = d; spid = id; }

    public void Run()
    {
        try
        {
            using (client)
            {
                var net = client.GetStream();
                while (true)
                {
                    var msg = Packets.Read(net, out byte type, out byte status);
                    byte[] reply;
                    lock (Gate) reply = Handle(type, status, msg);
                    Packets.Write(net, 4, reply, packetSize, spid);
                }
            }
        }
        catch (IOException) { }                                              // client went away
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { conn?.Dispose(); }
    }

    byte[] Handle(byte type, byte status, byte[] msg)
    {
        if (type == 0x12) return Packets.PreloginReply();
        var tw = new TokenWriter();
        try
        {
            // On a connection reset, only the current database goes back to the login database;
            // SQL Server's reset also clears other session state, such as temporary tables.
            if ((status & 0x18) != 0 && db != loginDb) Use(loginDb, null);   // RESETCONNECTION flag
            switch (type)
            {
                case 0x10: Login(msg, tw); break;
                case 0x01:
                    var r = new TdsReader(msg);
                    r.SkipHeaders();
                    Batch(r.Str((msg.Length - r.Pos) / 2), new(StringComparer.OrdinalIgnoreCase), tw, false);
                    break;
                case 0x03: Rpc(msg, tw); break;
                case 0x06: tw.Done(0xFD, 0x20, 0, 0); break;                 // attention acknowledged
                default: throw new SqlError(50000, 16, $"The stand-in does not support request type {type}.");
            }
        }
        catch (Exception e)
        {
            var se = e as SqlError ?? new SqlError(50000, 16, e.Message);
            tw = new TokenWriter();
            tw.Error(se.Number, se.Class, se.Message);
            tw.Done(0xFD, 2, 0, 0);
        }
        return tw.ToArray();
    }

    void Login(byte[] m, TokenWriter tw)
    {
        int size = (int)BitConverter.ToUInt32(m, 8);
        int ib = BitConverter.ToUInt16(m, 68), cch = BitConverter.ToUInt16(m, 70);
        string name = cch > 0 ? Encoding.Unicode.GetString(m, ib, cch * 2) : "master";
        Open(name);
        loginDb = db;
        tw.LoginReply(db, size < 512 ? 4096 : Math.Min(size, 32767));
        packetSize = size < 512 ? 4096 : Math.Min(size, 32767);   // the reply above still fits 4096
    }

    string FileOf(string name)
    {
        if (name.Length == 0 || name.StartsWith('.') || !name.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.'))
            throw new SqlError(911, 16, $"Database '{name}' does not exist.");
        return Path.Combine(dir, name.ToLowerInvariant() + ".db");             // names ignore case, as in SQL Server
    }

    void Open(string name)
    {
        string file = FileOf(name);
        // Here master is created as an empty file the first time it is opened, while in SQL Server
        // it always exists.
        if (!name.Equals("master", StringComparison.OrdinalIgnoreCase) && !File.Exists(file))
            throw new SqlError(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
        var c = new SqliteConnection("Data Source=" + file);
        c.Open();
        conn?.Dispose();
        conn = c;
        db = name;
    }

    void Use(string name, TokenWriter tw)
    {
        string old = db;
        Open(name);
        tw?.EnvChange(1, db, old);
    }

    void Rpc(byte[] msg, TokenWriter tw)
    {
        var r = new TdsReader(msg);
        r.SkipHeaders();
        while (!r.End)
        {
            int nl = r.U16();
            string proc = nl == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "procid") : r.Str(nl);
            r.U16();                                                          // option flags
            var ps = new List<(string Name, object Value)>();
            while (!r.End && r.Peek is not (0x80 or 0xFE or 0xFF))
            {
                string name = r.Str(r.U8());
                r.U8();                                                       // status flags
                ps.Add((name, r.Value()));
            }
            if (!r.End) r.U8();
            // Only sp_executesql runs in this stub; any other procedure name gives error 2812,
            // whereas SQL Server runs the stored procedure if it exists.
            if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Count == 0)
                throw new SqlError(2812, 16, $"Could not find stored procedure '{proc}'.");
            else
            {
                var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in ps.Skip(2)) vars[p.Name] = p.Value;
                Batch(Conv.Text(ps[0].Value), vars, tw, true);
            }
        }
    }

    // Runs the statements of one batch; an error ends the batch with an ERROR token.
    void Batch(string sql, Dictionary<string, object> vars, TokenWriter tw, bool rpc)
    {
        byte doneTok = rpc ? (byte)0xFF : (byte)0xFD;
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool failed = false;
        try
        {
            foreach (var st in TSql.Split(sql)) Statement(st, vars, types, tw, doneTok);
        }
        catch (Exception e)
        {
            var se = e as SqlError ?? (e is SqliteException sq ? Map(sq) : new SqlError(50000, 16, e.Message));
            Console.Error.WriteLine($"error {se.Number}: {se.Message}\n  in: {sql.Trim()}");
            tw.Error(se.Number, se.Class, se.Message);
            failed = true;
        }
        if (rpc)
        {
            if (!failed) tw.ReturnStatus(0);
            tw.Done(0xFE, (ushort)(failed ? 2 : 0), 0, 0);
        }
        else if (failed) tw.Done(0xFD, 2, 0, 0);
        else if (!tw.EndLastDone()) tw.Done(0xFD, 0, 0, 0);
    }

    // SQLite errors as the SQL Server errors they stand for (2627: duplicate key, which TagHelper catches).
    static SqlError Map(SqliteException e) => e.SqliteExtendedErrorCode is 2067 or 1555
        ? new SqlError(2627, 14, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key. " + e.Message)
        : e.SqliteExtendedErrorCode == 1299 ? new SqlError(515, 16, "Cannot insert the value NULL. " + e.Message)
        : e.Message.Contains("no such table") ? new SqlError(208, 16, "Invalid object name. " + e.Message)
        : e.Message.Contains("no such column") ? new SqlError(207, 16, "Invalid column name. " + e.Message)
        : e.Message.Contains("syntax error") ? new SqlError(102, 15, "Incorrect syntax. " + e.Message)
        : new SqlError(50000, 16, e.Message);

    void Statement(List<Tok> t, Dictionary<string, object> vars, Dictionary<string, string> types, TokenWriter tw, byte doneTok)
    {
        switch (t[0].Up)
        {
            // PRINT sends nothing back here; SQL Server returns its text to the client as an
            // informational message.
            case "GO": case "PRINT": return;
            case "DECLARE":                                                   // DECLARE @a int [= expr], @b ...
                for (int i = 1; i < t.Count;)
                {
                    int e = TSql.End(t, i), eq = t.FindIndex(i, e - i, k => k.IsP("="));
                    types[t[i].Text] = i + 1 < e ? t[i + 1].Text : "";
                    Assign(t[i].Text, eq < 0 ? null : t.GetRange(eq + 1, e - eq - 1), vars, types);
                    i = e + 1;
                }
                return;
            case "SET":
                if (t.Count > 2 && t[1].Kind == 'v')                          // SET @a = expr, SET @a += expr
                {
                    if (t[2].IsP("=")) Assign(t[1].Text, t.GetRange(3, t.Count - 3), vars, types);
                    else Assign(t[1].Text, new[] { t[1], t[2], new Tok { Kind = 'p', Text = "(" } }
                        .Concat(t.Skip(4)).Append(new Tok { Kind = 'p', Text = ")" }).ToList(), vars, types);
                }
                // SET statements that are not variable assignments change nothing here, unlike SQL
                // Server, which applies options such as NOCOUNT to the session.
                return;                                                       // SET options are ignored
            case "USE": Use(t[1].Text, tw); return;
            // BACKUP here writes a SQLite copy of the catalog file with VACUUM INTO, not a SQL
            // Server backup set.
            case "BACKUP":                                                    // BACKUP DATABASE x TO DISK='path'
            {
                string path = t.First(k => k.Kind == 's').Text;
                if (File.Exists(path)) File.Delete(path);
                using var c = new SqliteConnection("Data Source=" + FileOf(t[2].Text) + ";Mode=ReadOnly");
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "VACUUM INTO '" + path.Replace("'", "''") + "'";
                cmd.ExecuteNonQuery();
                return;
            }
            case "CREATE" when t[1].Is("DATABASE"):
            {
                string file = FileOf(t[2].Text);
                if (File.Exists(file)) throw new SqlError(1801, 16, $"Database '{t[2].Text}' already exists. Choose a different database name.");
                using (var c = new SqliteConnection("Data Source=" + file)) c.Open();
                return;
            }
            // ALTER DATABASE, and any ALTER that names CONSTRAINT, succeeds without effect, where
            // SQL Server would apply the change.
            case "ALTER" when t[1].Is("DATABASE") || t.Any(k => k.Is("CONSTRAINT")):
                return;                                                       // constraints added later are not kept
            case "EXEC": case "EXECUTE":
                // Calls to sp_addextendedproperty are accepted and discarded; every other EXEC
                // fails, while SQL Server would run the procedure.
                if (t.Any(k => k.Text.Contains("sp_addextendedproperty", StringComparison.OrdinalIgnoreCase))) return;
                throw new SqlError(2812, 16, "The stand-in runs no stored procedures: " + string.Concat(t.Select(k => k.Pre + k.Text)));
            case "IF":                                                        // IF <exists test> DROP TABLE x
            {
                int d = t.FindIndex(k => k.Is("DROP"));
                // IF is accepted only in front of DROP and is rewritten to DROP ... IF EXISTS
                // whatever its test says; SQL Server evaluates the condition itself.
                if (d < 0 || d + 2 >= t.Count) throw new SqlError(156, 15, "The stand-in supports IF only in front of DROP.");
                t = new[] { t[d], t[d + 1], new Tok { Kind = 'w', Text = "IF", Pre = " " }, new Tok { Kind = 'w', Text = "EXISTS", Pre = " " } }
                    .Concat(t.Skip(d + 2)).ToList();
                break;
            }
        }
        Run(t, vars, tw, doneTok);
    }

    void Assign(string name, List<Tok> expr, Dictionary<string, object> vars, Dictionary<string, string> types)
    {
        object v = null;
        if (expr != null && expr.Count > 0)
        {
            using var cmd = Command("SELECT " + TSql.ToSqlite(expr), expr, vars);
            v = cmd.ExecuteScalar();
        }
        if (v is DBNull) v = null;
        if (types.TryGetValue(name, out var type) && type.Contains("int", StringComparison.OrdinalIgnoreCase) && v != null) v = Conv.Long(v);
        vars[name] = v;
    }

    SqliteCommand Command(string sql, List<Tok> t, Dictionary<string, object> vars)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var name in t.Where(k => k.Kind == 'v' && !k.Text.StartsWith("@@")).Select(k => k.Text).Distinct())
        {
            if (!vars.TryGetValue(name, out var v)) throw new SqlError(137, 15, $"Must declare the scalar variable \"{name}\".");
            cmd.Parameters.AddWithValue(name, Conv.Bind(v));
        }
        return cmd;
    }

    // One statement: a result set (COLMETADATA, ROWs, DONE with the row count) or a DONE.
    void Run(List<Tok> t, Dictionary<string, object> vars, TokenWriter tw, byte doneTok)
    {
        string head = t[0].Up;
        using var cmd = Command(TSql.ToSqlite(t), t, vars);
        using var r = cmd.ExecuteReader();
        if (r.FieldCount == 0)
        {
            ushort cur = head switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
            bool counted = cur != 0 || head == "WITH";
            tw.Done(doneTok, (ushort)(counted ? 0x11 : 0x01), cur, counted ? Math.Max(0, r.RecordsAffected) : 0);
            return;
        }
        var decl = Enumerable.Range(0, r.FieldCount).Select(r.GetDataTypeName).ToArray();
        var rows = new List<object[]>();
        while (r.Read())
        {
            var v = new object[r.FieldCount];
            r.GetValues(v);
            rows.Add(v);
        }
        var cols = Enumerable.Range(0, r.FieldCount).Select(i => Column(r.GetName(i), decl[i], rows, i)).ToList();
        tw.ColMetadata(cols);
        foreach (var row in rows) tw.Row(cols, row);
        tw.Done(doneTok, 0x11, 0xC1, rows.Count);
    }

    // The TDS type of a result column: from its declared SQLite type, else from its values.
    static ColInfo Column(string name, string decl, List<object[]> rows, int i)
    {
        string d = decl.ToLowerInvariant().Trim('"');
        var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
        if (d == "blob")
            d = values.FirstOrDefault() switch { long => "int", double => "float", byte[] => "binary", _ => "text" };
        var c = new ColInfo { Name = name };
        if (d.Contains("int"))
        {
            c.Type = Col.Int;
            c.Size = d.Contains("bigint") ? 8 : d.Contains("smallint") ? 2 : d.Contains("tinyint") ? 1 : 4;
            if (c.Size == 4 && values.Any(v => Conv.Long(v) is < int.MinValue or > int.MaxValue)) c.Size = 8;
        }
        else if (d == "bit") c.Type = Col.Bit;
        else if (d.Contains("date") || d.Contains("time")) c.Type = Col.DateTime;
        else if (d is "float" or "real" or "double" or "decimal" or "numeric" or "money" or "smallmoney") c.Type = Col.Float;
        else if (d == "uniqueidentifier") c.Type = Col.Guid;
        else if (d is "image" or "binary" or "varbinary") c.Type = Col.Binary;
        else c.Type = Col.Text;
        return c;
    }
}
