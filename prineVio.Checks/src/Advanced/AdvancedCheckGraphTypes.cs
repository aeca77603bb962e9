using System;
using System.Collections.Generic;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Resource-type names the data-platform graph-refresh script materialises for the
/// <c>prineVio.Checks</c> advanced packs. Grouping checks live under the <c>db.mssql</c> namespace,
/// so the advanced packs use it to decide which resource types are excluded.
/// Pure and self-contained.
/// </summary>
public static class AdvancedCheckGraphTypes
{
    /// <summary>Resource-type name reserved for SQL Server grouping-check definitions.</summary>
    public const string Namespace = "db.mssql";

    /// <summary>
    /// Whether a resource-type name is a grouping-check type excluded from the exporter's
    /// non-monitored targets: it is under the <c>db.mssql</c> namespace and is NOT a
    /// materialised entity.
    /// </summary>
    public static bool IsExcluded(string? resourceTypeName)
    {
        // Null or empty names are never excluded, so a missing resource type name falls through to
        // the caller's normal handling.
        if (string.IsNullOrEmpty(resourceTypeName))
        {
            return false;
        }

        // The trailing dot in the prefix keeps a sibling such as "db.mssqlx" out; only the bare
        // namespace or its dotted children count, ignoring case.
        bool underNamespace = resourceTypeName.Equals(Namespace, StringComparison.OrdinalIgnoreCase)
            || resourceTypeName.StartsWith("db.mssql.", StringComparison.OrdinalIgnoreCase);
        // Materialised entities, including the bare "db.mssql" itself, are kept; only unlisted
        // names under the namespace are excluded, for example "db.mssql.database.table.index"
        // stays while another "db.mssql." child is dropped.
        return underNamespace && !Materialised.Contains(resourceTypeName);
    }

    /// <summary>The materialised type set.</summary>
    public static readonly IReadOnlySet<string> Materialised = new HashSet<string>(
        [
            "db.mssql",
            "db.mssql.database",
            "db.mssql.database.file",
            "db.mssql.database.table",
            "db.mssql.database.table.column",
            "db.mssql.database.table.constraint",
            "db.mssql.database.table.index",
            "db.mssql.database.table.statistic",
            "db.mssql.server_login",
            "db.mssql.availability_group",
            "db.mssql.availability_group.replica",
            "db.mssql.availability_group.replica.database",
        ],
        StringComparer.OrdinalIgnoreCase);
}
