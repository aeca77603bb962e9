/*
 * Flags an instance whose configured max server memory sits well below a computed target, and
 * returns at most one Warning result with an sp_configure script that sets that target. The target
 * is host physical memory minus 4 GB, times 0.9, lowered to the edition limit when one is known.
 * The edition limit is read from the server resource, while both memory attributes come from the
 * target resource. An empty list means either attribute is missing or unparsable, the setting is
 * close enough, or the target is not positive.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects when max server memory is configured below the recommended value.
/// Low memory causes unnecessary paging and reduces buffer cache effectiveness.
/// </summary>
public sealed class MaxMemoryLowCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.max_memory_low";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var maxMemoryMb = targetResource.GetDouble("db.mssql.max_server_memory_mb");
        var physicalMemoryGb = targetResource.GetDouble("host.total_physical_memory_gb");

        if (maxMemoryMb == null || physicalMemoryGb == null)
            return results;

        var maxMemory = maxMemoryMb.Value;
        var physicalMb = physicalMemoryGb.Value * 1024.0;

        // Effective ceiling: (physical RAM - 4 GB) * 0.9, or the edition's own limit if that is lower.
        var editionLimitMb = AdvancedSqlContext.GetEditionMemoryLimitMb(serverResource);
        // Example: 32 GB physical is 32768 MB, so (32768 - 4096) * 0.9 = 25804.8 MB when no lower
        // edition limit applies.
        var effectiveCeilingMb = editionLimitMb.HasValue
            ? Math.Min((physicalMb - 4096.0) * 0.9, (double)editionLimitMb.Value)
            : (physicalMb - 4096.0) * 0.9;

        // Check if max memory is significantly lower than recommended
        var threshold = effectiveCeilingMb - (maxMemory * 0.05); // 5% buffer
        
        // On hosts with 4 GB or less the target is zero or negative, so no result is produced even
        // though any configured value would fall below it.
        if (maxMemory >= threshold || effectiveCeilingMb <= 0)
            return results;

        // The rounded target drives the message, the findings and the script, so all three show
        // the same number (25805 in the example).
        var recommendedMb = (int)Math.Round(effectiveCeilingMb);

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 16,  // 🟠 Warning
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30)
        };

        result.AddOutputText($"Max server memory is {maxMemory:N0} MB, below recommended {recommendedMb:N0} MB.");
        result.AddFinding($"Current: max server memory = {maxMemory:N0} MB");
        result.AddFinding($"Physical memory: {physicalMb:N0} MB");
        if (editionLimitMb.HasValue)
            result.AddFinding($"Edition limit: {editionLimitMb.Value:N0} MB ({editionLimitMb.Value / 1024:N0} GB)");
        result.AddFinding($"Recommended: max server memory = {recommendedMb:N0} MB");
        result.AddFinding("Formula: min((PhysicalMemory - 4 GB) * 0.9, EditionLimit), leaving room for the OS.");

        result.OutputTooltip =
            $"Current: {maxMemory:N0} MB\r\n" +
            $"Physical: {physicalMb:N0} MB\r\n" +
            (editionLimitMb.HasValue ? $"Edition Limit: {editionLimitMb.Value:N0} MB\r\n" : "") +
            $"Recommended: {recommendedMb:N0} MB\r\n\r\n" +
            "The configured max server memory is more than 5% below the recommended value.";

        // Generate fix script with GO statements
        result.Script = AdvancedSqlContext.SpConfigure("max server memory (MB)", recommendedMb.ToString());

        results.Add(result);
        return results;
    }
}
