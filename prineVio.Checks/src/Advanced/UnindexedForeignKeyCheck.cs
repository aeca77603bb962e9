using System.Drawing;
using System.Text;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags a foreign key that nothing on the child table supports.
///
/// When nothing indexes the referencing columns, the engine has no way to find
/// the child rows without reading the whole table, so a parent delete — or a
/// key update — blocks on a scan nobody asked for. On a join it cannot seek
/// either, which is how this shows up as latency rather than as an error.
///
/// It runs against the table, reads its foreign key constraints, and aims its
/// script at that table, because the constraint is what carries the columns and
/// the referenced table; a table with no usable index at all leaves every
/// foreign key reading as unsupported.
/// </summary>
public sealed class UnindexedForeignKeyCheck : IAdvancedCheck
{
    private const string ConstraintType = "db.mssql.database.table.constraint";
    private const string IndexType = "db.mssql.database.table.index";

    // Tables known to hold fewer rows than this are skipped.
    private const int MinimumRows = 1_000;

    public string CheckTypeName { get; } = "db.mssql.fk_missing_index";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var rowCount = targetResource.GetMetricLong("db.mssql.database.table.row_count");
        // A null row count fails the pattern, so a table whose size is unknown is still checked;
        // only a known count below the minimum skips it.
        if (rowCount is < MinimumRows)
        {
            return results;
        }

        // Only foreign key constraints count.
        var foreignKeys = targetResource.ChildrenOfType(ConstraintType)
            .Where(c => string.Equals(
                c.GetAttribute("db.mssql.database.table.constraint.constraint_type"),
                "F", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (foreignKeys.Count == 0)
        {
            return results;
        }

        var usableIndexes = UsableIndexes(targetResource);

        foreach (var fk in foreignKeys)
        {
            // A foreign key whose column list parses to nothing gets no finding, since there would
            // be no index to propose.
            var keys = IndexColumns.Parse(fk.GetAttribute("db.mssql.database.table.constraint.parent_columns"));
            if (keys.Length == 0)
            {
                // Nothing to recommend against — and no honest DDL to emit.
                continue;
            }

            // Leading-set match, not the exact list.
            var covered = usableIndexes.Any(k => IndexColumns.LeadingSetMatches(k, keys));
            if (covered)
            {
                continue;
            }

            results.Add(BuildResult(checkType, serverResource, targetResource, fk, keys, rowCount));
        }

        return results;
    }

    /// <summary>
    /// The indexes the engine will actually rely on.
    /// A disabled, filtered or hypothetical index does not keep this check quiet.
    /// </summary>
    private static List<string[]> UsableIndexes(IResourceNode table)
    {
        // Only type ids 1 and 2 count as usable, and an index with no parsed key columns is
        // dropped, so an empty key list can never match a foreign key.
        return table.ChildrenOfType(IndexType)
            .Where(ix => ix.GetBool("db.mssql.database.table.index.is_suggested") != true)
            .Where(ix => ix.GetBool("db.mssql.database.table.index.is_disabled") != true)
            .Where(ix => ix.GetBool("db.mssql.database.table.index.is_hypothetical") != true)
            .Where(ix => ix.GetBool("db.mssql.database.table.index.has_filter") != true)
            .Where(ix => ix.GetInt("db.mssql.database.table.index.type_id") is 1 or 2)
            .Select(ix => IndexColumns.Parse(ix.GetAttribute("db.mssql.database.table.index.key_columns")))
            .Where(keys => keys.Length > 0)
            .ToList();
    }

    // An unset action or NO ACTION reads as null; anything else is upper-cased.
    internal static string? NormalizeAction(string? action) =>
        string.IsNullOrEmpty(action) || action.Equals("NO_ACTION", StringComparison.OrdinalIgnoreCase) || action.Equals("NO ACTION", StringComparison.OrdinalIgnoreCase)
            ? null
            : action.ToUpperInvariant();

    private static CheckResult BuildResult(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode table,
        IResourceNode fk,
        string[] fkColumns,
        long? rowCount)
    {
        var cascade = CascadeDescription(fk);

        // Cascading actions make this the more urgent of the two: every
        // cascaded delete is a full scan of the child table, once per affected
        // parent row — on top of the parent delete itself.
        var severity = cascade is null ? 16 : 20;

        var result = new CheckResult(checkType)
        {
            ResourceId = table.ResourceId,
            ResourceName = table.Name,
            ObjectIdentifier = fk.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = severity >= 20
                ? Color.FromArgb(207, 0, 15)
                : Color.FromArgb(240, 84, 30)
        };

        var referenced = ReferencedTable(fk);
        var columns = string.Join(", ", fkColumns);

        result.AddOutputText($"Foreign key [{fk.Name}] has no supporting index.");
        result.AddFinding($"Foreign key: [{fk.Name}]");
        result.AddFinding($"Columns needing an index: {columns}");
        if (referenced is not null)
        {
            result.AddFinding($"References: {referenced}");
        }

        if (cascade is not null)
        {
            result.AddFinding($"Cascading action: {cascade} — the cascade scans this table on every affected parent row.");
        }

        // The row count finding is added only when a count exists, which happens when a table of
        // unknown size still reaches this point.
        if (rowCount is { } rows)
        {
            result.AddFinding($"Rows in this table: {rows:N0}");
        }

        result.AddFinding("Without an index on these columns, enforcing the constraint scans this table on every delete or key update of a parent row, and joins across the relationship cannot seek.");

        // An index that contains these columns but does not lead with them is
        // worth calling out, because the fix is a reorder rather than a new index.
        var nearMiss = NearMissIndexName(table, fkColumns);
        if (nearMiss is not null)
        {
            result.AddFinding($"[{nearMiss}] already contains these columns, but not as its leading keys — consider reordering it rather than adding another index.");
        }

        // Passing null leaves the estimate to the key columns alone, which matches the script,
        // since the script adds no INCLUDE list.
        var cost = IndexSpace.EstimatedCostFinding(table, fkColumns, null);
        if (cost is not null)
        {
            result.AddFinding(cost);
        }

        result.OutputTooltip =
            $"Foreign key: [{fk.Name}]\r\n" +
            $"Columns: {columns}\r\n" +
            (referenced is null ? "" : $"References: {referenced}\r\n") +
            "\r\nAn index leading on these columns removes the enforcement scan.";

        result.Script = BuildCreateIndexScript(table, fkColumns);

        return result;
    }

    private static string? ReferencedTable(IResourceNode fk)
    {
        var name = fk.GetAttribute("db.mssql.database.table.constraint.referenced_object_name");
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var schema = fk.GetAttribute("db.mssql.database.table.constraint.referenced_schema_name");
        var columns = fk.GetAttribute("db.mssql.database.table.constraint.referenced_columns");
        var qualified = string.IsNullOrEmpty(schema) ? $"[{name}]" : $"[{schema}].[{name}]";
        return string.IsNullOrEmpty(columns) ? qualified : $"{qualified} ({columns})";
    }

    private static string? CascadeDescription(IResourceNode fk)
    {
        var onDelete = NormalizeAction(fk.GetAttribute("db.mssql.database.table.constraint.delete_referential_action_desc"));
        var onUpdate = NormalizeAction(fk.GetAttribute("db.mssql.database.table.constraint.update_referential_action_desc"));

        // The description lists only the actions that are set, so a key with only ON UPDATE
        // CASCADE reads as "ON UPDATE CASCADE".
        return (onDelete, onUpdate) switch
        {
            (null, null) => null,
            (_, null) => $"ON DELETE {onDelete}",
            (null, _) => $"ON UPDATE {onUpdate}",
            _ => $"ON DELETE {onDelete}, ON UPDATE {onUpdate}"
        };
    }

    /// <summary>
    /// Name of an index that contains every referencing column but does not
    /// lead with them — the reordering case. Null when there is no such index.
    /// </summary>
    private static string? NearMissIndexName(IResourceNode table, string[] fkColumns)
    {
        // This loop walks every index rather than just the usable list, so an index filtered out
        // above can still be named as the one to reorder.
        foreach (var ix in table.ChildrenOfType(IndexType))
        {
            // Only suggested indexes are skipped here: a disabled or hypothetical
            // index still shows that a reorder would serve.
            if (ix.GetBool("db.mssql.database.table.index.is_suggested") == true)
            {
                continue;
            }

            var keys = IndexColumns.Parse(ix.GetAttribute("db.mssql.database.table.index.key_columns"));
            // An index that already leads with the foreign key columns is skipped, because it is
            // not a near miss; this stops an excluded index that would be a full match from being
            // offered as a reorder.
            if (keys.Length == 0 || IndexColumns.LeadingSetMatches(keys, fkColumns))
            {
                continue;
            }

            // The match ignores case, so an index on (C, a, b) is a near miss for a foreign key on
            // (A, B).
            if (fkColumns.All(c => keys.Contains(c, StringComparer.OrdinalIgnoreCase)))
            {
                return ix.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Switches to the table's database, then creates a nonclustered index on
    /// the referencing columns. A clustered FK index would reorder the whole
    /// child table. No INCLUDE columns, because which ones a join needs is a
    /// guess a script should not make.
    /// </summary>
    private static string BuildCreateIndexScript(IResourceNode table, string[] fkColumns)
    {
        var db = AdvancedSqlContext.GetDatabaseName(table);
        var schema = AdvancedSqlContext.GetSchemaName(table);
        var tableName = AdvancedSqlContext.GetTableName(table);
        var qualified = AdvancedSqlContext.QualifiedTable(schema, tableName);
        // The name joins the raw column names with underscores, so a key on (CustomerId, RegionId)
        // of table Orders gives IX_Orders_CustomerId_RegionId; brackets are added only when the
        // name is emitted.
        var indexName = $"IX_{tableName}_{string.Join("_", fkColumns)}";
        var keyList = string.Join(", ", fkColumns.Select(AdvancedSqlContext.Bracket));

        var sb = new StringBuilder();
        sb.Append(AdvancedSqlContext.UseDatabase(db));
        sb.Append($"CREATE NONCLUSTERED INDEX {AdvancedSqlContext.Bracket(indexName)}\r\n");
        sb.Append($"ON {qualified} ({keyList});\r\n");
        sb.Append("GO\r\n");
        return sb.ToString();
    }
}
