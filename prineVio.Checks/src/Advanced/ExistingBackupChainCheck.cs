using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// A database is healthy while something outside prineVio is backing it up, and that is reported —
/// not altered.
/// </summary>
public sealed class ExistingBackupChainCheck : IAdvancedCheck
{
    private const string LastFullAttribute = "db.mssql.database.backup.last_full";
    private const string HoursSinceFullMetric = "db.mssql.database.backup.hours_since_full";

    /// <summary>
    /// What "the chain is active" means: a full backup taken within the last week.
    /// </summary>
    /// <remarks>
    /// Outside that window the note is suppressed.
    /// </remarks>
    private const double ActiveChainHours = 168;

    public string CheckTypeName => "db.mssql.backup.existing_chain_detected";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();

        // If prineVio is managing the chain there is nothing to say about it.
        if (BackupChainOwnership.Resolve(targetResource))
            return findings;

        var hoursSinceFull = targetResource.GetLatestMetric(HoursSinceFullMetric);
        // No metric, or a full backup older than 168 hours, gives no note; exactly 168 hours still
        // counts as active.
        if (hoursSinceFull is not { } age || age > ActiveChainHours)
            return findings;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 12,
            Inactive = false,
            Foreground = System.Drawing.Color.Black,
            Background = System.Drawing.Color.FromArgb(213, 232, 247),
        };

        result.AddOutputText($"[{targetResource.Name}] is already being backed up by something else.");
        result.AddFinding($"Its last full backup was {age:N0} hour(s) ago.");

        // The last-full attribute is optional and only added when it has text.
        var lastFull = targetResource.GetAttribute(LastFullAttribute);
        if (!string.IsNullOrWhiteSpace(lastFull))
            result.AddFinding($"Last full backup: {lastFull}.");

        result.AddFinding("prineVio is not managing this database's backups, so nothing here changes them and its restore chain is left exactly as it is.");
        result.AddFinding("To take them over, set a backup destination and switch backups on for this database. Until then this is only a note that the database is covered.");

        result.OutputTooltip =
            $"Last full backup: {age:N0} hour(s) ago\r\n" +
            "Managed by prineVio: no\r\n\r\n" +
            "Something outside prineVio is backing this database up. That is reported rather than changed: we do not alter a backup chain we were not asked to manage.";

        findings.Add(result);
        return findings;
    }
}
