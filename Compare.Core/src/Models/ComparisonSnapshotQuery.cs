using System.Data;
using System.Globalization;

namespace Compare.Core.Models;

/// <summary>The result of one comparison on one server (and database): its rows as text, or its error.</summary>
public class ComparisonSnapshotQuery
{
    public ComparisonSnapshotQuery(string name, Guid guid, string? databaseName = null)
    {
        Name = name;
        Guid = guid;
        DatabaseName = databaseName;
    }

    public string Name { get; set; }
    public Guid Guid { get; set; }
    public string? DatabaseName { get; set; }
    public string? Error { get; set; }
    public List<ComparisonSnapshotResultSetRow> ResultSetRows { get; set; } = new();

    /// <summary>Adds the table's rows, each value as invariant text (binary as 0x hex, bit as 1/0, NULL as null).</summary>
    public void PopulateFromDataTable(DataTable table)
    {
        foreach (DataRow dataRow in table.Rows)
        {
            var row = new ComparisonSnapshotResultSetRow();
            foreach (DataColumn column in table.Columns)
                row.Values[column.ColumnName] = ToText(dataRow[column]);
            ResultSetRows.Add(row);
        }
    }

    /// <summary>For each row, the values of the given columns (null where NULL or missing).</summary>
    public IEnumerable<string?[]> getResultValuesForColumn(List<string> columnNames) =>
        ResultSetRows.Select(row => columnNames.Select(c => row.Values.TryGetValue(c, out string? v) ? v : null).ToArray());

    /// <summary>The first row whose given columns hold the given values (ignoring case; null matches null).</summary>
    public ComparisonSnapshotResultSetRow? GetResultRowForMatchingCell(List<string> columnNames, string?[] values) =>
        ResultSetRows.FirstOrDefault(row => columnNames.Select((c, i) => string.Equals(
            row.Values.TryGetValue(c, out string? v) ? v : null, values[i], StringComparison.OrdinalIgnoreCase)).All(m => m));

    private static string? ToText(object value) => value switch
    {
        DBNull => null,
        byte[] bytes => "0x" + BitConverter.ToString(bytes).Replace("-", ""),
        bool bit => bit ? "1" : "0",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}
