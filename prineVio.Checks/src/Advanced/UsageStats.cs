using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using prineVio.Contracts;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Reads and interprets index/table usage after SQL Server has been restarted.
///
/// A finding's evidence should say two things: how long SQL Server has been up, and how
/// long the counters have been collecting. Without the second, a table read once in
/// fourteen days looks as well-observed as one that has been read in continuously.
/// </summary>
public static class UsageStats
{
    // Counter metric types whose first samples bound how long the counters have been
    // collected. sys.dm_db_index_usage_stats resets these with instance uptime.
    public static readonly string[] CounterMetricTypeNames =
    [
        "db.mssql.database.table.index.user_seeks",
        "db.mssql.database.table.index.user_scans",
        "db.mssql.database.table.index.user_lookups",
        "db.mssql.database.table.index.user_updates",
    ];

    /// <summary>
    /// The same four names as CounterMetricTypeNames, kept as constants so Read and TryRead cannot
    /// drift from each other; a rename has to be made in both places.
    /// </summary>
    private const string Seeks = "db.mssql.database.table.index.user_seeks";
    private const string Scans = "db.mssql.database.table.index.user_scans";
    private const string Lookups = "db.mssql.database.table.index.user_lookups";
    private const string Updates = "db.mssql.database.table.index.user_updates";

    private const string TableResourceType = "db.mssql.database.table";
    private const string TableCreateDate = "db.mssql.database.table.create_date";
    private const string ServerStartTime = "db.mssql.sqlserver_start_time";

    /// <summary>Missing counters read as zero. Use <see cref="TryRead"/> when the index might genuinely not have counters.</summary>
    public static Counters Read(IResourceNode index)
    {
        // These counters are only ever compared with zero, so missing is the same as zero.
        // Failing over it made a check about old usage throw on a database it was about.
        return new Counters(
            index.GetMetricLong(Seeks) ?? 0,
            index.GetMetricLong(Scans) ?? 0,
            index.GetMetricLong(Lookups) ?? 0,
            index.GetMetricLong(Updates) ?? 0);
    }

    /// <summary>
    /// Null when no counter is present. The real collector reports an index it has no
    /// per-index metrics for, and treating that as zero would read as "never used".
    ///
    /// Partial reads are not rejected. An index with user_scans = 3, user_seeks missing and
    /// the rest absent still has a non-zero read count, so a caller that skips absent
    /// counters cannot be made to call a used index idle. A caller that refused partial
    /// reads would have to treat the same row as "unknown", which is the very misread the
    /// rule exists to prevent. Callers that need every counter to be present should say so
    /// explicitly rather than relying on this helper to refuse.
    /// </summary>
    public static Counters? TryRead(IResourceNode index)
    {
        // Each counter is read separately so that absence can be told apart from zero before any
        // defaulting happens.
        long? seeks = index.GetMetricLong(Seeks);
        long? scans = index.GetMetricLong(Scans);
        long? lookups = index.GetMetricLong(Lookups);
        long? updates = index.GetMetricLong(Updates);

        // Only the all-absent case is unknown. One present counter is enough to make the row a
        // real read, with the rest counted as zero.
        if (seeks is null && scans is null && lookups is null && updates is null)
        {
            return null;
        }

        return new Counters(seeks ?? 0, scans ?? 0, lookups ?? 0, updates ?? 0);
    }

    /// <summary>
    /// Sum of <see cref="Counters.TotalReads"/> over the given indexes, or <c>null</c> when
    /// there are none or when any of them reports no counters at all.
    ///
    /// A single index <em>missing</em> counters makes the table's read count unknown:
    /// summing only the others would understate the reads, and a database where no index
    /// carries the counters must read as "no data, say so", not as zero reads.
    ///
    /// A row that is <em>present but short</em> is a different thing, and is deliberately
    /// not rejected. <see cref="TryRead"/> admits a row reporting, say, user_scans = 3 with
    /// its seek counter absent, and the missing half is counted as zero rather than being
    /// inferred from the present half: the absence says nothing about how big it is.
    /// </summary>
    public static long? TryReadTableReads(IEnumerable<IResourceNode> indexes)
    {
        // The "any" flag keeps an empty sequence apart from a table whose indexes all read zero:
        // zero indexes gives null, not 0.
        long total = 0;
        bool any = false;

        foreach (IResourceNode index in indexes)
        {
            Counters? counters = TryRead(index);

            // One index without counters makes the whole sum unknown, so the loop stops here
            // instead of skipping that index.
            if (counters is null)
            {
                return null;
            }

            // Reads only. Updates are left out of TotalReads, so an index that is only written to
            // still sums as zero reads.
            total += counters.Value.TotalReads;
            any = true;
        }

        return any ? total : null;
    }

    /// <summary>
    /// How long this SQL Server instance has been up, derived from the instance-level
    /// <c>sqlserver_start_time</c> attribute.
    /// </summary>
    public static TimeSpan? GetServerUptime(IResourceNode serverResource, DateTime? nowUtc = null)
    {
        return Elapsed(serverResource.GetAttribute(ServerStartTime), nowUtc);
    }

    /// <summary>
    /// An empty or unparseable start time gives null rather than a zero span, so an unknown start
    /// never reads as a fresh restart.
    /// </summary>
    private static TimeSpan? Elapsed(string? rawUtc, DateTime? nowUtc)
    {
        if (string.IsNullOrEmpty(rawUtc))
        {
            return null;
        }

        // SQL Server sends sysdatetime() on the wire as plain UTC, without a timezone
        // designator, and a UTC-kind DateTime has no place to carry one.
        if (!DateTime.TryParse(rawUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime thenUtc))
        {
            return null;
        }

        return Elapsed(thenUtc, nowUtc);
    }

    private static TimeSpan? Elapsed(DateTime? thenUtc, DateTime? nowUtc)
    {
        if (thenUtc is null)
        {
            return null;
        }

        // Observe passes one shared "now" to every span it computes, so uptime, collection and age
        // are measured against the same instant.
        DateTime now = nowUtc ?? DateTime.UtcNow;

        // A start time after "now" means the two ends did not agree about what time it was.
        // Say that rather than coercing it to zero, or to a negative duration: "SQL Server
        // started 0 seconds ago" would gate a finding exactly as a genuinely rebooted
        // instance would, which is a false suppression.
        if (thenUtc.Value > now)
        {
            // Equal times still pass and give TimeSpan.Zero; only a strictly later start is
            // refused.
            return null;
        }

        return now - thenUtc.Value;
    }

    /// <summary>
    /// Builds the observation for <paramref name="targetResource"/>: the instance uptime, how
    /// long its counters have been collected, and the age of the nearest table at or above it.
    /// </summary>
    public static Observation Observe(IResourceNode serverResource, IResourceNode targetResource, DateTime? nowUtc = null)
    {
        // The instant is fixed once here so all three spans in the observation agree; separate
        // UtcNow calls could straddle a day boundary.
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // The walk starts at the target itself, so for a table target the age is its own and
        // AgeIsOfParentTable is false.
        IResourceNode? table = NearestTable(targetResource);

        return new Observation(
            GetServerUptime(serverResource, now),
            GetCollectedSpan(targetResource, now),
            Elapsed(table?.GetAttribute(TableCreateDate), now),
            table is not null && !ReferenceEquals(table, targetResource));
    }

    /// <summary>
    /// The shortest collection span over the target's indexes, or the target's own when it has
    /// none. Null when any index has no first sample for its counters.
    /// </summary>
    private static TimeSpan? GetCollectedSpan(IResourceNode target, DateTime? nowUtc)
    {
        List<IResourceNode> indexes = target.ChildrenOfType("db.mssql.database.table.index").ToList();

        // A target with no index children, such as an index itself, falls back to the samples
        // recorded on itself.
        if (indexes.Count == 0)
        {
            return EarliestSampleSpan(target, nowUtc);
        }

        TimeSpan? shortest = null;

        foreach (IResourceNode index in indexes)
        {
            TimeSpan? span = EarliestSampleSpan(index, nowUtc);

            // One index with no first sample makes the span unknown for all of them, instead of
            // letting the better-observed indexes speak for it.
            if (span is null)
            {
                return null;
            }

            // The shortest span wins because the least-observed index limits what the target as a
            // whole can claim. For spans of 40, 12 and 25 days the result is 12.
            if (shortest is null || span.Value < shortest.Value)
            {
                shortest = span;
            }
        }

        return shortest;
    }

    private static TimeSpan? EarliestSampleSpan(IResourceNode resource, DateTime? nowUtc)
    {
        DateTime? earliest = null;

        // The earliest first sample over the four counters is used, so one counter that started
        // early sets this resource's span.
        foreach (string metricTypeName in CounterMetricTypeNames)
        {
            DateTime? firstSample = resource.GetMetricFirstSampleUtc(metricTypeName);

            if (firstSample is { } first && (earliest is null || first < earliest.Value))
            {
                earliest = first;
            }
        }

        return Elapsed(earliest, nowUtc);
    }

    private static IResourceNode? NearestTable(IResourceNode target)
    {
        // The walk climbs from the target through its parents until it meets the first resource of
        // table type, matched case-insensitively.
        for (IResourceNode? current = target; current is not null; current = current.Parent)
        {
            if (string.Equals(current.ResourceTypeName, TableResourceType, StringComparison.OrdinalIgnoreCase))
            {
                return current;
            }
        }

        return null;
    }

    /// <summary>
    /// What the counters on an index can honestly tell a finding about them.
    ///
    /// <para>
    /// Two anchors are in play and they are not interchangeable:
    /// </para>
    /// <list type="bullet">
    /// <item><description>SQL Server's uptime bounds what the counters have <em>overwritten</em>.</description></item>
    /// <item><description>The object's creation bounds what they could <em>ever have seen</em>, which is a ceiling on coverage even when uptime is longer than it.</description></item>
    /// </list>
    ///
    /// <para>
    /// The object age is that of the nearest table; <c>AgeIsOfParentTable</c> says whether
    /// that table is above the target rather than the target itself.
    /// </para>
    /// </summary>
    public readonly record struct Observation(
        TimeSpan? CounterAccumulation,
        TimeSpan? CollectedSpan,
        TimeSpan? ObjectAge,
        bool AgeIsOfParentTable)
    {
        /// <summary>
        /// How much did these counters get to observe? Bounded by both ends, because a
        /// counter can be reset by either a restart or a recreate of the object it lives on,
        /// and whichever came later is what it actually saw the whole time. Null when the
        /// instance uptime is unknown, in which case a caller must leave the finding alone
        /// rather than treat the result as unbounded.
        /// </summary>
        public TimeSpan? Coverage
            => CounterAccumulation is { } uptime
                ? (ObjectAge is { } age && age < uptime ? age : uptime)
                : null;

        /// <summary>
        /// Which end is binding. Object age only ever wins on a table that has been created
        /// or recreated since the last restart, which is exactly the case the coverage cap exists for.
        /// </summary>
        public CoverageLimit Limit
            => CounterAccumulation is { } uptime && ObjectAge is { } age && age < uptime
                ? CoverageLimit.ObjectAge
                : CoverageLimit.InstanceRestart;

        /// <summary>
        /// Whether the counters have observed enough to call anything at all: at least seven
        /// days of coverage and, when the collection span is known, of collection too.
        /// </summary>
        public bool IsUsable
            => Coverage is { } span && span.TotalDays >= CoverageFloorDays
               && (CollectedSpan is not { } collected || collected.TotalDays >= CoverageFloorDays);

        /// <summary>Whether a finding applying to such an index should go to its top grade.</summary>
        public bool IsFullConfidence
            => IsUsable && Coverage is { } span && span.TotalDays >= FullConfidenceDays;

        /// <summary>The finding's grade for this object, in the severity's own convention.</summary>
        /// <remarks>
        /// A well-observed object keeps <c>fullConfidenceGrade</c>. A young one does not get
        /// the bottom of the scale: calling an object unused after a day of observation is a
        /// different claim to calling it unused after a month, so it is shifted one grade
        /// below the top instead.
        /// </remarks>
        public int GradeFor(int fullConfidenceGrade)
            => IsFullConfidence ? fullConfidenceGrade : (int)SeverityLevels.Shift(fullConfidenceGrade, -1);

        /// <summary>
        /// The evidence to attach to such a finding, or null when the coverage is unknown.
        /// The collected days are only given when they are fewer than the covered days.
        /// </summary>
        public FindingEvidence? Evidence(int grade, int fullConfidenceGrade)
        {
            if (Coverage is not { } span)
            {
                return null;
            }

            // Days are floored, so 6.9 days of coverage reports as 6 and matches IsUsable's floor
            // of 7 rather than rounding up past it.
            int days = DaysFloor(span);
            // The collected days are left out when they are not fewer than the covered days. For
            // example, 20 days covered and 5 collected reports 5, while 20 covered and 30
            // collected reports nothing.
            int? collectedDays = CollectedSpan is { } collected && DaysFloor(collected) < days
                ? DaysFloor(collected)
                : null;

            string limit = Limit == CoverageLimit.ObjectAge
                ? (AgeIsOfParentTable ? "parent-created" : "object-created")
                : "instance-restart";

            // The ceiling turns the 30.0 full-confidence constant into the integer 30 that the
            // evidence records.
            return new FindingEvidence(days, collectedDays, limit, (int)Math.Ceiling(FullConfidenceDays),
                IsFullConfidence, grade, fullConfidenceGrade);
        }

        /// <summary>
        /// Applies the grading and the evidence to a result in one step, since they belong
        /// together: a result whose grade was discounted but which says nothing about it is
        /// exactly the silent reinterpretation this evidence is here to prevent.
        /// </summary>
        public void ApplyTo(Desktop.Core.Check.CheckResult result, int fullConfidenceGrade)
        {
            ArgumentNullException.ThrowIfNull(result);

            // Severity and evidence both come from the same computed grade, so the recorded grade
            // always matches the one applied.
            int grade = GradeFor(fullConfidenceGrade);
            result.Severity = grade;
            result.Evidence = Evidence(grade, fullConfidenceGrade);
        }

        /// <summary>
        /// Evidence for a finding whose grade needs none. Lets a check record that it had a
        /// real answer, which is the part that matters: the alternative is that a well-
        /// observed table looks exactly like one no check has ever looked at.
        /// </summary>
        public FindingEvidence? EvidenceOnly(int grade) => Evidence(grade, grade);

        /// <summary>
        /// The 7-day floor gates IsUsable and the 30-day mark gates IsFullConfidence. Coverage
        /// between them is usable but is graded one step down.
        /// </summary>
        private const double CoverageFloorDays = 7;
        private const double FullConfidenceDays = 30;

        private static int DaysFloor(TimeSpan span) => (int)Math.Floor(span.TotalDays);
    }

    public enum CoverageLimit
    {
        InstanceRestart,
        ObjectAge,
    }

    public readonly record struct Counters(long Seeks, long Scans, long Lookups, long Updates)
    {
        /// <summary>
        /// Updates are excluded, so this total measures read activity only.
        /// </summary>
        public long TotalReads => Seeks + Scans + Lookups;
    }
}
