using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects max server memory configurations that exceed physical memory or
/// the SQL Server edition's memory ceiling — both cause the same critical
/// condition (Windows paging SQL Server's buffer pool to disk).
///
/// Microsoft recommendation: https://learn.microsoft.com/sql/database-engine/configure-windows/server-memory-server-configuration-options
/// "set max server memory to a value equal to or slightly lower than the SQL Server working set"
/// </summary>
public sealed class MaxMemoryHighCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.max_memory_greater_than_physical";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Instance-level attributes — read from the target (mssqlserver) resource
        var maxMemoryMb = targetResource.GetDouble("db.mssql.max_server_memory_mb");
        if (maxMemoryMb == null)
            return results;

        var physicalMemoryGb = targetResource.GetDouble("host.total_physical_memory_gb");
        if (physicalMemoryGb == null)
            return results;

        var maxMemory = maxMemoryMb.Value;
        // The physical attribute is in GB while max memory is in MB; 64 GB becomes 65536 MB.
        var physicalMb = physicalMemoryGb.Value * 1024.0;

        // Effective ceiling: physical RAM, or the edition's memory limit if that is lower.
        var editionLimitMb = AdvancedSqlContext.GetEditionMemoryLimitMb(serverResource);
        var effectiveCeilingMb = editionLimitMb.HasValue
            ? Math.Min(physicalMb, (double)editionLimitMb.Value)
            : physicalMb;

        // Only over-allocation is reported here; a non-positive ceiling means no usable data and
        // produces no finding.
        if (effectiveCeilingMb <= 0 || maxMemory <= effectiveCeilingMb)
            return results;

        // Recommended value: (physical - 4 GB) * 0.9 or 3/4 of physical, whichever is greater.
        var recommendedMb = Math.Max((physicalMb - 4096.0) * 0.9, physicalMb * 0.75);
        if (editionLimitMb.HasValue)
            recommendedMb = Math.Min(recommendedMb, editionLimitMb.Value);

        var recommendedRounded = (int)Math.Round(recommendedMb);

        // Ensure recommended is non-negative and meaningful
        if (recommendedRounded <= 0)
            recommendedRounded = (int)Math.Round(physicalMb * 0.75);

        var physicalGb = physicalMb / 1024.0;
        var maxMemoryGb = maxMemory / 1024.0;
        var recommendedGb = recommendedRounded / 1024.0;
        var exceedsEditionLimit = editionLimitMb.HasValue && maxMemory > editionLimitMb.Value;
        // Exceeding the edition limit outranks exceeding physical memory, even when both are
        // exceeded.
        var severity = exceedsEditionLimit ? 22 : 21;   // Critical (edition limit) / Critical (physical)

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = exceedsEditionLimit
                ? Color.FromArgb(207, 0, 15)    // red — edition ceiling
                : Color.FromArgb(240, 84, 30)   // red-orange — physical memory
        };

        result.AddOutputText($"Max server memory ({maxMemory:N0} MB) exceeds {(exceedsEditionLimit ? "edition limit" : "physical memory")} ({effectiveCeilingMb:N0} MB).");
        result.AddFinding($"Current: max server memory = {maxMemory:N0} MB ({maxMemoryGb:N1} GB)");
        result.AddFinding($"Physical memory: {physicalMb:N0} MB ({physicalGb:N1} GB)");
        if (editionLimitMb.HasValue)
            result.AddFinding($"Edition limit: {editionLimitMb.Value:N0} MB ({editionLimitMb.Value / 1024:N0} GB)");
        result.AddFinding($"Recommended: max server memory = {recommendedRounded:N0} MB ({recommendedGb:N1} GB)");
        result.AddFinding("Excessive memory configuration causes Windows to page SQL Server's buffer pool to disk.");

        result.OutputTooltip =
            $"Current: {maxMemory:N0} MB\r\n" +
            $"Physical: {physicalMb:N0} MB\r\n" +
            (editionLimitMb.HasValue ? $"Edition Limit: {editionLimitMb.Value:N0} MB\r\n" : "") +
            $"Recommended: {recommendedRounded:N0} MB\r\n\r\n" +
            "When max server memory exceeds the effective ceiling (physical RAM or edition limit), " +
            "SQL Server will attempt to allocate more memory than is available, causing severe performance degradation.";

        // Generate fix script with GO statements
        result.Script = AdvancedSqlContext.SpConfigure("max server memory (MB)", recommendedRounded.ToString());

        results.Add(result);
        return results;
    }
}
