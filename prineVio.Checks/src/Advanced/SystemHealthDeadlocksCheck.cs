/*
 * Reports deadlocks recorded in the system_health data cached for a server target. It produces one
 * high-severity result when the cached deadlock count is positive, and nothing otherwise. The
 * stored deadlock XML is parsed to pick the deadlock with the newest event timestamp. From that
 * deadlock it extracts the victim, the participating SPIDs, the victim's SQL and procedure, and
 * the contended resources. If the XML cannot be used, the result falls back to the count and a
 * pointer to the raw attribute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class SystemHealthDeadlocksCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.system_health_deadlocks";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var outputs = new List<CheckResult>();

        var total = targetResource.GetMetricLong("db.mssql.system_health.deadlock_count");
        // A null or non-positive metric means no deadlocks to report, so no result is returned.
        if (total is null or <= 0)
            return outputs;

        var count = total.Value;
        var xml = targetResource.GetAttribute("db.mssql.system_health.deadlock_graphs_xml");

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 21,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30)
        };

        var summary = ParseLatestDeadlock(xml);
        if (summary is not null)
        {
            // Victim comes from the parsed graph and may be null, in which case the headline ends
            // without an identifier.
            result.AddOutputText($"{count} deadlock(s) captured. Latest: victim session {summary.Victim}.");
            if (summary.Participants.Count > 0)
                result.AddFinding("Participants: " + string.Join(", ", summary.Participants.Select(p => $"SPID {p}")));
            if (!string.IsNullOrEmpty(summary.VictimProcedure))
                result.AddFinding($"Victim procedure / batch: {summary.VictimProcedure}");
            if (summary.Resources.Count > 0)
                result.AddFinding($"Contended resources: {string.Join("; ", summary.Resources.Take(5))}");
            if (!string.IsNullOrEmpty(summary.VictimInputBuffer))
                result.AddFinding($"Victim SQL: {ErrorLogAnalysis.Truncate(summary.VictimInputBuffer, 500)}");
            if (summary.MostRecent is not null)
                result.AddFinding($"Most recent at: {summary.MostRecent:O}");
        }
        else
        {
            result.AddOutputText($"{count} deadlock(s) captured in the system_health ring buffer.");
            result.AddFinding("Deadlock XML unavailable — inspect db.mssql.system_health.deadlock_graphs_xml directly.");
        }

        result.OutputTooltip =
            $"Total deadlocks in ring buffer: {count}\r\n" +
            "Deadlock graphs survive in system_health until rollover (~hours of activity).\r\n" +
            "Parse the XML with sp_BlitzLock or Plan Explorer for full diagnostic detail.";

        outputs.Add(result);
        return outputs;
    }

    private static DeadlockSummary? ParseLatestDeadlock(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        try
        {
            var doc = XDocument.Parse(xml);
            // Matching is on the unqualified element name, so deadlock elements in a namespace are
            // not found, and the parse returns null.
            var deadlocks = doc.Descendants("deadlock").ToList();

            if (deadlocks.Count == 0)
                return null;

            // The last deadlock in document order is the default. It is used when no deadlock has
            // a parseable timestamp on an enclosing event element.
            var latest = deadlocks[deadlocks.Count - 1];
            var mostRecent = (DateTime?)null;
            foreach (var d in deadlocks)
            {
                var eventEl = d.Ancestors("event").FirstOrDefault();
                if (eventEl is not null)
                {
                    var tsAttr = eventEl.Attribute("timestamp")?.Value;
                    if (tsAttr is not null && DateTime.TryParse(tsAttr, out var ts))
                    {
                        // Only a strictly newer timestamp replaces the current pick. For two
                        // deadlocks stamped the same, the earlier one in the document wins.
                        if (mostRecent is null || ts > mostRecent)
                        {
                            mostRecent = ts;
                            latest = d;
                        }
                    }
                }
            }

            var summary = new DeadlockSummary { MostRecent = mostRecent };

            // The victim is read from a victim attribute on the deadlock element first, then from
            // the id of the first victimProcess in victim-list.
            summary.Victim = latest.Attribute("victim")?.Value
                          ?? latest.Element("victim-list")?.Element("victimProcess")?.Attribute("id")?.Value;

            // Descendants walks the whole graph, so every process element under the deadlock
            // contributes its SPID. Duplicates are kept.
            var processes = latest.Descendants("process");
            foreach (var p in processes)
            {
                var spid = p.Attribute("spid")?.Value;
                if (!string.IsNullOrEmpty(spid))
                    summary.Participants.Add(spid);

                var inputBuf = p.Element("inputbuf")?.Value?.Trim();
                // The victim is matched by process id, not SPID, and the match ignores case. If
                // several processes match, the last one wins.
                if (string.Equals(p.Attribute("id")?.Value, summary.Victim, StringComparison.OrdinalIgnoreCase))
                {
                    summary.VictimInputBuffer = inputBuf;
                    // currentdb is the fallback label. It is overwritten by the first execution
                    // frame's procname when that value is present.
                    summary.VictimProcedure = p.Attribute("currentdb")?.Value;
                    var firstFrame = p.Element("executionStack")?.Elements("frame")?.FirstOrDefault();
                    var procName = firstFrame?.Attribute("procname")?.Value;
                    if (!string.IsNullOrEmpty(procName))
                        summary.VictimProcedure = procName;
                }
            }

            // Each child of every resource-list becomes one entry. It uses the objectname
            // attribute, or the element's own name when that is absent, with requestMode appended
            // when present.
            foreach (var resList in latest.Descendants("resource-list").Elements())
            {
                var resName = resList.Attribute("objectname")?.Value ?? resList.Name.LocalName;
                var mode = resList.Attribute("requestMode")?.Value;
                if (mode is not null)
                    summary.Resources.Add($"{resName} ({mode})");
                else
                    summary.Resources.Add(resName);
            }

            return summary;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Per-deadlock extraction results. The lists start empty, so callers can check Count without a
    /// null test.
    /// </summary>
    private sealed class DeadlockSummary
    {
        public string? Victim { get; set; }
        public string? VictimProcedure { get; set; }
        public string? VictimInputBuffer { get; set; }
        public DateTime? MostRecent { get; set; }
        public List<string> Participants { get; } = new();
        public List<string> Resources { get; } = new();
    }
}
