using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    /// Identifies non-clustered indexes that are rarely used (low read count) but still
    /// have maintenance overhead from INSERT/UPDATE/DELETE operations.
    ///
    /// Criteria applied:
    /// 1. The index can be dropped at all (IndexRedundancy.CannotBeDropped).
    /// 2. Dropping it would not remove a UNIQUE or PRIMARY KEY guarantee
    ///    (IndexRedundancy.DropWouldRemoveAGuarantee).
    /// 3. The usage observation for this index is usable.
    /// 4. Total reads are above zero and under a small threshold.
    /// 5. Updates exceed reads (write-heavy).
    /// </summary>
    public sealed class IndexRarelyUsedCheck : IAdvancedCheck
    {
        // A conservative definition of "barely used".
        const long RareReadThreshold = 50;

        public string CheckTypeName => "db.mssql.index_rarely_used";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource,
            IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            // Cheapest exclusions come first, so usage counters are only read for indexes that
            // could actually be dropped.
            if (IndexRedundancy.CannotBeDropped(targetResource))
                return results;

            // Do not suggest dropping an index whose removal would relax a uniqueness guarantee.
            if (IndexRedundancy.DropWouldRemoveAGuarantee(targetResource))
                return results;

            // Usage counters are only trusted when the shared observation says they are usable.
            var observation = UsageStats.Observe(serverResource, targetResource);
            // Both the observation and the raw counters must be present; either one missing
            // suppresses the finding.
            if (!observation.IsUsable)
                return results;

            if (UsageStats.TryRead(targetResource) is not { } usage)
                return results;

            var seeks   = usage.Seeks;
            var scans   = usage.Scans;
            var lookups = usage.Lookups;
            var updates = usage.Updates;

            var reads = usage.TotalReads;

            // Zero reads are excluded, leaving untouched indexes to another rule; 49 reads and 50
            // updates qualifies, while 49 reads and 49 updates does not.
            if (reads == 0 || reads >= RareReadThreshold || updates <= reads)
                return results;

            var result = new CheckResult(checkType)
            {
                ResourceId         = targetResource.ResourceId,
                ResourceName       = targetResource.Name,
                ObjectIdentifier   = targetResource.FullPath,
                Inactive           = false,
                Foreground         = System.Drawing.Color.White,
                Background         = System.Drawing.Color.FromArgb(0xF0, 0x54, 0x1E)
            };

            result.AddOutputText($"Index [{targetResource.Name}] is rarely used ({reads:N0} total reads).");
            result.AddFinding($"Seeks: {seeks:N0}, Scans: {scans:N0}, Lookups: {lookups:N0} (total reads: {reads:N0})");
            result.AddFinding($"Updates: {updates:N0} (write maintenance cost far exceeds read benefit)");
            result.AddFinding("This non-clustered index is read only occasionally but maintained on every write. Review whether it's still needed.");
            // The space the drop would free, when it is known.
            var reclaimed = IndexSpace.ReclaimableFinding(targetResource);
            if (reclaimed is not null)
                result.AddFinding(reclaimed);

            // The observation adds its own context about how trustworthy the counters are to the
            // result.
            observation.ApplyTo(result, 12);
            result.OutputTooltip = $"Index: [{targetResource.Name}]\r\n" +
                                   $"Reads: {reads:N0} (seeks={seeks:N0}, scans={scans:N0}, lookups={lookups:N0})\r\n" +
                                   $"Writes: {updates:N0}\r\n\r\n" +
                                   "Verify this reflects a full business cycle before dropping.";

            // The suggested script drops the index outright; the tooltip above asks the user to
            // check a full business cycle first.
            result.Script = AdvancedSqlContext.DropIndex(targetResource);

            results.Add(result);
            return results;
        }
    }
}
