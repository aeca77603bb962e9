using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// An index that is uncompressed but big enough to be worth compressing — and
/// which one (ROW or PAGE) depends on whether the index's workload is
/// read-dominated or write-dominated.
///
/// SQL Server estimates the saving of each compression type
/// (<c>sp_estimate_data_compression_savings</c>); the collector records both as
/// metrics so this check reads the most recent one rather than re-running the
/// estimation itself. Within that, the choice is:
///   - PAGE when the index is read-mostly AND its PAGE estimate clears the
///     floor — PAGE saves more space/IO but its decompression CPU is paid on
///     every read, so it's preferred when reads dominate.
///   - ROW when ROW's saving clears the floor otherwise — ROW is the
///     low-risk option (helps write throughput, barely touches read CPU).
///   - PAGE when only PAGE's saving clears the floor.
///   - A PAGE-compressed index whose writes outnumber its reads heavily gets
///     a <b>downgrade</b> recommendation to ROW instead, which costs less CPU
///     per write.
/// Never recommends compressing a disabled or hypothetical index.
///
/// Scope, inherited up the resource tree:
///   - "largest" (default): only uncompressed indexes that clear the size floor.
///   - "all": every uncompressed index, regardless of size.
/// </summary>
public sealed class IndexUncompressedCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.index_uncompressed";

    private const string CompressionAttr = "db.mssql.database.table.index.data_compression_desc";
    private const string TypeIdAttr = "db.mssql.database.table.index.type_id";
    private const string IsDisabledAttr = "db.mssql.database.table.index.is_disabled";
    private const string IsHypotheticalAttr = "db.mssql.database.table.index.is_hypothetical";
    private const string SizeBytesMetric = "db.mssql.database.table.index.size_bytes";
    private const string RowSavingsMetric = "db.mssql.database.table.index.estimated_row_savings_pct";
    private const string PageSavingsMetric = "db.mssql.database.table.index.estimated_page_savings_pct";
    private const string TableCompressionAttr = "db.mssql.database.table.data_compression_desc";

    public const string MinSizeMbAttr = "db.mssql.maintenance.compression.min_size_mb";
    public const string ScopeAttr = "db.mssql.maintenance.compression.scope";
    public const string MinSavingsPctAttr = "db.mssql.maintenance.compression.min_savings_pct";

    private const double DefaultMinSizeMb = 100;
    private const double DefaultMinSavingsPct = 12;
    private const string None = "NONE";
    private const string Page = "PAGE";
    private const string Row = "ROW";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        // Disabled or hypothetical indexes hold no data to rebuild, so they are never flagged.
        if (targetResource.GetBool(IsDisabledAttr) == true || targetResource.GetBool(IsHypotheticalAttr) == true)
            return [];

        var typeId = targetResource.GetInt(TypeIdAttr);
        // Columnstore (5 = clustered, 6 = non-clustered): ROW/PAGE compression
        // doesn't apply to them.
        if (typeId is 5 or 6)
            return [];

        var compression = targetResource.GetAttribute(CompressionAttr);
        // No recorded compression means the state is unknown, and nothing is reported.
        if (string.IsNullOrEmpty(compression))
            return [];

        // An uncompressed non-clustered index on a compressed table: compressing the
        // table's heap/clustered index never reaches its non-clustered indexes.
        if (compression.Equals(None, StringComparison.OrdinalIgnoreCase) && typeId == 2)
        {
            var tableCompression = FindTableCompression(targetResource);
            // A table compression that is null or NONE means there is nothing to match, and the
            // check falls through to the normal rules.
            if (tableCompression is not null
             && !tableCompression.Equals(None, StringComparison.OrdinalIgnoreCase))
                return [BuildMismatchResult(checkType, targetResource, tableCompression)];
        }

        // Only NONE and PAGE indexes are acted on here; ROW is left as it is.
        var isNone = compression.Equals(None, StringComparison.OrdinalIgnoreCase);
        var isPageCompressed = compression.Equals(Page, StringComparison.OrdinalIgnoreCase);
        if (!isNone && !isPageCompressed)
            return [];

        // Without a size metric neither the size floor nor the message can be computed.
        if (targetResource.GetMetricLong(SizeBytesMetric) is not { } indexSizeBytes)
            return [];

        // The size floor applies to compressing only, and is skipped when the scope is "all".
        if (isNone)
        {
            // The scope defaults to "largest". Any value other than "all", including a
            // misspelling, keeps the size floor.
            var scope = ResolveInherited(targetResource, ScopeAttr) ?? "largest";
            if (!scope.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                var minSizeMb = ResolveInheritedDouble(targetResource, MinSizeMbAttr) ?? DefaultMinSizeMb;
                // Bytes are converted to MiB for comparison. For example, 104,857,600 bytes is 100
                // MB and just meets the default floor.
                if (indexSizeBytes / (1024.0 * 1024) < minSizeMb)
                    return [];
            }
        }

        // Both estimates are required, even for a PAGE index that only uses the ROW figure.
        if (targetResource.GetLatestMetric(RowSavingsMetric) is not { } rowSavingPct
         || targetResource.GetLatestMetric(PageSavingsMetric) is not { } pageSavingPct)
            return [];

        // An observation that is not usable (too little data to judge) suppresses the result
        // rather than deciding on weak counters.
        var observation = UsageStats.Observe(serverResource, targetResource);
        if (!observation.IsUsable)
            return [];

        if (UsageStats.TryRead(targetResource) is not { } usage)
            return [];

        // A tie counts as read-mostly, so equal reads and writes never lead to a downgrade.
        var isReadMostly = usage.Updates <= usage.TotalReads;

        // A PAGE-compressed index is only ever considered for a downgrade to ROW.
        if (isPageCompressed)
        {
            // PAGE indexes leave here, so the savings floor and the size floor below never apply
            // to them.
            var downgrade = BuildDowngradeResultIfWarranted(
                checkType, serverResource, targetResource, rowSavingPct, usage, isReadMostly, observation);
            return downgrade is null ? [] : [downgrade];
        }

        var minSavingsPct = ResolveInheritedDouble(targetResource, MinSavingsPctAttr) ?? DefaultMinSavingsPct;
        // The floor is tested against the better estimate first, so an index where neither
        // estimate clears it returns early.
        var bestSaving = Math.Max(rowSavingPct, pageSavingPct);
        if (bestSaving < minSavingsPct)
            return [];

        string suggestedCompression;
        if (isReadMostly && pageSavingPct >= minSavingsPct)
        {
            // Reads dominate writes and PAGE's saving clears the floor — the only case
            // where its heavier decompression CPU is worth picking over ROW.
            suggestedCompression = Page;
        }
        else if (rowSavingPct >= minSavingsPct)
        {
            // Write-heavy (or read-mostly but PAGE's saving alone doesn't clear the
            // floor) and ROW's saving clears it — ROW is the
            // low-risk default.
            suggestedCompression = Row;
        }
        else if (pageSavingPct >= minSavingsPct)
        {
            // Write-heavy, but only PAGE's saving clears the floor.
            suggestedCompression = Page;
        }
        else
        {
            return [];
        }

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Status = "Compress",
            Severity = 8,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0x19, 0x76, 0xD2),
        };

        // This is the same MiB conversion used for the size floor, so the message agrees with that
        // threshold.
        var indexSizeMb = indexSizeBytes / (1024.0 * 1024);
        result.AddOutputText(
            $"Index [{targetResource.Name}] is {indexSizeMb:N0} MB and uncompressed — "
            + $"{suggestedCompression} compression is estimated to save {(suggestedCompression == Page ? pageSavingPct : rowSavingPct):N0}%.");
        result.AddFinding(
            $"Estimated savings: ROW {rowSavingPct:N0}%, PAGE {pageSavingPct:N0}% "
            + $"— minimum required to act: {minSavingsPct:N0}%.");
        result.AddFinding(
            $"Activity: {usage.TotalReads:N0} reads (seeks {usage.Seeks:N0}, scans {usage.Scans:N0}, "
            + $"lookups {usage.Lookups:N0}), {usage.Updates:N0} writes.");
        if (suggestedCompression == Page && isReadMostly)
        {
            result.AddFinding(
                $"Chose PAGE: this index is read-mostly (writes don't exceed reads) and its PAGE "
                + $"estimate ({pageSavingPct:N0}%) clears the floor, so the larger size/IO reduction is worth "
                + "the extra CPU cost.");
        }
        else if (suggestedCompression == Row && pageSavingPct >= minSavingsPct)
        {
            result.AddFinding(
                $"Chose ROW over PAGE: although PAGE would save more ({pageSavingPct:N0}% vs {rowSavingPct:N0}%), "
                + "writes to this index outnumber reads, so the lower-CPU-cost ROW "
                + "compression is the safer default.");
        }
        else if (suggestedCompression == Row)
        {
            result.AddFinding(
                $"Chose ROW: the low-risk default — it helps write throughput and barely touches read CPU.");
        }
        else
        {
            result.AddFinding(
                $"Chose PAGE: ROW's estimated saving ({rowSavingPct:N0}%) doesn't clear the {minSavingsPct:N0}% "
                + "floor, so PAGE is the only option worth the CPU cost despite the index's activity.");
        }

        // Evidence severity matches the result's Severity of 8.
        result.Evidence = observation.EvidenceOnly(8);

        // The percentages use invariant culture here, while the other numbers follow the current
        // culture.
        result.OutputTooltip =
            $"Index: [{targetResource.Name}]\r\n"
            + $"Size: {indexSizeMb:N0} MB, currently uncompressed\r\n"
            + $"Estimated savings: ROW {rowSavingPct.ToString("N0", CultureInfo.InvariantCulture)}%, "
            + $"PAGE {pageSavingPct.ToString("N0", CultureInfo.InvariantCulture)}%\r\n"
            + $"Reads: {usage.TotalReads:N0}, Writes: {usage.Updates:N0}\r\n\r\n"
            + $"Recommended: rebuild with {suggestedCompression} compression.";

        // The rebuild script is ONLINE only when the server reports support for it.
        var onlineSupported = SqlServerCapabilities.For(serverResource).OnlineIndexRebuild.Supported;
        result.Script = AdvancedSqlContext.RebuildIndex(targetResource, onlineSupported, suggestedCompression);
        return [result];
    }

    /// <summary>
    /// A PAGE-compressed index that is written far more often than it is read (at least
    /// 100,000 writes and ten times its reads) gets a recommendation to rebuild with ROW
    /// compression, which costs less CPU per write. <paramref name="rowVsCurrentPct"/> is
    /// the ROW saving estimate: negative means ROW would cost space, positive means it
    /// would save more.
    /// </summary>
    private static CheckResult? BuildDowngradeResultIfWarranted(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode targetResource,
        double rowVsCurrentPct,
        UsageStats.Counters usage,
        bool readMostly,
        UsageStats.Observation observation)
    {
        // Three gates apply. The index must not be read-mostly, must have at least 100,000 writes,
        // and must have writes of at least ten times its reads. For example, 150,000 writes and
        // 14,000 reads qualifies.
        if (readMostly)
            return null;

        if (usage.Updates < 100_000L)
            return null;

        if (usage.Updates < usage.TotalReads * 10.0)
            return null;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Status = "Decompress",
            Severity = 8,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0x19, 0x76, 0xD2),
        };

        // Zero reads shows a ratio of 0 rather than dividing by zero. Zero reads still passes the
        // gates above once there are 100,000 writes.
        var writeReadRatio = usage.TotalReads > 0 ? (double)usage.Updates / usage.TotalReads : 0;
        // A negative ROW estimate is shown as extra space cost, with the sign flipped for display.
        var savingText = rowVsCurrentPct < 0
            ? $"would cost about {-rowVsCurrentPct:N0}% more space"
            : $"would save a further {rowVsCurrentPct:N0}% space too";

        result.AddOutputText(
            $"Index [{targetResource.Name}] is PAGE-compressed but written {writeReadRatio:N0}× more often "
            + $"than it's read — ROW compression {savingText} and costs less CPU per write.");
        result.AddFinding(
            $"Reads: {usage.TotalReads:N0} (seeks {usage.Seeks:N0}, scans {usage.Scans:N0}, lookups {usage.Lookups:N0}).");
        result.AddFinding(
            $"Writes: {usage.Updates:N0} ({writeReadRatio:N0}× the reads) — every one pays PAGE's extra CPU cost.");
        result.AddFinding(
            $"Switching to ROW {savingText} on disk, in exchange for cheaper writes.");

        result.Evidence = observation.EvidenceOnly(8);

        result.OutputTooltip =
            $"Index: [{targetResource.Name}]\r\n"
            + $"Currently: PAGE compressed\r\n"
            + $"Reads: {usage.TotalReads:N0}, Writes: {usage.Updates:N0} ({writeReadRatio:N0}× the reads)\r\n"
            + $"Switching to ROW {savingText}\r\n\r\n"
            + "Recommended: rebuild with ROW compression.";

        var onlineSupported = SqlServerCapabilities.For(serverResource).OnlineIndexRebuild.Supported;
        result.Script = AdvancedSqlContext.RebuildIndex(targetResource, onlineSupported, Row);
        return result;
    }

    /// <summary>
    /// Non-clustered index, NONE-compressed while its table is compressed. No size,
    /// read or write thresholds: this fires whenever the mismatch exists, and the
    /// rebuild script applies the table's own compression to the index.
    /// </summary>
    private static CheckResult BuildMismatchResult(
        CheckType checkType,
        IResourceNode targetResource,
        string tableCompression)
    {
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Status = "Compress",
            Severity = 8,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0x19, 0x76, 0xD2),
        };

        result.AddOutputText(
            $"Index [{targetResource.Name}] is uncompressed, but its table is {tableCompression} compressed.");
        result.AddFinding(
            "An index rebuild only touches the object it targets — compressing a table's heap/clustered index never reaches its nonclustered indexes, so they silently drift out of sync.");
        result.AddFinding($"Rebuilding with {tableCompression} matches this index to the rest of the table.");

        // Capabilities come from the nearest "db.mssql" ancestor, because this path has no server
        // node passed in. With no such ancestor, the rebuild is treated as offline.
        var ancestor = AdvancedSqlContext.GetAncestorOfType(targetResource, "db.mssql");
        var onlineSupported = ancestor is not null && SqlServerCapabilities.For(ancestor).OnlineIndexRebuild.Supported;
        result.Script = AdvancedSqlContext.RebuildIndex(targetResource, onlineSupported, tableCompression);

        return result;
    }

    /// <summary>
    /// The enclosing table's reported compression, for the mismatch rule above.
    /// Null if it can't be resolved (collection predates the attribute, or no
    /// parent) — the caller then simply skips the mismatch result.
    /// </summary>
    private static string? FindTableCompression(IResourceNode index)
        => index.Parent?.GetAttribute(TableCompressionAttr);

    /// <summary>
    /// Per-index settings fall back up the resource tree (Table → Database →
    /// Server) when not set directly — so a user can set the size floor once
    /// for a whole database or server without repeating it on every table.
    /// </summary>
    private static string? ResolveInherited(IResourceNode node, string attributeType)
    {
        // The nearest non-empty value wins, so an empty string on a child does not hide a parent's
        // setting.
        for (var current = node; current is not null; current = current.Parent)
        {
            var value = current.GetAttribute(attributeType);
            if (!string.IsNullOrEmpty(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// NumberStyles.Any with invariant culture reads "1,000" as 1000. Unparsable text returns null,
    /// which makes the caller use its default.
    /// </summary>
    private static double? ResolveInheritedDouble(IResourceNode node, string attributeType)
        => double.TryParse(ResolveInherited(node, attributeType), NumberStyles.Any,
                           CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}
