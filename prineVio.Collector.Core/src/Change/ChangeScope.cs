namespace prineVio.Collector.Core.Change;

/// <summary>
/// The set of database and table names a change observed. <see cref="IsEmpty"/> means no
/// narrower scope is known: the whole instance.
/// </summary>
public sealed record ChangeScope
{
    public IReadOnlyCollection<string> DatabaseNames { get; init; } = Array.Empty<string>();

    public IReadOnlyCollection<string> TableNames { get; init; } = Array.Empty<string>();

    public static ChangeScope ForDatabase(string databaseName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);

        // Databases carry no table filter; Union treats an empty table list as covering whole
        // databases.
        return new ChangeScope { DatabaseNames = [databaseName] };
    }

    public static ChangeScope ForTable(string databaseName, string qualifiedTableName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);
        ArgumentException.ThrowIfNullOrWhiteSpace(qualifiedTableName);

        return new ChangeScope
        {
            DatabaseNames = [databaseName],
            TableNames = [qualifiedTableName],
        };
    }

    public bool IsEmpty => DatabaseNames.Count == 0 && TableNames.Count == 0;

    /// <summary>
    /// The narrowest level this scope names: "table", "database" or, for an empty scope,
    /// "instance".
    /// </summary>
    public string ScopeName => TableNames.Count > 0 ? "table" : DatabaseNames.Count > 0 ? "database" : "instance";

    /// <summary>
    /// Union of two scopes. An EMPTY scope means the whole instance, so a union with it
    /// is empty as well.
    /// </summary>
    public ChangeScope Union(ChangeScope other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Empty means the whole instance, so the union is never narrower than that.
        if (IsEmpty || other.IsEmpty)
        {
            return new ChangeScope();
        }

        // Names compare case-insensitively, so "Sales" and "sales" merge into one entry.
        var databases = new HashSet<string>(DatabaseNames, StringComparer.OrdinalIgnoreCase);
        databases.UnionWith(other.DatabaseNames);

        // Example: {db A, table A.t1} union {db B} gives {db A, db B} with no tables, widening A
        // to the whole database.
        if (TableNames.Count == 0 || other.TableNames.Count == 0)
        {
            // One side covers whole databases: keep the databases, drop the table filter.
            return new ChangeScope { DatabaseNames = databases };
        }

        var tables = new HashSet<string>(TableNames, StringComparer.OrdinalIgnoreCase);
        tables.UnionWith(other.TableNames);

        return new ChangeScope { DatabaseNames = databases, TableNames = tables };
    }
}
