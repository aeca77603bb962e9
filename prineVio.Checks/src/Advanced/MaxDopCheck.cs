using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Microsoft docs: https://learn.microsoft.com/sql/database-engine/configure-windows/configure-the-max-degree-of-parallelism-server-configuration-option
///
/// Recommended configuration:
/// - Single NUMA node  →  SET max degree of parallelism = min(cpus, 8)
/// - Multiple NUMA     →  SET max degree of parallelism = min(cpus_per_numa, 8)
///                         (16 cap is for SQL Server 2017+)
/// </summary>
public sealed class MaxDopCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.max_degree_of_parallelism";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var currentValue = targetResource.GetInt("db.mssql.max_degree_of_parallelism");
        if (currentValue == null)
            return results;

        // A missing or non-positive count stops the check, which also keeps the per-NUMA division
        // in CalculateRecommendedMaxDop meaningful.
        var cpuCount = targetResource.GetInt("host.cpu_count");   // logical processors (CPU × cores)
        if (cpuCount == null || cpuCount.Value <= 0)
            return results;

        var current = currentValue.Value;
        var cpus = cpuCount.Value;

        // host.numa_node_count when published, else 1 (treated as a single NUMA node).
        var numaNodeCount = 1;
        var numa = targetResource.GetInt("host.numa_node_count");
        // Zero or negative NUMA counts are ignored, so numaNodeCount is always at least 1.
        if (numa is > 0)
            numaNodeCount = numa.Value;

        var sixteenCap = SqlServerCapabilities.For(targetResource).MaxDopSixteenPerNumaNode;
        var recommendedMaxDop = CalculateRecommendedMaxDop(cpus, numaNodeCount, sixteenCap.Supported);

        // MAXDOP = 0 is SQL Server default = unlimited
        var isUnlimited = current == 0;
        var isWithinLogicalCores = current <= cpus;  // compare TOTAL cores, not per-NUMA

        // ✅ Skip unlimited on small hosts (8 cores or fewer)
        if (isUnlimited && cpus <= 8)
            return results;

        // ✅ Skip if current equals recommended (no parallelism restrictions)
        if (current == recommendedMaxDop)
            return results;

        // ✅ Skip if current is within safe range AND not unlimited
        // Safe range: 1 <= current <= recommended (and never above the logical core count)
        if (!isUnlimited && current > 0 && current <= recommendedMaxDop && isWithinLogicalCores)
            return results;

        // ✅ Severity: Critical(18) for unlimited or exceeding all logical cores, Warning(16) otherwise
        var severity = (isUnlimited && cpus > 8) || !isWithinLogicalCores ? 18 : 16;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(247, 148, 29)   // orange — warning
        };

        var edition = sixteenCap.Supported ? "SQL Server 2017+" : "SQL Server";
        var cpuInfo = numaNodeCount > 1
            ? $"{cpus} logical cores across {numaNodeCount} NUMA nodes"
            : $"{cpus} logical cores on 1 NUMA node";

        result.AddOutputText($"MAXDOP is set to {current}{(isUnlimited ? " (unlimited)" : "")}.");
        result.AddFinding($"Current: max degree of parallelism = {current}{(isUnlimited ? " (unlimited)" : "")}");
        result.AddFinding($"Recommended: max degree of parallelism = {recommendedMaxDop}");
        result.AddFinding($"Server: {cpuInfo}, {edition}");

        if (isUnlimited)
            result.AddFinding("Unlimited parallelism can cause excessive resource contention and scheduler pressure.");
        else if (!isWithinLogicalCores)
            result.AddFinding($"Current value exceeds the number of logical cores ({cpus}).");

        result.OutputTooltip =
            $"Current: {current}\r\n" +
            $"Recommended: {recommendedMaxDop}\r\n" +
            $"CPU Cores: {cpus}\r\n" +
            $"NUMA Nodes: {numaNodeCount}\r\n\r\n" +
            "Microsoft recommendation: For single NUMA node, use min(cores, 8). " +
            "For multiple NUMA nodes, use min(cores per NUMA, 8) — or 16 for SQL Server 2017+.";

        // Generate fix script with GO statements
        result.Script = AdvancedSqlContext.SpConfigure("max degree of parallelism", recommendedMaxDop.ToString());

        results.Add(result);
        return results;
    }

    /// <summary>
    /// Single NUMA node  →  min(cpus, 8)
    /// Multiple NUMA nodes  →  min(cpus / numaCount, 8) — capped to 16 only when
    /// the SQL Server edition/version ceiling allows it (<paramref name="allowsSixteenPerNumaNode"/>,
    /// see <see cref="SqlServerCapabilities"/>).
    /// </summary>
    private static int CalculateRecommendedMaxDop(int cpuCount, int numaCount, bool allowsSixteenPerNumaNode)
    {
        if (numaCount <= 1)
        {
            // Single NUMA node — cap at 8
            return Math.Min(cpuCount, 8);
        }

        // Multiple NUMA nodes
        var cpusPerNuma = cpuCount / numaCount;
        var cap = allowsSixteenPerNumaNode ? 16 : 8;
        return Math.Min(cpusPerNuma, cap);
    }
}
