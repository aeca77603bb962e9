/*
 * Reports blocked-process activity from the system_health data cached for a server target. It
 * produces one high-severity result when the cached count is positive, and nothing otherwise. The
 * stored report XML is parsed for the last report only. Its blocked and blocking process details
 * become findings. When the XML is missing, malformed or has no reports, the result still appears
 * with the count and a generic finding that points at the raw attribute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class SystemHealthBlockedProcessesCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.system_health_blocked_processes";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var outputs = new List<CheckResult>();

        var count = targetResource.GetMetricLong("db.mssql.system_health.blocked_process_count");
        // A missing metric and a zero or negative count both yield no result. Only a positive
        // count reaches the Value read below.
        if (count is null or <= 0)
            return outputs;

        var total = count.Value;
        var xml = targetResource.GetAttribute("db.mssql.system_health.blocked_process_reports_xml");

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

        // A null summary covers empty XML, parse failures and documents without reports. All of
        // these take the generic branch.
        var summary = ParseLatestReport(xml);
        if (summary is not null)
        {
            // The head blocker SPID may be absent from the report, and "?" stands in its place in
            // the headline.
            result.AddOutputText($"{total} blocked-process report(s) captured. Head blocker: SPID {summary.HeadBlockerSpid ?? "?"}.");

            if (summary.BlockedSpid is not null)
                result.AddFinding($"Blocked SPID: {summary.BlockedSpid}");
            if (summary.WaitResource is not null)
                result.AddFinding($"Wait resource: {summary.WaitResource}");
            // waittime is parsed as milliseconds and shown in seconds to one decimal. For example,
            // 12345 becomes "12.3 s".
            if (summary.WaitDurationMs is not null)
                result.AddFinding($"Wait duration: {summary.WaitDurationMs / 1000.0:N1} s");
            if (summary.HeadBlockerStatus is not null)
                result.AddFinding($"Head blocker status: {summary.HeadBlockerStatus}");
            // Input buffers are trimmed during parsing and capped at 400 characters here, so a
            // long batch does not swamp the finding list.
            if (!string.IsNullOrEmpty(summary.BlockedInputBuffer))
                result.AddFinding($"Blocked SQL: {ErrorLogAnalysis.Truncate(summary.BlockedInputBuffer, 400)}");
            if (!string.IsNullOrEmpty(summary.BlockerInputBuffer))
                result.AddFinding($"Blocker SQL: {ErrorLogAnalysis.Truncate(summary.BlockerInputBuffer, 400)}");
        }
        else
        {
            result.AddOutputText($"{total} blocked-process report(s) captured in the system_health ring buffer.");
            result.AddFinding("Report XML unavailable — inspect db.mssql.system_health.blocked_process_reports_xml directly.");
        }

        result.OutputTooltip =
            $"Total blocked-process reports in ring buffer: {total}\r\n" +
            "Each report fires when a session exceeds the configured blocked process threshold.\r\n" +
            "If reports are missing, run: EXEC sp_configure 'blocked process threshold (s)', 5; RECONFIGURE;";

        outputs.Add(result);
        return outputs;
    }

    /// <summary>
    /// Returns null, rather than throwing, for any input that cannot yield a report. The catch
    /// swallows XML parse errors along with anything else thrown during extraction.
    /// </summary>
    private static BlockedSummary? ParseLatestReport(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        try
        {
            var doc = XDocument.Parse(xml);
            // The first search matches the element name with no namespace.
            var reports = doc.Descendants("blocked-process-report").ToList();

            if (reports.Count == 0)
                reports = doc.Descendants().Where(e => e.Name.LocalName == "blocked-process-report").ToList();

            if (reports.Count == 0)
                return null;

            // The report taken is the last one in document order. No timestamps are compared.
            var latest = reports[reports.Count - 1];
            var summary = new BlockedSummary();

            // Each half of the summary is filled only if its process element exists. A report
            // missing one side still returns a summary, with those fields left null.
            var blockedProcess = latest.Element("blocked-process")?.Element("process");
            if (blockedProcess is not null)
            {
                summary.BlockedSpid = blockedProcess.Attribute("spid")?.Value;
                summary.WaitResource = blockedProcess.Attribute("waitresource")?.Value;
                // A waittime that is absent or not numeric leaves WaitDurationMs null, and its
                // finding is skipped.
                if (long.TryParse(blockedProcess.Attribute("waittime")?.Value, out var wt))
                    summary.WaitDurationMs = wt;
                summary.BlockedInputBuffer = blockedProcess.Element("inputbuf")?.Value?.Trim();
            }

            var blockingProcess = latest.Element("blocking-process")?.Element("process");
            if (blockingProcess is not null)
            {
                summary.HeadBlockerSpid = blockingProcess.Attribute("spid")?.Value;
                summary.HeadBlockerStatus = blockingProcess.Attribute("status")?.Value;
                summary.BlockerInputBuffer = blockingProcess.Element("inputbuf")?.Value?.Trim();
            }

            return summary;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A mutable holder filled field by field as elements are found. Every field may stay null.
    /// </summary>
    private sealed class BlockedSummary
    {
        public string? HeadBlockerSpid { get; set; }
        public string? BlockedSpid { get; set; }
        public string? WaitResource { get; set; }
        public long? WaitDurationMs { get; set; }
        public string? HeadBlockerStatus { get; set; }
        public string? BlockedInputBuffer { get; set; }
        public string? BlockerInputBuffer { get; set; }
    }
}
