/*
 * Reports a server whose CPU affinity type is anything other than AUTO and supplies a script that
 * resets both CPU affinity and the I/O affinity mask. Run produces at most one result. It stays
 * silent when the affinity attribute was not captured or already reads AUTO.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags manual CPU affinity configuration. When affinity_type is AUTO,
/// SQL Server uses all available CPUs for scheduling. A manual affinity mask restricts SQL
/// Server to specific processors, potentially leaving cores idle or overloaded.
/// </summary>
public sealed class AffinityTypeManualCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.affinity_type_manual";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();

        // Only targetResource is read; serverResource is not used by this check.
        var affinityType = targetResource.GetAttribute("db.mssql.affinity_type_desc");
        // A missing attribute means there is no data, which is kept apart from an unhealthy value.
        if (affinityType is null)
        {
            return findings; // attribute not captured — silent
        }

        // Any other text, for example "MANUAL", falls through and produces the finding, with that
        // text echoed back verbatim.
        if (string.Equals(affinityType, "AUTO", StringComparison.OrdinalIgnoreCase))
        {
            return findings; // healthy — silent
        }

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 20,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30)
        };

        result.AddOutputText($"CPU affinity is set to {affinityType}.");
        result.AddFinding($"Current: affinity_type = {affinityType}");
        result.AddFinding("Recommended: affinity_type = AUTO");
        result.AddFinding("Manual CPU affinity limits SQL Server to specific processors, reducing available compute resources.");
        result.OutputTooltip =
            $"Current: affinity_type = {affinityType}\r\n" +
            "Recommended: affinity_type = AUTO\r\n\r\n" +
            "Unless there is a specific reason (e.g., co-located workloads), AUTO affinity allows SQL Server " +
            "to use all available CPUs for optimal performance.";

        // Plain string concatenation; the GO separators split the script into batches. The I/O
        // mask reset is wrapped in the show-advanced-options on/off pair, because that option can
        // only be set while advanced options are visible.
        var sb = "USE [master];\r\nGO\r\n\r\n";
        sb += "-- Reset processor affinity back to auto\r\n";
        sb += "ALTER SERVER CONFIGURATION SET PROCESS AFFINITY CPU = AUTO;\r\nGO\r\n\r\n";
        sb += "-- Reset I/O affinity mask (if set)\r\n";
        sb += "EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n";
        sb += "RECONFIGURE;\r\nGO\r\n";
        sb += "EXEC sp_configure 'affinity I/O mask', 0;\r\n";
        sb += "RECONFIGURE WITH OVERRIDE;\r\nGO\r\n";
        sb += "EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n";
        sb += "RECONFIGURE;\r\nGO\r\n";
        result.Script = sb;

        findings.Add(result);
        return findings;
    }
}
