namespace prineVio.Data.Api;

/// <summary>
/// A list a fetch returned together with whether it stopped short of the whole set.
/// Flowing that alongside the items keeps coalesced callers agreeing on the count:
/// readers of one in-flight fetch all see the same truncation.
/// </summary>
/// <typeparam name="T">The list element type.</typeparam>
/// <param name="Items">The returned items (never null).</param>
/// <param name="Truncated">True when the data set held more rows than were returned.</param>
public sealed record CachedList<T>(IReadOnlyList<T> Items, bool Truncated)
{
    /// <summary>Wraps a fetch that verifiably returned the complete set (no limit, or reached its end).</summary>
    public static CachedList<T> Complete(IReadOnlyList<T> items) => new(items, false);
}
