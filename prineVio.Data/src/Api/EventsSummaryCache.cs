using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>Coalescing TTL cache for the headline finding list (the Overview table). Switching widgets
/// reads cached data until the entry goes stale.</summary>
public sealed class EventsSummaryCache : CoalescingTtlCache<ApiEventDto>
{
    /// <summary>
    /// Uses the base default TTL and the "Events summary" label for logging.
    /// </summary>
    public EventsSummaryCache(IAfLogger<EventsSummaryCache> logger)
        : base(DefaultTtl, label: "Events summary", logger: logger) { }

    /// <summary>
    /// The TTL, the empty-result TTL and the logger can be set here from within the assembly.
    /// </summary>
    internal EventsSummaryCache(TimeSpan ttl, IAfLogger<EventsSummaryCache>? logger = null, TimeSpan? emptyTtl = null)
        : base(ttl, label: "Events summary", logger: logger, emptyTtl: emptyTtl) { }
}
