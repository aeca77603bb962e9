namespace prineVio.Core.Models;

/// <summary>Filtering half of <see cref="ProblemSummaryPresenter"/> : the segment keep-rules and the count-text helpers.</summary>
public static partial class ProblemSummaryPresenter
{
    /// <summary>
    /// Keeps the rows for a segment. <see cref="ProblemSegment.FixNow"/> shows only <see cref="FindingStatus.FixNow"/> ; <see cref="ProblemSegment.WorthWatching"/> shows only <see cref="FindingStatus.WorthWatching"/> ; <see cref="ProblemSegment.Everything"/> keeps them all.
    /// </summary>
    public static IReadOnlyList<ProblemRow> Filter(IReadOnlyList<ProblemRow> rows, ProblemSegment segment)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Everything returns the input list itself rather than a copy, so callers see later
        // changes made to it.
        if (segment == ProblemSegment.Everything)
            return rows;
        var kept = rows.Where(r => Matches(r.Status, segment)).ToList();
        return kept;
    }

    /// <summary>Whether a worklist status keeps a segment; <see cref="ProblemSegment.Everything"/> keeps a missing status too.</summary>
    public static bool Matches(FindingStatus? status, ProblemSegment segment) => segment switch
    {
        ProblemSegment.FixNow => status == FindingStatus.FixNow,
        ProblemSegment.WorthWatching => status == FindingStatus.WorthWatching,
        _ => true,
    };

    /// <summary>"2 open findings" / "1 open finding": row count as a sentence, for the worklist population line.</summary>
    public static string FindingCountText(int count)
    {
        // Only exactly 1 takes the singular; 0 and negative counts read as plural.
        var noun = count == 1 ? "finding" : "findings";
        // N0 adds group separators in the current culture, for example 1234 shows as "1,234" under
        // en-US.
        return $"{count:N0} open {noun}";
    }

    /// <summary>Estate summary toolbar text: total open findings and how many problems (rows) they collapse into.</summary>
    public static string EstateSummaryText(int totalOpenFindings, int problemCount) => totalOpenFindings switch
    {
        0 => "No open findings",
        1 => "1 open finding",
        _ => $"{totalOpenFindings:N0} open findings, in {problemCount:N0} {(problemCount == 1 ? "problem" : "problems")}",
    };
}
