using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>Per-session cached estate roots. Every page that resolves the estate
/// system root (Resources.razor, DataType.razor, DatabaseConnectionEditor.razor) repeated the
/// same unscoped GET /api/roots — under per-page HttpClient churn each navigation was a fresh
/// TCP+TLS handshake, which is what intermittently stranded a page with a faded spinner
/// (2026 incident 3). Identical pattern to UserProfileCache / ResourceTypesCache (30s
/// coalescing, read-only DTO list): all tab pages load their Tree into the same estate root,
/// so sharing it is correct and the coalescing single-flights concurrent callers onto one
/// in-flight request. ISessionCacheable so Keycloak's local-timeout Store.Clear drops it
/// with the rest of the session state.</summary>
public sealed class EstateRootsCache : CoalescingTtlCache<ApiResourceDto>
{
    /// <summary>
    /// The public constructor always uses the default lifetime, so every injected instance shares
    /// the same expiry.
    /// </summary>
    public EstateRootsCache(IAfLogger<EstateRootsCache> logger)
        : base(DefaultTtl, "Estate roots", logger) { }

    /// <summary>
    /// Internal so tests can set a short lifetime and a separate lifetime for empty results, and
    /// may leave out the logger.
    /// </summary>
    internal EstateRootsCache(TimeSpan ttl, IAfLogger<EstateRootsCache>? logger = null,
        TimeSpan? emptyTtl = null)
        : base(ttl, "Estate roots", logger, emptyTtl) { }
}
