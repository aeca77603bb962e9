using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// A non-clustered index that is written far more often than it is read — a steady
/// maintenance cost by comparison against a small reads tail.
///
/// Deliberately <b>not</b> an automatic drop: read/write activity alone can't tell a
/// highly selective index that earns its keep on few reads apart from one that almost
/// never helps, so the finding asks for a judgement call.
/// </summary>
public sealed class IndexWriteHeavyCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.index_write_heavy";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();
        // Only indexes that could be dropped are considered, because the attached script drops the
        // index.
        if (IndexRedundancy.CannotBeDropped(targetResource))
            return results;

        // An index whose drop would remove a guarantee (uniqueness, primary key) is a
        // different design question than "is this index paying for itself".
        if (IndexRedundancy.DropWouldRemoveAGuarantee(targetResource))
            return results;

        // Only ordinary non-clustered (type 2) indexes.
        if (targetResource.GetInt("db.mssql.database.table.index.type_id") != 2)
            return results;

        var observation = UsageStats.Observe(serverResource, targetResource);
        if (!observation.IsUsable)
            return results;

        if (UsageStats.TryRead(targetResource) is not { } usage)
            return results;

        // An unused index is the redundancy/unused check's finding, not this one — and
        // dividing by zero reads produces "infinitely write-heavy", which misleads.
        if (usage.TotalReads == 0)
            return results;

        // Too few writes to matter.
        if (usage.Updates < 100_000L)
            return results;

        // Writes must outnumber reads by the check's warning threshold (default 10×).
        var multiplier = checkType.Thresholds?.Warning ?? 10;
        if (usage.Updates < usage.TotalReads * multiplier)
            return results;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 8,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0x63, 0xC0, 0xDF),
        };

        // TotalReads is already known to be above zero here, so the zero branch never runs.
        var ratio = usage.TotalReads > 0 ? (double)usage.Updates / usage.TotalReads : 0;
        result.AddOutputText(
            $"Index [{targetResource.Name}] is written {ratio:N0}× more often than it is read.");
        result.AddFinding(
            $"Reads: {usage.TotalReads:N0} (seeks {usage.Seeks:N0}, scans {usage.Scans:N0}, lookups {usage.Lookups:N0})");
        result.AddFinding($"Writes: {usage.Updates:N0}");
        result.AddFinding(
            "Every insert, update and delete on the table maintains this index, and it is read comparatively rarely — so it may cost more than it returns.");
        result.AddFinding(
            "Worth a judgement call rather than an automatic drop: a highly selective index can earn its keep on few reads if those reads matter.");

        // The reclaimable-space line is added only when a size metric exists.
        if (IndexSpace.ReclaimableFinding(targetResource) is { } reclaimable)
            result.AddFinding(reclaimable);

        result.Evidence = observation.EvidenceOnly(8);

        result.OutputTooltip =
            $"Index: [{targetResource.Name}]\r\n"
            + $"Reads: {usage.TotalReads:N0}\r\n"
            + $"Writes: {usage.Updates:N0} ({ratio:N0}× the reads)\r\n\r\n"
            + "Review whether the queries this index serves justify maintaining it on every write.";

        // The script is offered as a drop, but the findings ask for review before running it.
        result.Script = AdvancedSqlContext.DropIndex(targetResource);
        results.Add(result);
        return results;
    }
}
