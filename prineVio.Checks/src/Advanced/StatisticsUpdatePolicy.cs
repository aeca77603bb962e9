namespace prineVio.Checks.Advanced;

using System;

public static class StatisticsUpdatePolicy
{
    public const double HighChurnHours = 12.0;

    /// <summary>
    /// Checks run in priority order; every path except the last samples, so a full scan needs known
    /// pace, slow churn, history and a fitting window.
    /// </summary>
    public static StatisticsUpdateTreatment Decide(
        double? hoursUntilAutoUpdate,
        bool fitsWindow,
        StatisticsDatabaseOptions options,
        bool hasMeasuredHistory)
    {
        ArgumentNullException.ThrowIfNull(options);

        // With proactive refresh on the engine keeps these statistics current itself,
        // so pinning the rate would only add work.
        if (options.ProactiveRefresh)
        {
            return new StatisticsUpdateTreatment(
                StatisticsSampleMode.Sampled,
                PersistSampleDecision.Leave,
                "The database has proactive statistics refresh enabled, so the engine keeps " +
                "these current itself.");
        }

        // Unknown pace is the case to be careful about: with nothing learned yet a full
        // scan cannot be justified, so sample first.
        if (hoursUntilAutoUpdate is not { } hours)
        {
            return new StatisticsUpdateTreatment(
                StatisticsSampleMode.Sampled,
                PersistSampleDecision.Leave,
                "How fast this statistic changes is not yet known, so a full scan cannot be justified.");
        }

        // Anything the engine itself refreshes within half a day is never worth a full scan.
        if (hours < HighChurnHours)
        {
            return new StatisticsUpdateTreatment(
                StatisticsSampleMode.Sampled,
                PersistSampleDecision.Off,
                "This statistic changes fast enough to update itself within about " +
                $"{hours:N0} hour(s), so a full scan would be spent for a few hours of precision.");
        }

        // The pace is known and slow here, but without a measured earlier run the scan cost is a
        // guess.
        if (!hasMeasuredHistory)
        {
            return new StatisticsUpdateTreatment(
                StatisticsSampleMode.Sampled,
                PersistSampleDecision.Leave,
                "No previous run has been measured for this statistic, so its full-scan cost is not yet known.");
        }

        // The scan is deferred rather than dropped, and the rate left alone so the later scan can
        // still pin it.
        if (!fitsWindow)
        {
            return new StatisticsUpdateTreatment(
                StatisticsSampleMode.Sampled,
                PersistSampleDecision.Leave,
                "A full scan of this statistic does not fit the remaining window, so it is sampled " +
                "now and full-scanned on a later night.");
        }

        // Slow to change, scan fits: the scan is cheap precision. Pinning the rate keeps
        // the quality through the engine's own updates afterwards, whenever the database
        // has automatic updates on.
        var rationale = options.AutoUpdateEnabled
            ? "This statistic changes slowly and its full scan fits the window, so it is read in " +
              "full and the rate pinned so later automatic updates keep that quality."
            : "Automatic statistics updates are disabled on this database, so this is the only " +
              "thing keeping it current: it is read in full and the rate pinned.";

        return new StatisticsUpdateTreatment(
            StatisticsSampleMode.FullScan,
            PersistSampleDecision.On,
            rationale,
            RecordedAsPlatformSet: true);
    }
}
