namespace prineVio.Contracts;

/// <summary>
/// How much observation a graded finding rests on: the days the counters cover, the days
/// collected (when fewer), what limits the coverage, the days needed for full confidence,
/// and the grade given against the grade full confidence would give.
/// </summary>
public sealed record FindingEvidence(
    int CoveredDays,
    int? CollectedDays,
    string Limit,
    int FullConfidenceDays,
    bool IsFullConfidence,
    int Grade,
    int FullConfidenceGrade);
