namespace Compare.Core.Models;

/// <summary>One row of a comparison's result: column name to value (null for NULL).</summary>
public class ComparisonSnapshotResultSetRow
{
    public Dictionary<string, string?> Values { get; set; } = new();

    public IEnumerable<string> ColumnNames => Values.Keys;

    /// <summary>Puts a column's value in <paramref name="value"/> and tells whether it is there and NULL.</summary>
    public NullType getValue(string columnName, ref string? value)
    {
        if (!Values.TryGetValue(columnName, out value))
            return NullType.MISSING_COLUMN;
        return value == null ? NullType.VALUE_NULL : NullType.VALUE_NOT_NULL;
    }
}
