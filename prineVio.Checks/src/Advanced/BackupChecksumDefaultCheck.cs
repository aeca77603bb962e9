/*
 * Judges the backup checksum default setting held on the target resource. It returns one result
 * when the attribute exists but does not read as true, and an empty list otherwise. The result
 * carries a script from AdvancedSqlContext.SpConfigure that sets the option to 1.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class BackupChecksumDefaultCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.backup_checksum_default";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var value = targetResource.GetAttribute("db.mssql.backup_checksum_default");
        // A missing attribute yields no result, so only a value that is present can be reported as
        // disabled.
        if (value == null)
            return results;

        var isSet = targetResource.GetBool("db.mssql.backup_checksum_default");
        if (isSet == true)
            return results;

        // ResourceId and ObjectIdentifier come from the target resource, so the finding attaches
        // to whichever node the check was run against.
        var priorityResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 18,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(247, 148, 29),
        };

        priorityResult.AddOutputText("Backup checksum default is disabled.");

        // The findings and tooltip always say 0, whatever raw text made GetBool return something
        // other than true.
        priorityResult.AddFinding($"Current: backup checksum default = 0 (disabled)");
        priorityResult.AddFinding($"Recommended: backup checksum default = 1 (enabled)");
        priorityResult.AddFinding(
            "Without checksums, backup corruption may go undetected until a restore is attempted.");

        priorityResult.OutputTooltip =
            $"Current: 0 (disabled)\r\n" +
            $"Recommended: 1 (enabled)\r\n\r\n" +
            $"When enabled, every BACKUP command automatically includes WITH CHECKSUM, " +
            $"which verifies data integrity during both backup and restore. This detects " +
            $"torn pages and bad checksums that could indicate silent data corruption.";

        priorityResult.Script = AdvancedSqlContext.SpConfigure("backup checksum default", "1");

        results.Add(priorityResult);
        return results;
    }
}
