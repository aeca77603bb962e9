namespace prineVio.Database;

/// <summary>
/// SQL text the executors build themselves, in the quoting of each engine.
/// </summary>
public static class DriverSql
{
    /// <summary>
    /// A <c>SELECT *</c> of one <c>schema.table</c> in <paramref name="container"/>. SQL Server
    /// names the database in the table name; the other engines are already connected to it.
    /// </summary>
    public static string BuildTableSelect(string dbType, string qualifiedTable, string container)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(qualifiedTable);

        var engine = DatabaseConnectionFactory.Normalize(dbType);
        var parts = qualifiedTable.Split('.').ToList();
        if (engine == "mssql" && !string.IsNullOrEmpty(container))
            parts.Insert(0, container);

        return "SELECT * FROM " + string.Join(".", parts.Select(part => Quote(engine, part)));
    }

    private static string Quote(string engine, string identifier) => engine switch
    {
        "mssql" => "[" + identifier.Replace("]", "]]") + "]",
        "mysql" => "`" + identifier.Replace("`", "``") + "`",
        _ => "\"" + identifier.Replace("\"", "\"\"") + "\"",
    };
}
