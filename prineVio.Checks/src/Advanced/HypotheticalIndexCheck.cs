/*
 * Reports hypothetical indexes, which SQL Server keeps only as metadata after a tuning what-if
 * analysis. It walks every database, table and index below the target resource and produces one
 * warning result for each index whose hypothetical flag is set. Each result carries output text,
 * findings, a tooltip and a script that drops the index. Indexes that are not flagged produce
 * nothing, so a clean target returns an empty list.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Hypothetical indexes are statistics objects SQL Server creates while the Database Engine
/// Tuning Advisor runs a what-if analysis. They are never maintained and never used, but
/// they persist across restarts and contribute to AutoStatistics thresholds.
/// </summary>
public sealed class HypotheticalIndexCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tbl_hypothetical_indexes";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // The nesting follows the resource tree of database, then table, then index. The database
        // and table names are kept in scope so the messages can show the full [database].[table]
        // path.
        foreach (var database in targetResource.ChildrenOfType("db.mssql.database"))
            foreach (var table in database.ChildrenOfType("db.mssql.database.table"))
                foreach (var index in table.ChildrenOfType("db.mssql.database.table.index"))
                {
                    // GetBool gives a nullable bool, so comparing it with true skips both false
                    // and a missing attribute. Only an explicit true is reported.
                    if (index.GetBool("db.mssql.database.table.index.is_hypothetical") != true)
                        continue;

                    // The "unknown" fallback keeps the findings and tooltip readable when the
                    // collector stored no key list.
                    var keys = index.GetAttribute("db.mssql.database.table.index.key_columns") ?? "unknown";

                    var result = new CheckResult(checkType)
                    {
                        ResourceId = index.ResourceId,
                        ResourceName = index.Name,
                        ObjectIdentifier = index.FullPath,
                        Severity = Severity.Warning,
                        Inactive = false,
                        Foreground = Color.White,
                        Background = Color.FromArgb(240, 84, 30)
                    };

                    result.AddOutputText($"Hypothetical index [{index.Name}] on [{database.Name}].[{table.Name}].");
                    result.AddFinding($"Index: [{index.Name}] on [{database.Name}].[{table.Name}]");
                    result.AddFinding($"Key columns: {keys}");
                    result.AddFinding("Current: is_hypothetical = True");
                    result.AddFinding("Hypothetical indexes are DTA artefacts and should be dropped.");
                    result.OutputTooltip = $"Index: [{index.Name}]\r\n"
                           + $"Table: [{database.Name}].[{table.Name}]\r\n"
                           + $"Key columns: {keys}\r\n\r\n"
                           + "Hypothetical indexes exist only in metadata and are never used by the query optimizer.";
                    // The drop script is built from the index node itself, so running it targets
                    // the same object that ResourceId and FullPath identify.
                    result.Script = AdvancedSqlContext.DropIndex(index);

                    results.Add(result);
                }

        // The list is empty when no hypothetical index is found.
        return results;
    }
}
