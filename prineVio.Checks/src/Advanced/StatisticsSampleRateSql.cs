namespace prineVio.Checks.Advanced;

/// <summary>
/// Renders the sampling options of an <c>UPDATE STATISTICS</c> statement.
/// </summary>
public static class StatisticsSampleRateSql
{
    /// <summary>
    /// Render the <c>WITH</c> clause for this treatment, including the leading space.
    /// </summary>
    /// <remarks>
    /// Empty when the treatment asks neither for a full scan nor for a persisted sample rate to be cleared.
    /// </remarks>
    public static string For(StatisticsUpdateTreatment treatment)
    {
        // A null treatment throws instead of rendering an empty clause that would look like a
        // deliberate default sample.
        System.ArgumentNullException.ThrowIfNull(treatment);

        // The arms are tried in order. A full scan with persistence On keeps the rate. A full scan
        // with Off renders as a plain FULLSCAN. A sampled treatment with Off scans 100 percent so
        // that the persisted rate can be cleared. Every other combination adds nothing.
        return (treatment.SampleMode, treatment.PersistSamplePercent) switch
        {
            (StatisticsSampleMode.FullScan, PersistSampleDecision.On) => " WITH FULLSCAN, PERSIST_SAMPLE_PERCENT = ON",
            (StatisticsSampleMode.FullScan, _) => " WITH FULLSCAN",
            (_, PersistSampleDecision.Off) => " WITH SAMPLE 100 PERCENT, PERSIST_SAMPLE_PERCENT = OFF",
            _ => string.Empty,
        };
    }
}
