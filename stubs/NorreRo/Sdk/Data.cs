// Stand-in for the NorreRo plugin SDK, written for this project: the data layer a plugin sees
// (tables, rows, immutable queries), only what the blog plugin calls.
using System.Globalization;

namespace NorreRo.Plugin;

public enum ColumnType { Text, Bool, Timestamp }

/// <summary>Comparison operators.</summary>
public enum DataOp { Lte }

/// <summary>One table of the plugin, keyed by a numeric id.</summary>
public interface IDataTable
{
    Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default);
    /// <summary>The first row of the query, or null.</summary>
    Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default);
    Task<DataRow?> GetAsync(long id, CancellationToken ct = default);
    /// <summary>Rows matching the query; a null query counts every row.</summary>
    Task<long> CountAsync(DataQuery? query, CancellationToken ct = default);
    /// <summary>Inserts the values and returns the new id.</summary>
    Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    /// <summary>Writes only the given columns of one row.</summary>
    Task UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);
}

/// <summary>A stored row: its id and its column values as the store returned them.</summary>
public sealed class DataRow(long id, IReadOnlyDictionary<string, object?> values)
{
    public long Id { get; } = id;

    private object? Raw(string col) => values.TryGetValue(col, out var v) && v is not DBNull ? v : null;

    public bool IsNull(string col) => Raw(col) is null;

    /// <summary>The value as text; "" when null or absent.</summary>
    public string Text(string col) => Raw(col) switch
    {
        null => "",
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        var o => o.ToString() ?? "",
    };

    public bool Bool(string col) => Raw(col) switch
    {
        bool b => b,
        long n => n != 0,
        int n => n != 0,
        string s => s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>The stored instant in UTC, or null when empty or unreadable.</summary>
    public DateTime? Timestamp(string col) => Raw(col) switch
    {
        DateTime d => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc),
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) => d,
        _ => null,
    };
}

/// <summary>One condition of a query: column, operator ("=" or "&lt;="), value.</summary>
public sealed record DataCondition(string Column, string Op, object? Value);

/// <summary>An immutable query: every method returns a new query, so Everything stays empty.</summary>
public sealed record DataQuery
{
    public static readonly DataQuery Everything = new();

    public IReadOnlyList<DataCondition> Conditions { get; private init; } = [];
    public IReadOnlyList<(string Column, bool Desc)> Order { get; private init; } = [];
    public int? Skip { get; private init; }
    public int? Take { get; private init; }

    public DataQuery Eq(string column, object? value) =>
        this with { Conditions = [.. Conditions, new DataCondition(column, "=", value)] };

    public DataQuery Where(string column, DataOp op, object? value) => op switch
    {
        DataOp.Lte => this with { Conditions = [.. Conditions, new DataCondition(column, "<=", value)] },
        _ => throw new ArgumentOutOfRangeException(nameof(op)),
    };

    public DataQuery OrderBy(string column, bool desc = false) => this with { Order = [.. Order, (column, desc)] };

    /// <summary>Page index (0-based) of the given size.</summary>
    public DataQuery Page(int index, int size) => this with { Skip = index * size, Take = size };
}
