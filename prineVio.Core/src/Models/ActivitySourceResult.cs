using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// One feed's answer for a merged-stream window:
/// its rows in its own native order, whether it could contribute more rows past what
/// was asked for, and whether it was readable at all. <see cref="Failed"/> is the
/// partial-data flag the Activity view surfaces per source — one unreadable feed
/// (telemetry store locked, log store condition) degrades into the chips and the
/// panel's banner, never into a blank page.
/// </summary>
public sealed record ActivitySourceResult(
    ActivitySource Source,
    IReadOnlyList<ActivityRow> Rows,
    bool HasMore = false,
    bool Failed = false)
{
    /// <summary>An unreadable feed: no rows, flagged for the Activity view's banner.</summary>
    public static ActivitySourceResult Unreadable(ActivitySource source)
        => new(source, [], Failed: true);
}
