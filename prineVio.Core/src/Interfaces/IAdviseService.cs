using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

public interface IAdviseService
{
    /// <summary>
    /// Counts cover the whole tenant when resourceScopeIds is null; expandDescendants widens a
    /// scope to everything beneath it, and forceRefresh skips the per-tenant cache keyed by
    /// tenantCacheKey.
    /// </summary>
    Task<AdviseCountSummary> GetAdvisorCountsAsync(
        IReadOnlyCollection<int>? resourceScopeIds = null,
        bool expandDescendants = false,
        string? tenantCacheKey = null,
        bool forceRefresh = false,
        bool includeSuppressed = false,
        CancellationToken ct = default);

    /// <summary>
    /// Offset and limit page the list, up to 1000 rows by default; null filters are not applied,
    /// and suppressed or null-severity rows appear only when asked for.
    /// </summary>
    Task<PagedList<ResourceEvent>> GetAdvisorPageAsync(
        string? category = null,
        IReadOnlyCollection<string>? severityLabels = null,
        IReadOnlyCollection<int>? resourceScopeIds = null,
        IReadOnlyCollection<int>? eventTypeIds = null,
        int limit = 1000,
        IReadOnlyCollection<int>? referenceIds = null,
        bool expandDescendants = false,
        bool uncategorisedOnly = false,
        int offset = 0,
        bool includeNullSeverity = false,
        bool includeSuppressed = false,
        CancellationToken ct = default);

    /// <summary>
    /// With throwOnFailure false a failure reads the same as not found, so callers that must tell
    /// the two apart pass true.
    /// </summary>
    Task<ResourceEvent?> GetRecommendationAsync(
        Guid eventGuid,
        CancellationToken ct = default,
        bool throwOnFailure = false);

    /// <summary>
    /// Fetches a single recommendation by its integer event id. Resolves the GUID
    /// server-side by querying the matching category endpoint (issues and
    /// opportunities each have their own list endpoint that scans up to 1000
    /// rows). Used by the Summary page's inline-details expander.
    /// </summary>
    Task<ResourceEvent?> GetRecommendationByIdAsync(
        int eventId,
        CancellationToken ct = default);

    /// <summary>
    /// Cached per tenant like the counts; forceRefresh bypasses the cached value.
    /// </summary>
    Task<IndexReclaimableSpace?> GetIndexReclaimableSpaceAsync(
        string? tenantCacheKey = null,
        bool forceRefresh = false,
        CancellationToken ct = default);
}
