using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// One page of the merged Activity stream — newest first, stably ordered — with the
/// scrolled-up HasMore signal and the per-source unreadable flag the view renders as
/// its partial-data banner and dimmed chips.
/// </summary>
public sealed record ActivityStreamPage(
    IReadOnlyList<ActivityRow> Rows,
    bool HasMore,
    IReadOnlyList<ActivitySource> Unreadable)
{
    /// <summary>An empty page — nothing in the window, no feed had rows.</summary>
    public static readonly ActivityStreamPage Empty = new([], false, []);
}
