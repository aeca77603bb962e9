/*
 * Follows the same steps as the checksum check, applied to the backup compression default option.
 * It returns one result when the attribute is present but not read as true, and none when it is
 * absent or true. The script comes from AdvancedSqlContext.SpConfigure with the option set to 1.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class BackupCompressionDefaultCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.backup_compression_default";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var value = targetResource.GetAttribute("db.mssql.backup_compression_default");
        // Absence and a true value both return the empty list: the first leaves nothing to judge,
        // and the second means the option is already on.
        if (value == null)
            return results;

        var isSet = targetResource.GetBool("db.mssql.backup_compression_default");
        if (isSet == true)
            return results;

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

        priorityResult.AddOutputText("Backup compression default is disabled.");

        // The reported current value is fixed text, 0, not the raw attribute.
        priorityResult.AddFinding($"Current: backup compression default = 0 (disabled)");
        priorityResult.AddFinding($"Recommended: backup compression default = 1 (enabled)");
        priorityResult.AddFinding(
            "Compressed backups are typically 60-80% smaller and complete faster due to reduced I/O.");

        priorityResult.OutputTooltip =
            $"Current: 0 (disabled)\r\n" +
            $"Recommended: 1 (enabled)\r\n\r\n" +
            $"Backup compression significantly reduces backup time and storage requirements. " +
            $"On modern multi-core systems, the additional CPU overhead is negligible compared " +
            $"to the I/O savings. This is especially beneficial for large databases and " +
            $"network backups.";

        priorityResult.Script = AdvancedSqlContext.SpConfigure("backup compression default", "1");

        results.Add(priorityResult);
        return results;
    }
}
