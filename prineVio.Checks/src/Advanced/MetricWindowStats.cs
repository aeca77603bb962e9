namespace prineVio.Checks.Advanced;

/// <summary>
/// Rolling-window metric aggregates.
/// </summary>
public sealed record MetricWindowStats(
    double Latest,
    DateTime LatestUtc,
    double? Avg,
    double? Min,
    double? Max,
    double? Sum,
    long SampleCount,
    int WindowSeconds);
