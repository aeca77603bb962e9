using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>Coalescing TTL cache for the "Finding counts" dashboard — the distinct asset/scope/event-type
/// groups of the current work estate. Slow-changing and expensive to recompute, so it rides a longer TTL than
/// the window-bound panels. The TTL is what stops widget revisits from re-running the aggregate.</summary>
public sealed class EventGroupCountsCache : CoalescingTtlCache<ApiEventGroupCountDto>
{
    /// <summary>
    /// Uses the base class default TTL; the label tags this cache's log lines.
    /// </summary>
    public EventGroupCountsCache(IAfLogger<EventGroupCountsCache> logger)
        : base(DefaultTtl, label: "Finding counts", logger: logger) { }

    /// <summary>
    /// Lets callers in the assembly set the TTL and an optional separate TTL for empty results,
    /// with the logger optional.
    /// </summary>
    internal EventGroupCountsCache(TimeSpan ttl, IAfLogger<EventGroupCountsCache>? logger = null, TimeSpan? emptyTtl = null)
        : base(ttl, label: "Finding counts", logger: logger, emptyTtl: emptyTtl) { }
}
