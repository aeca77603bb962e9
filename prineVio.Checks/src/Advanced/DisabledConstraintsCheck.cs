#if PRINEVIO_ENTERPRISE
using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags user tables with disabled CHECK constraints. Reads the
/// <c>db.mssql.database.table.disabled_check_constraint_count</c> attribute of every table
/// in the user databases and evaluates it in C#.
/// </summary>
/// <remarks>
/// Disabled constraints allow invalid data to enter tables, which can lead to
/// runtime errors or incorrect query results. The optimizer also ignores
/// disabled constraints when simplifying queries.
/// </remarks>
public sealed class DisabledConstraintsCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tbl_disabled_check_constraints";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
        {
            if (IsSystemDb(db.Name)) continue;

            foreach (var table in db.ChildrenOfType("db.mssql.database.table"))
            {
                var count = table.GetInt("db.mssql.database.table.disabled_check_constraint_count");
                if (!count.HasValue || count.Value <= 0) continue;

                int disabledCount = count.Value;
                string schemaName = AdvancedSqlContext.GetSchemaName(table);
                string tableName = AdvancedSqlContext.GetTableName(table);

                var result = new CheckResult(checkType)
                {
                    ResourceId = table.ResourceId,
                    ResourceName = table.Name,
                    ObjectIdentifier = table.FullPath,
                    Severity = 16,
                    Inactive = false,
                    Foreground = Color.White,
                    Background = Color.FromArgb(0xF0, 0x54, 0x1E),
                };

                result.AddOutputText($"{disabledCount} disabled CHECK constraint(s) on [{db.Name}].[{schemaName}].[{tableName}].");
                result.AddFinding($"Table: [{db.Name}].[{schemaName}].[{tableName}]");
                result.AddFinding($"Disabled CHECK constraints: {disabledCount}");
                result.AddFinding("Disabled constraints allow invalid data and prevent optimizer from using constraint-based simplifications.");
                result.OutputTooltip =
                    $"Table: [{db.Name}].[{schemaName}].[{tableName}]\r\n" +
                    $"Disabled: {disabledCount}\r\n\r\n" +
                    $"Re-enable constraints with CHECK to validate existing data.";

                string sn = schemaName.Replace("]", "]]");
                string tn = tableName.Replace("]", "]]");
                result.Script = AdvancedSqlContext.UseDatabase(db.Name) +
                    $"ALTER TABLE [{sn}].[{tn}] WITH CHECK CHECK CONSTRAINT ALL;\r\nGO\r\n";

                findings.Add(result);
            }
        }

        return findings;
    }

    private static bool IsSystemDb(string name) =>
        string.Equals(name, "master", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "model", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase);
}
#endif
