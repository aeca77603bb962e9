/*
 * Policy outcome: sampling mode, persist-percent decision, reason and platform flag.
 */
namespace prineVio.Checks.Advanced;

public sealed record StatisticsUpdateTreatment(
    StatisticsSampleMode SampleMode,
    PersistSampleDecision PersistSamplePercent,
    string Reason,
    bool RecordedAsPlatformSet = false);
