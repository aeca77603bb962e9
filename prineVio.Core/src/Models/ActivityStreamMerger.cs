using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// The pure merge of per-feed parts into one timeline
/// — no storage, no I/O, so the ordering and
/// pagination rules across all four feeds are unit-testable once instead of per seam.
///
/// The merge contract: each part arrives already filtered, ordered newest-first by its
/// own feed, and holding the shared window's rows; the merger interleaves them,
/// re-sorts by timestamp with <see cref="ActivitySource"/> declaration order breaking
/// ties opposite-feed rows sharing the same millisecond, slices the window, and ORs the
/// per-feed HasMore flags into the one scrolled-up signal. Parts must be over-fetched to
/// at least <see cref="PerSourceTake"/> rows so the global page is slicing the whole
/// window by global order — every row of the page's later-positioned feeds is in some
/// part, so the sorted merge cannot undershoot its take.
/// </summary>
public static class ActivityStreamMerger
{
    /// <summary>
    /// The per-feed take a window query must request for the merged page at
    /// (<paramref name="skip"/>, <paramref name="take"/>) to slice the whole window by
    /// global order: the global slice spans ranks skip..skip+take-1, so every feed
    /// contributing to it contributes at most that many rows to its own window — and
    /// its HasMore flag then reports accurately whether rows remain past the page.
    /// </summary>
    public static int PerSourceTake(int skip, int take)
        => Math.Max(0, skip) + Math.Max(0, take);

    /// <summary>
    /// Merges the parts over-fetched to at least <see cref="PerSourceTake"/> rows into
    /// the page at (<paramref name="skip"/>, <paramref name="take"/>). A part whose
    /// <see cref="ActivitySourceResult.Failed"/> flag is set contributes no rows and its
    /// source lands in the page's <see cref="ActivityStreamPage.Unreadable"/> list.
    /// </summary>
    public static ActivityStreamPage Merge(
        IReadOnlyList<ActivitySourceResult> results, int skip, int take)
    {
        // Negative skip and take clamp to zero, the same clamping PerSourceTake uses, so both
        // agree on the window.
        ArgumentNullException.ThrowIfNull(results);
        skip = Math.Max(0, skip);
        take = Math.Max(0, take);

        // A failed part's rows are ignored even if present; only its source is reported.
        var unreadable = results.Where(r => r.Failed).Select(r => r.Source).ToList();

        // Stable: the enum declaration order breaks ties between rows of the same
        // instant, identically on every refresh.
        var ordered = results
            .Where(r => !r.Failed)
            .SelectMany(r => r.Rows)
            .OrderByDescending(r => r.WhenUtc)
            .ThenBy(r => r.Source)
            .ThenByDescending(r => r.SourceId)
            .ToList();

        // With skip past the end the page is empty, and hasMore can still be true from a feed's
        // own flag.
        var rows = ordered.Skip(skip).Take(take).ToList();

        // Any feed holding rows past the page's window scrolls the stream up.
        var hasMore = ordered.Count > skip + take
            || results.Any(r => !r.Failed && r.HasMore);

        return new ActivityStreamPage(rows, hasMore, unreadable);
    }
}
