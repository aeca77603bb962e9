using System;
using System.Collections.Generic;
using System.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Shared scaffolding for the SQL Server error-log-interrogation advanced checks.
/// Each check scans the node's log records (source = "mssql.errorlog")
/// for a recognisable pattern and emits a one-CheckResult-per-node summary.
/// </summary>
public static class ErrorLogAnalysis
{
    /// <summary>
    /// Output texts say "in the last hour", but the records are not filtered by timestamp here, so
    /// the wording relies on the log set already matching that span.
    /// </summary>
    public static readonly TimeSpan LogWindow = TimeSpan.FromHours(1);
    public const string ErrorLogSource = "mssql.errorlog";
    public const string WindowDescription = "in the last hour";
    /// <summary>
    /// Count-of-matches summaries all report at severity 18.
    /// </summary>
    private const int WarningSeverity = 18;

    /// <summary>
    /// Returns whether a log record is a SQL Server error-log line.
    /// Records with no source are admitted as well.
    /// </summary>
    public static bool IsErrorLogLine(ResourceLogRecord log) =>
        string.IsNullOrEmpty(log.Source) ||
        string.Equals(log.Source, ErrorLogSource, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns all error-log lines whose body contains the given substring
    /// (case-insensitive). Most-recent first.
    /// </summary>
    public static List<ResourceLogRecord> MatchingLines(IResourceNode node, string pattern) =>
        node.Logs
            .Where(IsErrorLogLine)
            .Where(l => !string.IsNullOrEmpty(l.Body) &&
                        l.Body!.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(l => l.TimestampUtc)
            .ToList();

    /// <summary>
    /// Emits the one-per-node summary CheckResult for a count-of-matches check,
    /// or an empty list if no matches were found.
    /// </summary>
    public static IReadOnlyList<CheckResult> CountMatchResult(
        CheckType checkType,
        IResourceNode target,
        string pattern,
        string nounSingular,
        string nounPlural,
        string tooltipLabel,
        string tooltipBody)
    {
        // Results are newest first, so the first match is the latest and the findings show the
        // five most recent.
        var matches = MatchingLines(target, pattern);
        if (matches.Count == 0)
            return Array.Empty<CheckResult>();

        var latest = matches[0];
        var noun = matches.Count == 1 ? nounSingular : nounPlural;

        var result = new CheckResult(checkType)
        {
            ResourceId = target.ResourceId,
            ResourceName = target.Name,
            ObjectIdentifier = target.FullPath,
            Severity = WarningSeverity,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(240, 84, 30),
        };

        result.AddOutputText($"{matches.Count} {noun} {WindowDescription}. Most recent at {latest.TimestampUtc:yyyy-MM-dd HH:mm:ss}.");

        foreach (var m in matches.Take(5))
            result.AddFinding($"[{m.TimestampUtc:HH:mm:ss}] {Truncate(m.Body ?? "", 350)}");

        result.OutputTooltip =
            $"{tooltipLabel} {WindowDescription}: {matches.Count}\r\n{tooltipBody}";

        return new[] { result };
    }

    /// <summary>
    /// Cuts to max characters and appends "..."; a 400-character body with max 350 becomes 353
    /// characters.
    /// </summary>
    public static string Truncate(string s, int max) =>
        s.Length > max ? s.Substring(0, max) + "..." : s;
}
