namespace prineVio.Core.Models;

/// <summary>Display labels and default-segment logic for the worklist and estate toolbar. Status labels come from <see cref="FindingStatuses"/>.</summary>
public static partial class ProblemSummaryPresenter
{
    /// <summary>The display label of a segment.</summary>
    /// <param name="segment">The drill-down segment.</param>
    public static string Label(ProblemSegment segment) => segment switch
    {
        ProblemSegment.FixNow => FindingStatuses.Label(FindingStatus.FixNow),
        ProblemSegment.WorthWatching => FindingStatuses.Label(FindingStatus.WorthWatching),
        _ => "Everything",
    };

    /// <summary>Segment label joined with its row count, e.g. "<c>Fix now (6)</c>".</summary>
    /// <param name="segment">The drill-down segment.</param>
    public static string LabelWithCount(ProblemSegment segment, int count) => $"{Label(segment)} ({count})";

    /// <summary>The segment a fresh visit lands on: <see cref="ProblemSegment.FixNow"/> as soon as any row or extra status is <see cref="FindingStatus.FixNow"/>, otherwise <see cref="ProblemSegment.WorthWatching"/> , otherwise <see cref="ProblemSegment.Everything"/> . <paramref name="extraStatuses"/> adds statuses the rows do not cover.</summary>
    public static ProblemSegment DefaultSegment(IReadOnlyList<ProblemRow> rows, IReadOnlyList<FindingStatus?>? extraStatuses = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The segment follows a fixed precedence: FixNow wins over WorthWatching whenever any row
        // or extra status qualifies, in either source.
        if (rows.Any(r => r.Status == FindingStatus.FixNow) || extraStatuses is not null && extraStatuses.Any(s => s == FindingStatus.FixNow))
            return ProblemSegment.FixNow;
        // Null entries in extraStatuses match neither check and are ignored.
        if (rows.Any(r => r.Status == FindingStatus.WorthWatching) || extraStatuses is not null && extraStatuses.Any(s => s == FindingStatus.WorthWatching))
            return ProblemSegment.WorthWatching;
        // This is reached with empty rows and no extra statuses, or when everything is Healthy.
        return ProblemSegment.Everything;
    }

    /// <summary>Whole-row count for a segment (what the segment filter keeps).</summary>
    public static int CountFor(IReadOnlyList<ProblemRow> rows, ProblemSegment segment) => Filter(rows, segment).Count;

    /// <summary>Count of the statuses a segment keeps, same segment rules as <see cref="Filter(IReadOnlyList{ProblemRow}, ProblemSegment)"/>; 0 for no statuses.</summary>
    public static int CountFor(IReadOnlyList<FindingStatus?>? statuses, ProblemSegment segment) =>
        statuses is null ? 0 : statuses.Count(s => Matches(s, segment));
}
