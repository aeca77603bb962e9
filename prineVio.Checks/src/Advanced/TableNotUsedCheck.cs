/*
 * Flags a table as unused when a usable usage-statistics observation shows zero reads across its
 * indexes and its cached row count is zero. No result is produced if the table has no index
 * children, if the observation is not usable, or if the read total cannot be obtained. It is also
 * skipped if either value is non-zero or the row count is missing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class TableNotUsedCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.table_not_used";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var outputs = new List<CheckResult>();

        var indexes = targetResource.ChildrenOfType("db.mssql.database.table.index").ToList();
        if (indexes.Count == 0)
            return outputs;

        var observation = UsageStats.Observe(serverResource, targetResource);
        if (!observation.IsUsable)
            return outputs;

        // The property pattern both tests for null and binds the read total. An unavailable total
        // ends the check without a result.
        if (UsageStats.TryReadTableReads(indexes) is not { } reads)
            return outputs;

        var rowCount = targetResource.GetMetricLong("db.mssql.database.table.row_count");

        // Because the row count is nullable, a missing metric compares unequal to 0L. The table is
        // then left unreported rather than assumed empty.
        if (rowCount == 0L && reads == 0L)
        {
            var result = new CheckResult(checkType)
            {
                ResourceId = targetResource.ResourceId,
                ResourceName = targetResource.Name,
                ObjectIdentifier = targetResource.FullPath,
                Severity = 8,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(99, 192, 223)
            };

            result.AddOutputText($"Table [{targetResource.Name}] is not used.");
            result.AddFinding("Row count: 0");
            result.AddFinding("Total reads across all indexes: 0");
            result.AddFinding("This table has no rows and no read activity — it may be obsolete.");
            // The evidence is taken from the same observation that passed the usability test
            // above.
            result.Evidence = observation.EvidenceOnly(8);

            result.OutputTooltip =
                $"Table: [{targetResource.Name}]\r\n" +
                "Rows: 0\r\n" +
                "Reads: 0";

            outputs.Add(result);
        }

        return outputs;
    }
}
