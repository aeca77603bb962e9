using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>
/// Turns one resource's findings and the problems underneath it into the status, sentence and cards its panel shows.
/// </summary>
public static class ResourcePresenter
{
    /// <summary>Most rows worth showing a panel before "see all" starts.</summary>
    public const int PaneRowCap = 3;

    /// <summary>
    /// Reduces a resource's open problems to the three cards the panel shows - what to do first, what's also open, and the other problems that affect it. Within a card findings keep the worst-first order; equal ranks tie on when each was raised, and muted findings come last in the also-open card.
    /// </summary>
    public static ResourceView Build(
        IReadOnlyList<ResourceFinding> findings,
        IReadOnlyList<ProblemRow> underneath,
        bool isCollected = true,
        int? totalFindings = null,
        int? totalUnderneath = null,
        string? excludeScopeId = null)
    {
        // Both lists are enumerated more than once below, so a null here would fail later rather
        // than at the call.
        ArgumentNullException.ThrowIfNull(findings);
        ArgumentNullException.ThrowIfNull(underneath);

        // Muted findings are left out here so they can only reach the also-open card, never the
        // fix-now card. Lowest rank comes first; equal ranks fall back to the earlier raised time.
        var ordered = findings
            .Where(f => !f.IsMuted)
            .OrderBy(f => SeverityBands.RankOfSeverity(f.SeverityBand))
            .ThenBy(f => f.RaisedUtc)
            .ToList();

        var witheringAway = ordered
            .Where(f => FindingStatuses.OfSeverity(f.SeverityBand) == FindingStatus.FixNow)
            .ToList();

        // Muted findings join the also-open card after the unmuted ones, in their own worst-first order.
        var alsoOpen = ordered
            .Where(f => FindingStatuses.OfSeverity(f.SeverityBand) != FindingStatus.FixNow)
            .Concat(findings.Where(f => f.IsMuted).OrderBy(f => SeverityBands.RankOfSeverity(f.SeverityBand)).ThenBy(f => f.RaisedUtc))
            .ToList();

        // Muted findings count toward the also-open card, so a resource whose only findings are
        // muted reads as worth watching, not healthy.
        var status = ResolveStatus(isCollected, witheringAway.Count > 0, alsoOpen.Count > 0);
        // A total covering more than the supplied rows lifts each card's count, but never below
        // the rows it holds. With totalFindings 10, 2 fix-now and 5 also-open rows: clearCount is
        // max(2, 10 - 5) = 5 and alsoOpenCount is max(5, 10 - 2) = 8.
        var clearCount = Math.Max(witheringAway.Count, (totalFindings ?? witheringAway.Count) - alsoOpen.Count);
        var alsoOpenCount = Math.Max(alsoOpen.Count, (totalFindings ?? alsoOpen.Count) - witheringAway.Count);

        // Null keeps every row; otherwise rows whose scope matches exactly, case included, are
        // dropped.
        var othersRows = excludeScopeId == null
            ? underneath
            : underneath.Where(r => !string.Equals(r.ScopeId, excludeScopeId, StringComparison.Ordinal)).ToList();

        // The sentence uses the counts of the supplied rows, not the totals shown on the cards.
        return new ResourceView(
            status,
            StatusSentenceFor(status, witheringAway.Count, alsoOpen.Count),
            new(Cap(witheringAway), clearCount),
            new(Cap(alsoOpen), alsoOpenCount),
            new(Cap(othersRows), totalUnderneath ?? othersRows.Count));
    }

    /// <summary>
    /// Whether anything has been collected about the resource, judged from its facet summary; a resource with none reads as not collected rather than healthy.
    /// </summary>
    public static bool LooksCollected(ResourceFacetSummary? facets)
        => facets is { } summary && LooksCollected(summary.AttributeCount, summary.HasMetrics, summary.HasExecutions);

    /// <summary>The same judgment <see cref="LooksCollected(ResourceFacetSummary?)"/> makes, from the three facets directly.</summary>
    public static bool LooksCollected(int attributeCount, bool hasMetrics, bool hasExecutions)
        => attributeCount > 0 || hasMetrics || hasExecutions;

    /// <summary>
    /// Reduces whether the resource is collected and which kinds of findings it has to its status.
    /// </summary>
    public static ResourceViewStatus ResolveStatus(bool isCollected, bool hasActionable, bool hasOther)
    {
        // Not collected wins over any findings, so an uncollected resource never reads as needing
        // a fix.
        if (!isCollected)
            return ResourceViewStatus.NotCollected;

        if (hasActionable)
            return ResourceViewStatus.FixNow;

        return hasOther ? ResourceViewStatus.WorthWatching : ResourceViewStatus.Healthy;
    }

    /// <summary>
    /// The sentence above the cards, worded from the status and the count behind it.
    /// </summary>
    public static string StatusSentenceFor(ResourceViewStatus status, int actionable, int other)
        => status switch
        {
            ResourceViewStatus.NotCollected => "Nothing is collecting this yet, so there's nothing to report.",
            ResourceViewStatus.Healthy => "Nothing open here.",
            ResourceViewStatus.WorthWatching => other == 1
                ? "One thing worth watching. Nothing needs doing now."
                : $"{other:N0} things worth watching. Nothing needs doing now.",
            _ => actionable == 1 ? "One thing to fix." : $"{actionable:N0} things to fix."
        };

    /// <summary>
    /// A list at or under the cap is returned as is, without a copy.
    /// </summary>
    private static IReadOnlyList<T> Cap<T>(IReadOnlyList<T> rows)
        => rows.Count > PaneRowCap ? rows.Take(PaneRowCap).ToList() : rows;
}
