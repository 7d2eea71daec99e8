// Stand-in for the NorreRo content host, written for this project: a plugin table kept in one
// SQLite file through Microsoft.Data.Sqlite. Timestamps are stored as UTC ISO-8601 text, which
// sorts and compares in time order; booleans as 0/1.
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorreRo.Plugin;

namespace NorreRo.Host;

/// <summary>A table as the plugin declared it.</summary>
public sealed class TableSpec(string name) : IPluginTableBuilder
{
    public string Name { get; } = name;
    /// <summary>The SQL table: the adopted one, else "{plugin table}".</summary>
    public string SqlName { get; private set; } = name;
    public string IdColumn { get; private set; } = "Id";
    public List<(string Name, ColumnType Type, bool Required)> Columns { get; } = [];
    public List<string[]> Unique { get; } = [];

    public void Adopt(string existingTable, string idColumn) { SqlName = existingTable; IdColumn = idColumn; }
    public void Text(string name, bool required) => Columns.Add((name, ColumnType.Text, required));
    public void Bool(string name, bool required) => Columns.Add((name, ColumnType.Bool, required));
    public void Timestamp(string name, bool required) => Columns.Add((name, ColumnType.Timestamp, required));
    public void UniqueIndex(params string[] columns) => Unique.Add(columns);
}

public sealed class SqliteTable : IDataTable
{
    private readonly string connection;
    private readonly TableSpec spec;

    private SqliteTable(string file, TableSpec spec)
    {
        connection = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
        this.spec = spec;
    }

    /// <summary>Creates the table, adds columns an adopted table lacks, and the unique indexes.</summary>
    public static SqliteTable Open(string file, TableSpec spec)
    {
        var t = new SqliteTable(file, spec);
        string Col(string name, ColumnType type) => $"{Q(name)} {(type == ColumnType.Bool ? "INTEGER" : "TEXT")}";
        t.Exec($"CREATE TABLE IF NOT EXISTS {Q(spec.SqlName)} ({Q(spec.IdColumn)} INTEGER PRIMARY KEY AUTOINCREMENT, " +
            string.Join(", ", spec.Columns.Select(c => Col(c.Name, c.Type) + (c.Required ? " NOT NULL" : ""))) + ")");
        var have = t.Read($"PRAGMA table_info({Q(spec.SqlName)})", []).Select(r => r.Text("name")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in spec.Columns.Where(c => !have.Contains(c.Name)))
            t.Exec($"ALTER TABLE {Q(spec.SqlName)} ADD COLUMN {Col(c.Name, c.Type)}");
        foreach (var u in spec.Unique)
            t.Exec($"CREATE UNIQUE INDEX IF NOT EXISTS {Q("ux_" + spec.SqlName + "_" + string.Join("_", u))} ON {Q(spec.SqlName)} ({string.Join(", ", u.Select(Q))})");
        return t;
    }

    private static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>UTC, fixed width: text order is time order.</summary>
    public static string Stamp(DateTime d) =>
        (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private static object Value(object? v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        DateTime d => Stamp(d),
        DateTimeOffset o => Stamp(o.UtcDateTime),
        _ => v,
    };

    private SqliteCommand Command(SqliteConnection db, string sql, List<object?> args)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Count; i++) cmd.Parameters.AddWithValue("$p" + i, Value(args[i]));
        return cmd;
    }

    private int Exec(string sql, List<object?>? args = null)
    {
        using var db = new SqliteConnection(connection);
        db.Open();
        return Command(db, sql, args ?? []).ExecuteNonQuery();
    }

    private List<DataRow> Read(string sql, List<object?> args)
    {
        using var db = new SqliteConnection(connection);
        db.Open();
        using var r = Command(db, sql, args).ExecuteReader();
        var rows = new List<DataRow>();
        while (r.Read())
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < r.FieldCount; i++) values[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(new DataRow(values.TryGetValue(spec.IdColumn, out var id) && id is long n ? n : 0, values));
        }
        return rows;
    }

    /// <summary>WHERE, ORDER BY and LIMIT of a query, its values appended to args.</summary>
    private string Clauses(DataQuery? q, List<object?> args, bool page = true)
    {
        if (q is null) return "";
        var where = q.Conditions.Select(c =>
        {
            if (c.Value is null) return $"{Q(c.Column)} IS NULL";
            args.Add(c.Value);
            return $"{Q(c.Column)} {c.Op} $p{args.Count - 1}";
        }).ToList();
        var sql = where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "";
        if (!page) return sql;
        if (q.Order.Count > 0) sql += " ORDER BY " + string.Join(", ", q.Order.Select(o => Q(o.Column) + (o.Desc ? " DESC" : " ASC")));
        if (q.Take is { } take) sql += $" LIMIT {take} OFFSET {q.Skip ?? 0}";
        return sql;
    }

    public Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default)
    {
        var args = new List<object?>();
        return Task.FromResult<IReadOnlyList<DataRow>>(Read($"SELECT * FROM {Q(spec.SqlName)}{Clauses(query, args)}", args));
    }

    public async Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default) =>
        (await QueryAsync(query.Page(0, 1), ct)).FirstOrDefault();

    public Task<DataRow?> GetAsync(long id, CancellationToken ct = default) =>
        Task.FromResult(Read($"SELECT * FROM {Q(spec.SqlName)} WHERE {Q(spec.IdColumn)} = $p0", [id]).FirstOrDefault());

    public Task<long> CountAsync(DataQuery? query, CancellationToken ct = default)
    {
        var args = new List<object?>();
        using var db = new SqliteConnection(connection);
        db.Open();
        return Task.FromResult((long)Command(db, $"SELECT COUNT(*) FROM {Q(spec.SqlName)}{Clauses(query, args, page: false)}", args).ExecuteScalar()!);
    }

    public Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
    {
        var args = values.Values.ToList();
        using var db = new SqliteConnection(connection);
        db.Open();
        var sql = $"INSERT INTO {Q(spec.SqlName)} ({string.Join(", ", values.Keys.Select(Q))}) VALUES ({string.Join(", ", args.Select((_, i) => "$p" + i))}); SELECT last_insert_rowid();";
        return Task.FromResult((long)Command(db, sql, args).ExecuteScalar()!);
    }

    public Task UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
    {
        var args = values.Values.ToList();
        args.Add(id);
        Exec($"UPDATE {Q(spec.SqlName)} SET {string.Join(", ", values.Keys.Select((k, i) => $"{Q(k)} = $p{i}"))} WHERE {Q(spec.IdColumn)} = $p{args.Count - 1}", args);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(long id, CancellationToken ct = default)
    {
        Exec($"DELETE FROM {Q(spec.SqlName)} WHERE {Q(spec.IdColumn)} = $p0", [id]);
        return Task.CompletedTask;
    }
}
