/*
 * Caches the Issue summary count rows through the shared coalescing TTL base, under that label.
 */
using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>Coalescing TTL cache for the "Issue summary" counts.</summary>
public sealed class EventSummaryCountsCache : CoalescingTtlCache<ApiEventSummaryCountDto>
{
    public EventSummaryCountsCache(IAfLogger<EventSummaryCountsCache> logger)
        : base(DefaultTtl, label: "Issue summary", logger: logger) { }

    /// <summary>
    /// Lets a caller choose the TTL and a separate empty-result TTL; the logger may be left out
    /// here.
    /// </summary>
    internal EventSummaryCountsCache(TimeSpan ttl, IAfLogger<EventSummaryCountsCache>? logger = null, TimeSpan? emptyTtl = null)
        : base(ttl, label: "Issue summary", logger: logger, emptyTtl: emptyTtl) { }
}
