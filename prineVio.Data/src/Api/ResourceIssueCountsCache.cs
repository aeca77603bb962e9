using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>
/// Live issue counts per resource — one bulk read on first demand, then answered
/// from memory until the cache's TTL lapses.
/// </summary>
public sealed class ResourceIssueCountsCache : CoalescingTtlCache<ApiResourceIssueCountDto>
{
    /// <summary>
    /// The default TTL comes from the base class. Every instance shares the same label.
    /// </summary>
    public ResourceIssueCountsCache(IAfLogger<ResourceIssueCountsCache> logger)
        : base(DefaultTtl, "Resource issues", logger) { }

    /// <summary>
    /// This overload allows a custom TTL, an optional logger, and a separate TTL for empty results.
    /// </summary>
    internal ResourceIssueCountsCache(
        TimeSpan ttl, IAfLogger<ResourceIssueCountsCache>? logger = null, TimeSpan? emptyTtl = null)
        : base(ttl, "Resource issues", logger, emptyTtl) { }
}
