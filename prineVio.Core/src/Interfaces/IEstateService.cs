using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

/// <summary>
/// Resource tree, event, mapping and creation calls; most reads return null on failure, so null is
/// not the same as an empty result.
/// </summary>
public interface IEstateService
{
    /// <summary>
    /// tenantCacheKey keys the per-tenant cache and is required here.
    /// </summary>
    Task<List<Resource>?> GetRootResourcesAsync(
        string tenantCacheKey,
        CancellationToken ct = default);

    /// <summary>
    /// A set, so a resource reached through more than one path is listed only once.
    /// </summary>
    Task<HashSet<ResourceRef>?> GetDescendantRefsAsync(
        IReadOnlyCollection<Guid> resourceGuids,
        CancellationToken ct = default);

    /// <summary>
    /// Issue rollup delegated to Systems-core (<c>ListResourceIssueCounts</c>). Systems-core
    /// walks the 24-type containment DAG on its own (same engine as <c>GetTreeCheckSummary</c>),
    /// so the depth is never capped client-side — the old 10-level local crawl silently
    /// truncated deep estates. Cached per tenant behind
    /// <see cref="IEstateReadService.GetTreeIssueCountsAsync"/>.
    /// </summary>
    Task<IReadOnlyDictionary<int, ResourceIssueCount>?> GetTreeIssueCountsAsync(
        string tenantCacheKey,
        bool forceRefresh,
        CancellationToken ct = default);

    /// <summary>
    /// Whole-estate issue severity from one unfiltered <c>GetTreeCheckSummary</c> call
    /// (a tree rooted at the server's top-level resources, expanded across all types) —
    /// the header badge's "worst across the estate" read.
    /// </summary>
    Task<EstateIssueSummary?> GetEstateIssueSummaryAsync(
        string tenantCacheKey,
        bool forceRefresh,
        CancellationToken ct = default);

    /// <summary>
    /// "Highest instance" leaders for a scope type (databases/agents over instance-backed
    /// metrics): the top <paramref name="topN"/> databases/agents ranked by one metric,
    /// as one metrics query. Leader board only — not a global top-N (see proto). Null
    /// when the call fails or any request in the fan-out failed.
    /// </summary>
    Task<IReadOnlyList<SignalRow>?> GetSignalLeadersAsync(
        IReadOnlyList<int> scopeTypeIds,
        int topN,
        int? rankMetricTypeId,
        bool rankAscending,
        string tenantCacheKey,
        CancellationToken ct = default);

    /// <summary>
    /// Top-N resources of one type ranked by a metric's latest reading — the generic
    /// signal-row query for later tracks (performance leaders, error leaders) beyond the
    /// health-first leader board.
    /// </summary>
    Task<IReadOnlyList<SignalRow>?> GetMetricLeadersAsync(
        int resourceTypeId,
        int metricTypeId,
        int topN,
        bool ascending,
        CancellationToken ct = default);

    /// <summary>
    /// Returns at most 50 matches by default; a null resourceTypeIds searches every type.
    /// </summary>
    Task<PagedList<Resource>?> SearchResourcesAsync(
        string term,
        IReadOnlyList<int>? resourceTypeIds = null,
        int limit = 50,
        CancellationToken ct = default);

    /// <summary>
    /// Resource page for the Resources grid. Matching and counting happen
    /// server-side; spares-only (the unowned view) is applied client-side because SPARE
    /// rows sit outside the containment tree the RPC resolves the filter from.
    /// HasNext is unreliable under spares-only — the caller trusts the unfiltered
    /// resource count rather than HasNext.
    /// resourceTypeId null means every containable type.
    /// </summary>
    Task<(List<Resource> Items, bool Truncated)> GetResourcesPageAsync(
        string? search,
        int? resourceTypeId,
        bool sparesOnly,
        IReadOnlyCollection<int> containableTypeIds,
        int offset,
        int limit,
        CancellationToken ct = default);

    /// <summary>
    /// Total and spare counts across every containable type, for the Resources toolbar
    /// (0, 0) on failure (swallowed).
    /// </summary>
    Task<(long Total, long UnmappedLeaves)> GetResourceCountsAsync(
        IReadOnlyCollection<int> containableTypeIds,
        CancellationToken ct = default);

    /// <summary>
    /// Fetches every resource of the given types in one read, with no paging.
    /// </summary>
    Task<List<Resource>?> GetResourcesByTypeAsync(
        IReadOnlyList<int> resourceTypeIds,
        CancellationToken ct = default);

    /// <summary>One page of top-level resources for the server-tree pager.</summary>
    Task<PagedList<Resource>?> GetTreeRootsAsync(
        IReadOnlyList<int> scopeTypeIds,
        string tenantCacheKey,
        bool forceRefresh,
        int afterResourceId = 0,
        CancellationToken ct = default);

    /// <summary>
    /// Offset and limit page the children; a null limit leaves the page size to the server, and
    /// removed children are left out unless includeRemoved is true.
    /// </summary>
    Task<List<Resource>?> GetChildrenAsync(
        Guid parentGuid,
        bool includeRemoved = false,
        CancellationToken ct = default,
        int offset = 0,
        int? limit = null,
        IReadOnlyList<int>? resourceTypeIds = null);

    /// <summary>
    /// Takes the same paging arguments as GetChildrenAsync but also reports HasNext; ct sits before
    /// the optional paging arguments, so callers pass those by name.
    /// </summary>
    Task<(List<Resource> Items, bool Truncated)> GetChildrenPageAsync(
        Guid parentGuid,
        bool includeRemoved = false,
        CancellationToken ct = default,
        int offset = 0,
        int? limit = null,
        IReadOnlyList<int>? resourceTypeIds = null);

    /// <summary>
    /// Per-resource facet summary, looked up by the resource's GUID.
    /// </summary>
    Task<ResourceFacetSummary?> GetFacetSummaryAsync(
        Guid resourceGuid,
        CancellationToken ct = default);

    /// <summary>
    /// The chain of ancestors above one resource.
    /// </summary>
    Task<List<Resource>?> GetAncestorPathAsync(
        Guid resourceGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Batch form of GetAncestorPathAsync, keyed by resource GUID, so one call replaces a call per
    /// resource.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, List<Resource>>?> GetAncestorPathsAsync(
        IReadOnlyCollection<Guid> resourceGuids,
        CancellationToken ct = default);

    /// <summary>
    /// Attribute values stored on one resource.
    /// </summary>
    Task<List<ResourceAttributeValue>?> GetResourceAttributesAsync(
        Guid resourceGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Null filters are not applied; isOpen null returns open and closed events alike.
    /// </summary>
    Task<List<ResourceEvent>?> GetEventsForResourceAsync(
        Guid resourceGuid,
        bool? isOpen = null,
        string? severity = null,
        int? limit = null,
        CancellationToken ct = default);

    /// <summary>
    /// Cross-resource open-event surface mirroring GetRecentOpenEvents on the Go
    /// side. Returns the caller tenant's most recent open or in-progress events
    /// across the estate, ordered by FirstSeenUtc DESC. Null on failure.
    /// </summary>
    Task<List<ResourceEvent>?> GetRecentOpenEventsAsync(
        int limit = 10,
        CancellationToken ct = default);

    /// <summary>
    /// Cross-resource triage list of open or in-progress events as a uniform
    /// ProblemRow shape. Carries the effective severity, the
    /// overlay-vs-native source discriminator, and the source object name parsed
    /// from the event.name format ("<class>: <object> metric is <value>") so
    /// "what's on fire" can show the source without one GetResource per row.
    /// Ordered by effective severity then first-seen. Suppressed issues are
    /// withheld unless <paramref name="includeSuppressed"/> is true.
    /// </summary>
    Task<IReadOnlyList<ProblemRow>?> GetProblemRowsAsync(
        IReadOnlyCollection<int>? resourceScopeIds = null,
        bool expandDescendants = false,
        string? source = null,
        bool includeSuppressed = false,
        bool groupByOwnResource = false,
        IReadOnlyCollection<string>? severityBands = null,
        CancellationToken ct = default);

    /// <summary>
    /// Builds the view from a Resource the caller already holds, so the resource itself is not
    /// looked up again.
    /// </summary>
    Task<ResourceView?> GetResourceViewAsync(
        Resource resource,
        CancellationToken ct = default);

    /// <summary>
    /// Mappings that involve the given resource.
    /// </summary>
    Task<List<ResourceMapping>?> GetMappingsForResourceAsync(
        Guid resourceGuid,
        CancellationToken ct = default);

    /// <summary>
    /// The event state calls return false when the call fails, so the caller can report it or roll
    /// back.
    /// </summary>
    Task<bool> AcknowledgeEventAsync(
        Guid eventGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Returns false when the call fails.
    /// </summary>
    Task<bool> ResolveEventAsync(
        Guid eventGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Returns false when the call fails.
    /// </summary>
    Task<bool> CloseEventAsync(
        Guid eventGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Suppresses an issue (false positive — "is this real?" → no).
    /// Keeps the event open; the Operator severity falls to Info. Returns false when the
    /// call failed (the toast layer surfaces the failure consistently with the other calls).
    /// </summary>
    Task<bool> IgnoreEventAsync(
        Guid eventGuid,
        string? reason = null,
        CancellationToken ct = default);

    /// <summary>
    /// Clears the suppression on an issue (the action is reversible) — the Operator
    /// severity returns to Warning (acknowledged) or
    /// Critical (otherwise). Returns false when the call failed.
    /// </summary>
    Task<bool> RestoreEventAsync(
        Guid eventGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Batch create; returns an int count for the batch.
    /// </summary>
    Task<int> CreateResourcesAsync(
        IReadOnlyList<ResourceCreateRequest> resources,
        CancellationToken ct = default);

    /// <summary>
    /// Moves a resource to a different parent by creating its containment mapping under
    /// the target (the same RPC resolution uses); containment is single-parent, so the
    /// backend supersedes the old parent link. Pass null to detach into spare. Returns
    /// false on failure so the caller can roll its optimistic tree change back.
    /// </summary>
    Task<bool> SetContainmentParentAsync(
        Resource resource,
        Guid? parentGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Batch create; returns an int count for the batch.
    /// </summary>
    Task<int> CreateAttributesAsync(
        IReadOnlyList<AttributeCreateRequest> attributes,
        CancellationToken ct = default);

    /// <summary>
    /// Batch create; returns an int count for the batch.
    /// </summary>
    Task<int> CreateMappingsAsync(
        IReadOnlyList<MappingCreateRequest> mappings,
        CancellationToken ct = default);

    /// <summary>
    /// Batch create; returns an int count for the batch.
    /// </summary>
    Task<int> CreateEventsAsync(
        IReadOnlyList<EventCreateRequest> events,
        CancellationToken ct = default);
}
