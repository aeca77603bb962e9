/*
 * Walks each user database under the target and each of its tables, and reads a cached count of
 * disabled foreign keys for each table. It emits one CheckResult for every table whose count is
 * above zero. Each result has text, findings, a tooltip and a script that re-enables and
 * revalidates the table's constraints. System databases are skipped before any of their tables are
 * read.
 */
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects tables with disabled foreign key constraints.
/// Disabled FKs allow orphaned rows and impact query optimizer decisions.
/// </summary>
public sealed class DisabledForeignKeysCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tbl_disabled_foreign_keys";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
        {
            // Matched by name through IsSystemDb, so a database named MSDB is skipped whatever its
            // casing.
            if (IsSystemDb(db.Name)) continue;

            foreach (var table in db.ChildrenOfType("db.mssql.database.table"))
            {
                var disabledFkCount = table.GetInt("db.mssql.database.table.disabled_fk_count");
                // The count is nullable, and both a missing value and zero skip the table; only a
                // positive count such as 3 produces a result.
                if (disabledFkCount is { } c && c > 0)
                {
                    var count = c;
                    var schema = AdvancedSqlContext.GetSchemaName(table);
                    var tableName = AdvancedSqlContext.GetTableName(table);

                    var result = new CheckResult(checkType)
                    {
                        ResourceId = table.ResourceId,
                        ResourceName = table.Name,
                        ObjectIdentifier = table.FullPath,
                        Severity = 16,
                        Inactive = false,
                        Foreground = System.Drawing.Color.White,
                        Background = System.Drawing.Color.FromArgb(240, 84, 30),
                    };

                    result.AddOutputText($"{count} disabled foreign key(s) on [{db.Name}].[{schema}].[{tableName}].");
                    result.AddFinding($"Table: [{db.Name}].[{schema}].[{tableName}]");
                    result.AddFinding($"Disabled foreign keys: {count}");
                    result.AddFinding("Disabled FK constraints allow orphaned rows and prevent referential integrity enforcement.");

                    result.OutputTooltip = $"Table: [{db.Name}].[{schema}].[{tableName}]\r\n" +
                        $"Disabled: {count}\r\n\r\n" +
                        "Re-enable constraints with CHECK to validate existing data.";

                    // Closing brackets are doubled so a name like a]b becomes a]]b and stays
                    // inside its bracket-quoted identifier in the script; the display text above
                    // uses the raw names.
                    var safeSchema = schema.Replace("]", "]]");
                    var safeTableName = tableName.Replace("]", "]]");
                    // WITH CHECK CHECK CONSTRAINT ALL re-enables every foreign key and check
                    // constraint on the table and validates the existing rows, so the script fails
                    // if orphaned rows are present.
                    result.Script = AdvancedSqlContext.UseDatabase(db.Name) +
                        $"ALTER TABLE [{safeSchema}].[{safeTableName}] WITH CHECK CHECK CONSTRAINT ALL;\r\nGO\r\n";

                    findings.Add(result);
                }
            }
        }

        return findings;
    }

    /// <summary>
    /// Ordinal, case-insensitive match against the four built-in SQL Server database names.
    /// </summary>
    private static bool IsSystemDb(string name) =>
        string.Equals(name, "master", System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "model", System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "msdb", System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "tempdb", System.StringComparison.OrdinalIgnoreCase);
}
