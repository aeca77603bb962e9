/*
 * Scans every index of every table of every database under the target and emits one CheckResult
 * per index flagged as disabled, leaving out heaps. Each result lists the index's key columns and
 * a rebuild script whose form depends on whether the server supports online index rebuilds.
 */
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects indexes that have been disabled. Disabled indexes consume storage but
/// provide no query performance benefit and can be dropped or rebuilt.
/// </summary>
public sealed class DisabledIndexCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tbl_disabled_indexes";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();
        // Looked up once per run from the server resource, not once per index, and passed to every
        // rebuild script.
        var canOnlineRebuild = SqlServerCapabilities.For(serverResource).OnlineIndexRebuild.Supported;

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
            foreach (var table in db.ChildrenOfType("db.mssql.database.table"))
                foreach (var index in table.ChildrenOfType("db.mssql.database.table.index"))
        {
            // A missing flag reads as not disabled, because only an explicit true passes the
            // comparison.
            var isDisabled = index.GetBool("db.mssql.database.table.index.is_disabled") == true;
            if (!isDisabled || index.GetInt("db.mssql.database.table.index.type_id") == 0) continue; // skip heaps

            // Falls back to the text unknown when the key-column attribute is null, and the
            // findings and tooltip show that text.
            var keyCols = index.GetAttribute("db.mssql.database.table.index.key_columns") ?? "unknown";
            var result = new CheckResult(checkType)
            {
                ResourceId = index.ResourceId,
                ResourceName = index.Name,
                ObjectIdentifier = index.FullPath,
                Severity = 16,
                Inactive = false,
                Foreground = System.Drawing.Color.White,
                Background = System.Drawing.Color.FromArgb(240, 84, 30),
            };

            result.AddOutputText($"Disabled index [{index.Name}] on [{db.Name}].[{table.Name}].");
            result.AddFinding($"Index: [{index.Name}] on [{db.Name}].[{table.Name}]");
            result.AddFinding($"Key columns: {keyCols}");
            result.AddFinding($"Current: is_disabled = True");
            result.AddFinding("Disabled indexes consume storage but provide no query benefit.");

            result.OutputTooltip = $"Index: [{index.Name}]\r\n" +
                $"Table: [{db.Name}].[{table.Name}]\r\n" +
                $"Key columns: {keyCols}\r\n\r\n" +
                "Rebuild the index to re-enable it, or drop it if it's no longer needed.";

            // AdvancedSqlContext.RebuildIndex builds the script from the index node and the online
            // flag read at the top of Run.
            result.Script = AdvancedSqlContext.RebuildIndex(index, canOnlineRebuild);

            findings.Add(result);
        }

        return findings;
    }
}
