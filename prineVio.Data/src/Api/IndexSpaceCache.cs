/*
 * Specialises the shared coalescing TTL cache for index reclaimable-space DTOs under a fixed
 * label. The public constructor uses the base default TTL, while the internal one accepts a custom
 * TTL, an optional empty-result TTL and no logger.
 */
using System;
using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>
/// Reclaimable-space instance of the shared coalescing-single-flight
/// cache.
/// </summary>
public sealed class IndexSpaceCache
    : CoalescingTtlCache<ApiIndexReclaimableSpaceDto>
{
    public IndexSpaceCache(IAfLogger<IndexSpaceCache> logger)
        : base(DefaultTtl, "Index reclaimable space", logger)
    {
    }

    internal IndexSpaceCache(
        TimeSpan ttl,
        IAfLogger<IndexSpaceCache>? logger = null,
        TimeSpan? emptyTtl = null)
        : base(ttl, "Index reclaimable space", logger, emptyTtl)
    {
    }
}
