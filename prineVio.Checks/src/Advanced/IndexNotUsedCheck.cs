using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Finds non-clustered indexes that are maintained by writes but never read.
///
/// A result is only posted when the usage observation is usable, so a zero read count means no reads during the
/// period the observation covers.
/// </summary>
public sealed class IndexNotUsedCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.index_not_used";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        List<CheckResult> results = [];

        // Indexes that cannot be dropped, or whose drop would remove a guarantee, are never recommended for removal.
        if (IndexRedundancy.CannotBeDropped(targetResource))
        {
            return results;
        }

        if (IndexRedundancy.DropWouldRemoveAGuarantee(targetResource))
        {
            return results;
        }

        UsageStats.Observation observation = UsageStats.Observe(serverResource, targetResource);

        // Without a trustworthy observation, a zero means "we have never observed this index", not "nobody has read it".
        if (!observation.IsUsable)
        {
            return results;
        }

        // Counters missing despite a usable observation also mean no result, not zero reads.
        if (UsageStats.TryRead(targetResource) is not UsageStats.Counters counters)
        {
            return results;
        }

        long seeks = counters.Seeks;
        long scans = counters.Scans;
        long lookups = counters.Lookups;
        long updates = counters.Updates;

        // Reported only when there are no reads and at least one write; an index with neither is
        // not flagged.
        if (counters.TotalReads > 0 || updates == 0)
        {
            return results;
        }

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30),
        };

        result.AddOutputText("Index [" + targetResource.Name + "] is not used.");
        result.AddFinding($"Seeks: {seeks:N0}, Scans: {scans:N0}, Lookups: {lookups:N0} (total reads: 0)");
        result.AddFinding($"Updates: {updates:N0} (write maintenance cost with no read benefit)");
        result.AddFinding("This non-clustered index is being maintained by writes but never read. Consider dropping it.");
        // The space finding is optional and added only when IndexSpace returns text.
        string? reclaimable = IndexSpace.ReclaimableFinding(targetResource);
        if (reclaimable is not null)
        {
            result.AddFinding(reclaimable);
        }

        // Severity is set here, not in the initializer, at 16, through the observation.
        observation.ApplyTo(result, 16);

        result.OutputTooltip =
            $"Index: [{targetResource.Name}]\r\n"
            + $"Reads: 0 (seeks={seeks:N0}, scans={scans:N0}, lookups={lookups:N0})\r\n"
            + $"Writes: {updates:N0}\r\n\r\n"
            + "Dropping unused indexes saves storage and improves write performance.";

        result.Script = AdvancedSqlContext.DropIndex(targetResource);
        results.Add(result);
        return results;
    }
}
