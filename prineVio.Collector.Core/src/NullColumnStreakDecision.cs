namespace prineVio.Collector.Core;

/// <summary>
/// Pure, lock-free decision the reporting pump runs once per cycle: given the
/// tracker's current snapshot, decide whether the all-NULL-column diagnostic
/// should be emitted and under which streak number.
/// </summary>
/// <remarks>
/// Extracted as a value type so it can be unit-tested without standing up the
/// pump / WorkSource / sender harness; assertions read like normal data.
/// </remarks>
internal readonly record struct NullColumnStreakDecision(
    int Streak,
    IReadOnlyList<string> Columns,
    bool ShouldReport);
