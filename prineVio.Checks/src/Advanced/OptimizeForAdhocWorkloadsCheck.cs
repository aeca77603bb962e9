using System.Drawing;
using System.Globalization;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Recommends enabling 'optimize for ad hoc workloads' when a sustained share of the plan cache
/// is single-use ad hoc plans.
///
/// Every distinct query text that runs once caches a full execution plan. Setting
/// 'optimize for ad hoc workloads' to 1 changes that first execution to cache a small stub;
/// the full plan is only stored when the query runs a second time. This check produces the
/// exact command to run rather than making the change itself.
///
/// The evidence is read from two metrics the provider already collects:
///
/// <list type="bullet">
///   <item><description><c>db.mssql.plan_cache.single_use_adhoc_mb</c>, the memory held by plans
///   that have been used exactly once.</description></item>
///   <item><description><c>db.mssql.plan_cache.total_mb</c>, the whole cache.</description></item>
/// </list>
///
/// A share of the cache is only meaningful once SQL Server has had time to fill it, so a restart
/// that flushed the cache cannot pass for genuine traffic. Three things are checked before any
/// conclusion is drawn:
///
/// <list type="bullet">
///   <item><description>The instance must have been running long enough for the cache to reflect
///   real traffic, read from <c>db.mssql.sqlserver_start_time</c>.</description></item>
///   <item><description>There must be enough readings in the window that a single reading cannot
///   pass for a habit of the workload. Where no window was collected, the current value is
///   used.</description></item>
///   <item><description>The most recent reading must be recent enough that the trend describes
///   now.</description></item>
/// </list>
///
/// The average share drives the decision; the peak single-use memory is held against a memory
/// floor. Raw megabytes are reported alongside the proportion; both matter, because a proportion
/// on a small cache is not worth acting on.
///
/// Band: Warning when the average single-use share is at or above the review threshold or the
/// peak single-use memory reaches the floor; Critical when the share is at or above the recommend
/// threshold and the peak single-use memory reaches the floor. Thresholds come from the check
/// type, falling back to the defaults here. The comparison runs the other way because the
/// measured quantity grows with the bad condition, so "exceeds" means a higher value rather than
/// a lower one. A data warehouse running one-off ad hoc analysis sees a large single-use share,
/// so the operator is expected to retune this check for that estate.
/// </summary>
public sealed class OptimizeForAdhocWorkloadsCheck : IAdvancedCheck
{
    private const string ConfigName = "optimize for ad hoc workloads";
    private const string SettingAttribute = "db.mssql.optimize_for_ad_hoc_workloads";
    private const string StartTimeAttribute = "db.mssql.sqlserver_start_time";

    private const string TotalMbMetric = "db.mssql.plan_cache.total_mb";
    private const string AdhocMbMetric = "db.mssql.plan_cache.adhoc_plan_mb";
    private const string AdhocCountMetric = "db.mssql.plan_cache.adhoc_plan_count";
    private const string SingleUseMbMetric = "db.mssql.plan_cache.single_use_adhoc_mb";
    private const string SingleUseCountMetric = "db.mssql.plan_cache.single_use_adhoc_count";

    private const double DefaultStrongSharePercent = 10.0;
    private const double DefaultPossibleSharePercent = 5.0;
    private const long MinSingleUsePlans = 100;
    private const double MinSingleUseMb = 100.0;
    private const double MinUptimeHours = 24.0;

    /// <summary>Readings required before the average is taken to describe the workload.</summary>
    private const long MinWindowSamples = 4;

    /// <summary>
    /// How stale the last reading can be, as a multiple of the measurement window, before the
    /// figures are treated as out of date.
    /// </summary>
    private const double StaleWindowMultiplier = 2.0;

    public string CheckTypeName => "db.mssql.optimize_for_adhoc_workloads";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Only an explicit false proceeds; true and a missing or unreadable setting both pass, so
        // the check never recommends a change it cannot confirm is needed.
        if (targetResource.GetBool(SettingAttribute) is not false)
        {
            return Only(Pass(checkType, targetResource, "Already enabled — no change needed."));
        }

        var singleUseMb = ReadSeries(targetResource, SingleUseMbMetric);
        var singleUseCount = ReadSeries(targetResource, SingleUseCountMetric);
        var totalMb = ReadSeries(targetResource, TotalMbMetric);

        // Both totals must be positive because they become divisors for the sustained and peak
        // shares below; a zero or missing cache would otherwise give an infinite or NaN
        // percentage.
        if (singleUseMb is null || totalMb is null || totalMb.Peak <= 0 || totalMb.Sustained <= 0)
        {
            return Only(Pass(checkType, targetResource,
                "Waiting for plan cache readings — nothing collected yet."));
        }

        var uptimeHours = ResolveUptimeHours(targetResource);
        // An unknown start time gives null uptime and does not block the check; only a known,
        // short uptime defers it.
        if (uptimeHours is { } uptime && uptime < MinUptimeHours)
        {
            return Only(Pass(checkType, targetResource,
                $"SQL Server restarted {uptime:N0} hours ago, so the plan cache is still refilling. " +
                $"This is assessed once it has been running for {MinUptimeHours:N0} hours."));
        }

        // The sample floor applies only to a real window; a point value always reports one reading
        // and would otherwise never get past this gate.
        if (singleUseMb.Windowed && singleUseMb.SampleCount < MinWindowSamples)
        {
            return Only(Pass(checkType, targetResource,
                $"Only {singleUseMb.SampleCount:N0} plan cache readings so far; " +
                $"at least {MinWindowSamples} are needed before drawing a conclusion."));
        }

        // Staleness needs both a known observation time and a positive window, so point values
        // read without a window are never treated as out of date.
        if (singleUseMb.IsStale || totalMb.IsStale)
        {
            return Only(Pass(checkType, targetResource,
                $"The last plan cache reading was {DescribeAge(singleUseMb, totalMb)} ago, so " +
                "collection appears to have stopped. Check the instance is still being collected."));
        }

        // A missing count metric counts as zero plans and so always passes here, even when
        // single-use memory is large.
        var singleUsePlans = (long)Math.Round(singleUseCount?.Peak ?? 0);
        if (singleUsePlans < MinSingleUsePlans)
        {
            return Only(Pass(checkType, targetResource,
                $"Only {singleUsePlans:N0} single-use ad hoc plans at peak, below the " +
                $"{MinSingleUsePlans:N0} needed to be worth acting on."));
        }

        // The share uses averages on both sides, e.g. 12 MB of 100 MB sustained gives 12.0%; the
        // peak share is shown in the tooltip only and does not affect the band.
        var sharePercent = singleUseMb.Sustained / totalMb.Sustained * 100.0;
        var peakSharePercent = singleUseMb.Peak / totalMb.Peak * 100.0;
        // Critical and Warning thresholds from the check type are read as percentages of the
        // cache, replacing the 10% and 5% defaults.
        var strongShare = checkType.Thresholds?.Critical ?? DefaultStrongSharePercent;
        var possibleShare = checkType.Thresholds?.Warning ?? DefaultPossibleSharePercent;
        var averageOverStrong = sharePercent >= strongShare;
        var averageOverPossible = sharePercent >= possibleShare;
        // Despite its name this is the memory floor, held against the single-use peak in
        // megabytes, not a share.
        var peakOverPossible = singleUseMb.Peak >= MinSingleUseMb;

        // Strong needs both a high average share and enough memory; possible needs either one, so
        // a small cache with a high share, or a large cache with a low share, still warns.
        var isStrong = averageOverStrong && peakOverPossible;
        var isPossible = averageOverPossible || peakOverPossible;

        if (!isStrong && !isPossible)
        {
            return Only(Pass(checkType, targetResource,
                $"Single-use ad hoc plans are {sharePercent:N1}% of the plan cache " +
                $"({singleUseMb.Peak:N0} MB at peak) {DescribePeriod(singleUseMb)} — " +
                $"nothing to act on."));
        }

        // These are read only for the report; a missing ad hoc total just drops its finding.
        var adhocMb = ReadSeries(targetResource, AdhocMbMetric);
        var adhocCount = ReadSeries(targetResource, AdhocCountMetric);

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = isStrong ? Severity.High : Severity.Warning,
            Inactive = false,
            Foreground = Color.White,
            Background = isStrong ? Color.FromArgb(240, 84, 30) : Color.FromArgb(99, 192, 223)
        };

        var period = DescribePeriod(singleUseMb);
        result.AddOutputText(
            $"Single-use ad hoc plans held {sharePercent:N1}% of the plan cache {period} " +
            $"({singleUseMb.Peak:N0} MB at peak).");

        result.AddFinding("Current: optimize for ad hoc workloads = 0 (disabled)");
        result.AddFinding("Recommended: optimize for ad hoc workloads = 1 (enabled)");

        result.AddFinding(
            $"Single-use ad hoc plans: {singleUsePlans:N0} plans holding " +
            $"{singleUseMb.Peak:N0} MB at peak, {singleUseMb.Sustained:N0} MB on average.");

        if (adhocMb is not null)
        {
            // As with single-use plans, a missing count reports as zero plans.
            var adhocPlans = (long)Math.Round(adhocCount?.Peak ?? 0);
            result.AddFinding(
                $"Ad hoc plans overall: {adhocPlans:N0} plans, {adhocMb.Peak:N0} MB at peak.");
        }

        result.AddFinding(
            $"Plan cache: {totalMb.Sustained:N0} MB on average, {totalMb.Peak:N0} MB at peak.");
        result.AddFinding(DescribeSample(singleUseMb, uptimeHours));
        result.AddFinding(DescribeVerdict(
            isStrong, averageOverPossible, peakOverPossible,
            sharePercent, strongShare, possibleShare, singleUseMb.Peak));
        result.AddFinding(
            "Enabling this caches a small stub on a query's first execution instead of a full " +
            "plan, so a query that never runs again costs a few hundred bytes. It takes effect " +
            "immediately and needs no restart; plans already cached are unaffected until they age out.");

        result.OutputTooltip =
            $"Setting: 0 (disabled)\r\n" +
            $"Single-use ad hoc plans: {singleUsePlans:N0} " +
            $"({singleUseMb.Peak:N0} MB at peak)\r\n" +
            $"Share of plan cache: {sharePercent:N1}% sustained, {peakSharePercent:N1}% at peak\r\n" +
            $"Plan cache: {totalMb.Peak:N0} MB at peak\r\n" +
            $"Review at: {possibleShare:N0}%   Enable at: {strongShare:N0}%\r\n" +
            $"Measured {period}";

        // The result carries the sp_configure command rather than applying it, so the operator
        // decides when to run it.
        result.Script = AdvancedSqlContext.SpConfigure(ConfigName, "1");

        results.Add(result);
        return results;
    }

    /// <summary>
    /// A metric's current value and, where collection has produced a window of readings, its
    /// average and peak across it.
    /// </summary>
    /// <param name="Sustained">The average across the window, the figure the decision is made on.</param>
    /// <param name="Peak">The largest reading in the window.</param>
    /// <param name="SampleCount">Readings in the window; 1 when only a point value is available.</param>
    /// <param name="Windowed">False when neither a window nor an average is available, so
    /// <paramref name="Sustained"/> is simply the current value.</param>
    /// <param name="WindowSeconds">The measurement period in seconds; 0 when unknown.</param>
    /// <param name="ObservedUtc">When the metric was last observed. Without it a trend cannot be
    /// dated and is never treated as stale.</param>
    private sealed record Series(
        double Sustained,
        double Peak,
        long SampleCount,
        bool Windowed,
        int WindowSeconds,
        DateTime? ObservedUtc)
    {
        /// <summary>
        /// Stale once the last reading is older than twice the window, e.g. a 3600-second window
        /// goes stale after two hours.
        /// </summary>
        public bool IsStale => ObservedUtc is { } observed
            && WindowSeconds > 0
            && DateTime.UtcNow - observed > TimeSpan.FromSeconds(WindowSeconds * StaleWindowMultiplier);
    }

    /// <summary>
    /// Reads a metric as an average and peak across the measurement period, falling back to the
    /// current value where no trend has been collected.
    ///
    /// A point reading of a transient condition produces a confident verdict from a moment; the
    /// average is the figure a threshold should be held against, because it is the common case
    /// rather than the worst one.
    ///
    /// Returns null when nothing has been collected at all, so the caller can say something useful
    /// rather than act on a reading it does not have.
    /// </summary>
    private static Series? ReadSeries(IResourceNode node, string metricTypeName)
    {
        var window = node.GetMetricWindow(metricTypeName);
        if (window is not null)
        {
            // Avg and Max are needed together; with either missing the window falls back to its
            // latest value and is marked unwindowed, so the sample-count gate does not apply.
            if (window.Avg is { } avg && window.Max is { } max)
            {
                return new Series(avg, max, window.SampleCount, true, window.WindowSeconds, window.LatestUtc);
            }

            // The window's length and time are kept, so even this fallback can still be found
            // stale.
            return new Series(window.Latest, window.Latest, 1, false, window.WindowSeconds, window.LatestUtc);
        }

        // A bare latest value has no window or time, so it is never stale and its period reads as
        // "at the last reading".
        return node.GetLatestMetric(metricTypeName) is { } single
            ? new Series(single, single, 1, false, 0, null)
            : null;
    }

    /// <summary>
    /// Hours since SQL Server last started, read from the start time attribute.
    /// </summary>
    private static double? ResolveUptimeHours(IResourceNode node)
    {
        var raw = node.GetAttribute(StartTimeAttribute);
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        // A start time without an offset is taken as UTC and any offset is converted, so uptime
        // compares against UtcNow; an unparsable value gives null, which leaves the uptime gate
        // open.
        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var started))
        {
            return null;
        }

        var hours = (DateTime.UtcNow - started).TotalHours;
        // A start time in the future, such as from clock skew, is treated as unknown rather than
        // as a negative uptime.
        return hours < 0 ? null : hours;
    }

    private static IReadOnlyList<CheckResult> Only(CheckResult result) => [result];

    private static CheckResult Pass(
        CheckType checkType,
        IResourceNode target,
        string reason)
    {
        // Passing results are marked inactive so they stay apart from active findings.
        var result = new CheckResult(checkType)
        {
            ResourceId = target.ResourceId,
            ResourceName = target.Name,
            ObjectIdentifier = target.FullPath,
            Severity = Severity.Pass,
            Inactive = true,
            Foreground = Color.White,
            Background = Color.FromArgb(76, 175, 80)
        };
        result.AddOutputText(reason);
        return result;
    }

    private static string DescribeAge(Series singleUse, Series total)
    {
        // The newer of the two observation times is used; with neither known, the age falls back
        // to now and shows the one-minute minimum.
        var latest = new[] { singleUse.ObservedUtc, total.ObservedUtc }
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .DefaultIfEmpty(DateTime.UtcNow)
            .Max();

        var age = DateTime.UtcNow - latest;
        if (age.TotalDays >= 2)
        {
            return $"{age.TotalDays:N0} days";
        }

        return age.TotalHours >= 2
            ? $"{age.TotalHours:N0} hours"
            : $"{Math.Max(1, age.TotalMinutes):N0} minutes";
    }

    private static string DescribeVerdict(
        bool isStrong,
        bool shareOverPossible,
        bool overMemoryFloor,
        double sharePercent,
        double strongShare,
        double possibleShare,
        double peakMb)
    {
        if (isStrong)
        {
            return
                $"A sustained {sharePercent:N1}% of the plan cache is at or above the {strongShare:N0}% mark, " +
                $"and {peakMb:N0} MB is involved, so this is worth enabling.";
        }

        if (shareOverPossible && overMemoryFloor)
        {
            return
                $"A sustained {sharePercent:N1}% of the plan cache is at or above the {possibleShare:N0}% mark, " +
                $"and {peakMb:N0} MB is involved. Worth reviewing, though below the {strongShare:N0}% mark.";
        }

        // Reached only when the result is possible but not strong: either the share passed with
        // too little memory, or the memory floor passed with a low share.
        return shareOverPossible
            ? $"A sustained {sharePercent:N1}% of the plan cache is at or above the {possibleShare:N0}% mark, " +
              $"but only {peakMb:N0} MB is involved, so the saving is small."
            : $"The share of the plan cache is only {sharePercent:N1}%, below the {possibleShare:N0}% mark, " +
              $"but {peakMb:N0} MB of it is single-use plans — enough memory to be worth reviewing on a " +
              $"cache this size.";
    }

    private static string DescribePeriod(Series series)
    {
        if (!series.Windowed || series.WindowSeconds <= 0)
        {
            return "at the last reading";
        }

        var hours = series.WindowSeconds / 3600.0;
        if (hours >= 48)
        {
            return $"across the last {hours / 24:N0} days";
        }

        if (hours >= 2)
        {
            return $"across the last {hours:N0} hours";
        }

        var minutes = series.WindowSeconds / 60.0;
        return minutes >= 2
            ? $"across the last {minutes:N0} minutes"
            : $"across the last {series.WindowSeconds:N0} seconds";
    }

    private static string DescribeSample(Series series, double? uptimeHours)
    {
        var window = series.Windowed
            ? $"Measured across {series.SampleCount:N0} readings."
            : "Measured from a single reading, so treat the share as indicative.";

        if (uptimeHours is null)
        {
            return window;
        }

        // Uptime of 48 hours or more is shown in days, e.g. 72 hours shows as 3 days.
        var uptime = uptimeHours is { } u && u >= 48 ? $"{u / 24:N0} days" : $"{uptimeHours:N0} hours";
        return $"{window} SQL Server has been running for {uptime}, so the plan cache reflects real traffic.";
    }
}
