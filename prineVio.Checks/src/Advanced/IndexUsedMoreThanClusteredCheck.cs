using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// A non-clustered index being read more than the clustered index on the same table —
/// a reliable tell that the clustering key isn't aligned with the table's dominant
/// access pattern.
/// </summary>
public sealed class IndexUsedMoreThanClusteredCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.index_used_more_than_clustered";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Only non-clustered indexes are compared: a heap (0) or the clustered index
        // itself (1) has nothing to compare against.
        var typeId = targetResource.GetInt("db.mssql.database.table.index.type_id");
        // A missing type id is skipped, as well as heaps and clustered indexes.
        if (typeId is null || typeId is 0 or 1)
            return results;

        // Primary keys are skipped.
        if (targetResource.GetBool("db.mssql.database.table.index.is_primary_key") == true)
            return results;

        var parent = targetResource.Parent;
        if (parent is null)
            return results;

        IResourceNode? clustered = null;
        // The first sibling of type 1 is taken as the clustered index; a table has at most one.
        foreach (var sibling in parent.ChildrenOfType("db.mssql.database.table.index"))
        {
            if (sibling.GetInt("db.mssql.database.table.index.type_id") == 1)
            {
                clustered = sibling;
                break;
            }
        }

        // A heap table has no clustered index to compare against, so nothing is reported.
        if (clustered is null)
            return results;

        // Not auto-actionable: this signals a design/workload misalignment,
        // not a mechanical defect.
        var nonclusteredReads = UsageStats.Read(targetResource).TotalReads;
        var clusteredReads = UsageStats.Read(clustered).TotalReads;
        // Zero reads is excluded so that an unused index is never reported here. Equal read counts
        // are also not flagged.
        if (nonclusteredReads == 0 || nonclusteredReads <= clusteredReads)
            return results;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 12,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0xF0, 0x54, 0x1E),
        };
        result.AddOutputText(
            $"Index [{targetResource.Name}] is read more than the clustered index [{clustered.Name}] on the same table.");
        result.AddFinding($"[{targetResource.Name}] reads: {nonclusteredReads:N0}");
        result.AddFinding($"[{clustered.Name}] (clustered) reads: {clusteredReads:N0}");
        result.AddFinding("This usually means the clustering key isn't aligned with the dominant access pattern.");

        result.OutputTooltip =
            $"Non-clustered [{targetResource.Name}]: {nonclusteredReads:N0} reads\r\n"
            + $"Clustered [{clustered.Name}]: {clusteredReads:N0} reads\r\n\r\n"
            + "Review whether the clustered index key should be realigned with the workload driving the non-clustered index.";

        // The comparison action lists the clustered index first, then this index.
        result.Actions.Add(IndexComparison.Action(
            "Compare Indexes",
            IndexComparison.Build(clustered, "Clustered"),
            IndexComparison.Build(targetResource, "Non-clustered")));

        results.Add(result);
        return results;
    }
}
