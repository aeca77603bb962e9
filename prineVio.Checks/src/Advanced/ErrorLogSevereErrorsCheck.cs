/*
 * Collects the target's error-log records at or above SevereThreshold and reports them as one
 * CheckResult for the whole node, or returns none when there are no such records. The result uses
 * severity 24 and a darker red than the other error-log checks. Its findings describe a single
 * entry, chosen by severity first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Counts error-log entries with SQL Server severity &gt;= 17.
/// Severity 17-19 are resource / internal errors; 20-25 are SQL Server errors
/// that indicate a serious problem — corruption, fatal session errors, or
/// system-state failures.
/// </summary>
public sealed class ErrorLogSevereErrorsCheck : IAdvancedCheck
{
    private const int SevereThreshold = 17;

    public string CheckTypeName => "db.mssql.errorlog.severe_errors";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        // Sorting by severity before time makes severe[0] the highest-severity entry, and the
        // newest among ties. So with a 23 at 10:00 and a 17 at 10:05, the findings describe the
        // 23.
        var severe = targetResource.Logs
            .Where(ErrorLogAnalysis.IsErrorLogLine)
            .Where(l => l.SeverityNumber >= SevereThreshold)
            .OrderByDescending(l => l.SeverityNumber)
            .ThenByDescending(l => l.TimestampUtc)
            .ToList();

        if (severe.Count == 0)
            return Array.Empty<CheckResult>();

        var latest = severe[0];
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 24,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(207, 0, 15),
        };

        // The count picks the word: 1 gives entry and 4 gives entries.
        result.AddOutputText($"{severe.Count} severe error-log entr{(severe.Count == 1 ? "y" : "ies")} (Error severity or worse) {ErrorLogAnalysis.WindowDescription}.");
        result.AddFinding($"At: {latest.TimestampUtc:O}");
        // The process and message findings are left out when the chosen entry lacks them; the body
        // is cut to 500 characters plus an ellipsis.
        if (!string.IsNullOrEmpty(latest.ScopeName))
            result.AddFinding($"Process: {latest.ScopeName}");
        if (!string.IsNullOrEmpty(latest.Body))
            result.AddFinding($"Message: {ErrorLogAnalysis.Truncate(latest.Body, 500)}");

        result.OutputTooltip =
            $"Severe error-log entries (severity >= 17): {severe.Count}\r\n" +
            "Severity 17-19 are resource / internal errors; 20-25 indicate SQL Server-level failures: " +
            "corruption, fatal session errors, system-state failures. Full text is in the Logs tab.";

        return new[] { result };
    }
}
