/*
 * Serves the estate tree, search, issue counts, problem rows, signal leaders and write operations
 * by calling the query client, mapping its DTOs into domain models and folding rows into
 * summaries. Most reads first make sure the reference data cache is loaded, because the mapper and
 * the type, name and metric lookups read from it. Root pages, issue-count rows and event-summary
 * rows are cached per tenant key, and a null key skips the cache and goes straight to the client.
 * Successful event patches clear the issue and event caches so later reads see the change;
 * resource, attribute, mapping and event writes go through the client's bulk upsert calls.
 */
using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// <see cref="IEstateService"/> implementation that talks to prineVio.Data.Api
/// through <see cref="ApiQueryClient"/>. No SQL — Data.API owns every read.
/// </summary>
public class EstateService : IEstateService
{
    /// <summary>
    /// Every read and write goes through this client; the service keeps no connection of its own.
    /// </summary>
    private readonly ApiQueryClient _client;
    /// <summary>
    /// Must be loaded before mapping or any type, name or metric lookup, which is why most methods
    /// await EnsureLoadedAsync first.
    /// </summary>
    private readonly ReferenceDataCache _refCache;
    private readonly ApiMapper _mapper;

    // Tenant-scoped caches: the tree roots and the open-issue counts, plus the
    // event summary caches that an event patch must invalidate.
    private readonly EstateRootsCache _rootsCache;
    /// <summary>
    /// Stores the raw per-group issue rows under "{tenant}|issues"; folding happens again on every
    /// read.
    /// </summary>
    private readonly ResourceIssueCountsCache _issueCountsCache;
    /// <summary>
    /// Stores event summary rows under "{tenant}|eventsummary", and is cleared with the other event
    /// caches after each successful event patch.
    /// </summary>
    private readonly EventSummaryCountsCache _eventSummaryCache;
    /// <summary>
    /// Not read here; it is only cleared after each successful event patch.
    /// </summary>
    private readonly EventsSummaryCache _eventsSummaryCache;
    /// <summary>
    /// Not read here; it is only cleared after each successful event patch.
    /// </summary>
    private readonly EventGroupCountsCache _eventGroupCountsCache;
    private readonly IAfLogger<EstateService> _logger;

    /// <summary>
    /// TrimGuids applies this cap to each latest-metrics request, so only the first 50 distinct
    /// guids get values.
    /// </summary>
    internal const int MaxMetricGuids = 50;
    /// <summary>
    /// TrimMetricTypeIds applies this cap, so a mapping whose type falls past the first 16 distinct
    /// ids gets a null value.
    /// </summary>
    internal const int MaxMetricTypeIds = 16;
    /// <summary>
    /// Page size of one GetTreeRootsAsync call, so one cache entry holds at most this many roots.
    /// </summary>
    private const int RootPageSize = 200;
    /// <summary>
    /// Page size used while draining roots; large pages keep the number of round trips low.
    /// </summary>
    private const int DrainPageSize = 10000;
    /// <summary>
    /// Soft ceiling for both drains; the root drain checks it after adding a page, so it can
    /// overshoot by less than one page.
    /// </summary>
    private const int MaxDrainedRoots = 100000;
    /// <summary>
    /// Passed as the budget argument of the underneath-problems query in
    /// GetUnderneathProblemsAsync.
    /// </summary>
    private const int UnderneathScopeBudget = 25;

    /// <summary>
    /// The three event caches are optional. When one is left out, a fresh instance with a null
    /// logger is used, and it is shared with no other component.
    /// </summary>
    public EstateService(
        ApiQueryClient client,
        ReferenceDataCache refCache,
        ApiMapper mapper,
        EstateRootsCache rootsCache,
        ResourceIssueCountsCache issueCountsCache,
        IAfLogger<EstateService> logger,
        EventSummaryCountsCache? eventSummaryCache = null,
        EventsSummaryCache? eventsSummaryCache = null,
        EventGroupCountsCache? eventGroupCountsCache = null)
    {
        _client = client;
        _refCache = refCache;
        _mapper = mapper;
        _rootsCache = rootsCache;
        _issueCountsCache = issueCountsCache;
        _logger = logger;
        _eventSummaryCache = eventSummaryCache
            ?? new EventSummaryCountsCache(AfNullLogger<EventSummaryCountsCache>.Instance);
        _eventsSummaryCache = eventsSummaryCache
            ?? new EventsSummaryCache(AfNullLogger<EventsSummaryCache>.Instance);
        _eventGroupCountsCache = eventGroupCountsCache
            ?? new EventGroupCountsCache(AfNullLogger<EventGroupCountsCache>.Instance);
    }

    // Estate tree roots: the full unscoped drain, cached per tenant.
    public async Task<List<Resource>> GetRootResourcesAsync(
        string? tenantCacheKey, CancellationToken ct = default)
    {
        // The drain maps its DTOs, and mapping needs the reference data, so the load has to come
        // first.
        await _refCache.EnsureLoadedAsync(ct);
        // A null scope drains the unscoped root list, cached under "{tenant}|drain|root".
        return await DrainRootsAsync(null, tenantCacheKey, ct);
    }

    /// <summary>
    /// Returns the distinct descendants of all the given resources, gathered in one client call.
    /// </summary>
    public async Task<HashSet<ResourceRef>> GetDescendantRefsAsync(
        IReadOnlyCollection<Guid> resourceGuids, CancellationToken ct = default)
    {
        // Null or empty input returns an empty set without calling the server.
        if (resourceGuids == null || resourceGuids.Count == 0)
            return [];

        var refs = await _client.GetDescendantRefsAsync(resourceGuids, ct);

        // The HashSet removes refs that repeat when one resource sits under several of the given
        // roots.
        return refs.Select(r => new ResourceRef(r.ResourceId, r.ResourceGuid)).ToHashSet();
    }

    // One page of resources matching the search term, optionally narrowed to
    // the given resource types.
    public async Task<PagedList<Resource>> SearchResourcesAsync(
        string term, IReadOnlyList<int>? resourceTypeIds = null, int limit = 50,
        CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Duplicate type ids are removed, and an empty list becomes null so no type filter is
        // sent; the search starts at offset 0 and uses the caller's limit.
        var page = await _client.GetResourcesPageAsync(limit, null, null, true, null, 0, ct,
            resourceTypeIds is { Count: > 0 } ? resourceTypeIds.Distinct() : null,
            false, term, true, false, 0, true);
        return new PagedList<Resource>(this._mapper.MapResources(page.Items), page.Truncated);
    }

    // One page of resources for the Explore tree's topbar search. With
    // sparesOnly and no explicit type, the page is limited to the containable
    // types.
    public async Task<(List<Resource> Items, bool Truncated)> GetResourcesPageAsync(
        string? search, int? resourceTypeId, bool sparesOnly,
        IReadOnlyCollection<int>? containableTypeIds, int offset, int limit,
        CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);
        // An explicit resourceTypeId wins. The containable-type scope is used only with
        // sparesOnly, no explicit type, and a non-empty id list, for example sparesOnly with ids
        // [4,4,9] sends {4,9}.
        var scope = sparesOnly && resourceTypeId is null && containableTypeIds is { Count: > 0 }
            ? containableTypeIds.Distinct()
            : null;
        var page = await _client.GetResourcesPageAsync(limit, null, resourceTypeId, true, null, offset, ct,
            scope, sparesOnly, search, true, false, 0, false);
        return (this._mapper.MapResources(page.Items), page.Truncated);
    }

    // Total active resources and the unallocated count, as computed by the server.
    public async Task<(long Total, long UnmappedLeaves)> GetResourceCountsAsync(
        IReadOnlyCollection<int>? containableTypeIds, CancellationToken ct = default)
    {
        // Needs no reference data because nothing is mapped; an empty id list becomes null, the
        // same as no list.
        var counts = await _client.GetResourceSummaryCountsAsync(
            containableTypeIds is { Count: > 0 } ? containableTypeIds.Distinct() : null, ct);
        return (counts.TotalActive, counts.Unallocated);
    }

    /// <summary>
    /// Every resource of the chosen types, drained page by page up to
    /// <see cref="MaxDrainedRoots"/> rows and sorted by name.
    /// </summary>
    public async Task<List<Resource>> GetResourcesByTypeAsync(
        IReadOnlyList<int> resourceTypeIds, CancellationToken ct = default)
    {
        // The load runs before the empty check, so even an empty request warms the reference
        // cache.
        await _refCache.EnsureLoadedAsync(ct);
        if (resourceTypeIds == null || resourceTypeIds.Count == 0) return [];

        // The callback only logs. The method still returns whatever prefix was drained, sorted by
        // name.
        var resources = await _client.DrainResourcesAsync(
            null,
            resourceTypeIds,
            null,
            true,
            false,
            null,
            false,
            MaxDrainedRoots,
            () => this._logger.LogWarning(
                "Resources-by-type drain hit its {Max}-row ceiling; the list below it is a prefix.",
                MaxDrainedRoots),
            ct);
        return SortByName(this._mapper.MapResources(resources));
    }

    // One keyset page of tree roots. A non-empty scope set is the typed path;
    // null is the unscoped root list. With a tenant key the page is cached.
    public async Task<PagedList<Resource>> GetTreeRootsAsync(
        IReadOnlyList<int>? scopeTypeIds,
        string? tenantCacheKey,
        bool forceRefresh,
        int afterResourceId = 0,
        CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Drops every root page and drain the tenant has cached, not just this one, so later
        // keyset pages cannot mix with a stale first page.
        if (forceRefresh) InvalidateRootsFor(tenantCacheKey);

        // Without a tenant key nothing is cached; with one, the key carries the scope signature
        // and cursor, e.g. "t1|3,7|a0".
        var page = tenantCacheKey is null
            ? await FetchRootDtosAsync(scopeTypeIds, afterResourceId, RootPageSize, ct)
            : await _rootsCache.GetPageAsync(
                RootsCacheKey(tenantCacheKey, scopeTypeIds, afterResourceId),
                c => FetchRootDtosAsync(scopeTypeIds, afterResourceId, RootPageSize, c),
                forceRefresh, ct);

        return new PagedList<Resource>(this._mapper.MapResources(page.Items), page.Truncated);
    }

    // One page of root DTOs after the given resource id. A page only counts as
    // truncated when it carries items.
    private async Task<CachedList<ApiResourceDto>> FetchRootDtosAsync(
        IReadOnlyList<int>? scopeTypeIds, int afterResourceId, int pageSize, CancellationToken ct)
    {
        // A scope with duplicates such as [7,3,7] is sent as [7,3]; an empty list is treated like
        // null.
        var types = scopeTypeIds is { Count: > 0 }
            ? scopeTypeIds.Distinct().ToList()
            : null;

        // The typed and unscoped calls differ only in the type list and one boolean flag. Both
        // take keyset pages after afterResourceId instead of using an offset.
        var page = types is not null
            ? await this._client.GetResourcesPageAsync(pageSize, null, null, true, null, 0, ct,
                types, false, null, false, false, afterResourceId, true)
            : await this._client.GetResourcesPageAsync(pageSize, null, null, true, null, 0, ct,
                null, true, null, false, false, afterResourceId, true);

        // Keeping Truncated false for an empty page lets the drain loop call Max on the items
        // without risk of an empty sequence.
        return new CachedList<ApiResourceDto>(page.Items, page.Truncated && page.Items.Count > 0);
    }

    // Every root for the scope, drained page by page; cached per tenant.
    private async Task<List<Resource>> DrainRootsAsync(
        IReadOnlyList<int>? scopeTypeIds, string? tenantCacheKey, CancellationToken ct)
    {
        // The drain is cached with forceRefresh false. Only GetTreeRootsAsync's prefix
        // invalidation clears a cached drain.
        var page = tenantCacheKey is null
            ? await DrainRootDtosAsync(scopeTypeIds, ct)
            : await _rootsCache.GetPageAsync(DrainCacheKey(tenantCacheKey, scopeTypeIds),
                c => DrainRootDtosAsync(scopeTypeIds, c), false, ct);

        return SortByName(this._mapper.MapResources(page.Items));
    }

    /// <summary>
    /// Walks keyset pages by raising the cursor to the largest ResourceId seen, until a page is not
    /// truncated, the ceiling is reached, or the cursor stops moving.
    /// </summary>
    private async Task<CachedList<ApiResourceDto>> DrainRootDtosAsync(
        IReadOnlyList<int>? scopeTypeIds, CancellationToken ct)
    {
        var all = new List<ApiResourceDto>();
        var afterResourceId = 0;
        while (true)
        {
            // Each page starts after the largest id of the page before it, e.g. 0, then 10000's
            // highest id, and so on.
            var page = await FetchRootDtosAsync(scopeTypeIds, afterResourceId, DrainPageSize, ct);
            all.AddRange(page.Items);
            if (!page.Truncated) break;

            if (all.Count >= MaxDrainedRoots)
            {
                this._logger.LogWarning(
                    "Root drain hit its {Max}-row ceiling; the ranking below it is over a prefix.",
                    MaxDrainedRoots);
                break;
            }

            var maxId = page.Items.Max(r => r.ResourceId);
            // Stops when the cursor would not move forward, so a server that returns the same page
            // again cannot cause an endless loop.
            if (maxId <= afterResourceId) break;
            afterResourceId = maxId;
        }

        // The drained list is always stored as complete (Truncated false), even when the ceiling
        // cut it short.
        return new CachedList<ApiResourceDto>(all, false);
    }

    /// <summary>
    /// Shares the tenant prefix with the page keys, so InvalidateRootsFor drops drains too; e.g.
    /// "t1|drain|3,7".
    /// </summary>
    private static string DrainCacheKey(string tenantCacheKey, IReadOnlyList<int>? scopeTypeIds) =>
        TenantKeyPrefix(tenantCacheKey) + "drain|" + ScopeSignature(scopeTypeIds);

    // Drops every cached root page of the tenant.
    private void InvalidateRootsFor(string? tenantCacheKey) =>
        _rootsCache.InvalidatePrefix(TenantKeyPrefix(tenantCacheKey));

    private static string RootsCacheKey(
        string tenantCacheKey, IReadOnlyList<int>? scopeTypeIds, int afterResourceId) =>
        $"{TenantKeyPrefix(tenantCacheKey)}{ScopeSignature(scopeTypeIds)}|a{afterResourceId}";

    /// <summary>
    /// A null tenant gives the "-|" prefix, so a null key never collides with a real tenant's
    /// entries.
    /// </summary>
    private static string TenantKeyPrefix(string? tenantCacheKey) =>
        (tenantCacheKey ?? "-") + "|";

    /// <summary>
    /// Deduplicating and sorting makes [7,3,3] and [3,7] share the signature "3,7"; null or empty
    /// gives "root".
    /// </summary>
    private static string ScopeSignature(IReadOnlyList<int>? scopeTypeIds) => scopeTypeIds is { Count: > 0 }
        ? string.Join(',', scopeTypeIds.Distinct().OrderBy(i => i))
        : "root";

    // Issue counts (the branch badges), folded from the API's per-group rows.
    // With a tenant key the rows are cached; forceRefresh drops the entry.
    public async Task<IReadOnlyDictionary<int, ResourceIssueCount>> GetTreeIssueCountsAsync(
        string? tenantCacheKey, bool forceRefresh, CancellationToken ct = default)
    {
        // A null key reads straight from the client and folds the rows each time.
        if (tenantCacheKey is null)
            return FoldIssueCounts(await this._client.GetResourceIssueCountsAsync(ct));

        // forceRefresh is passed on to the cache, which fetches again instead of returning the
        // stored rows.
        var rows = await _issueCountsCache.GetAsync(
            $"{tenantCacheKey}|issues", FetchIssueCountDtosAsync, forceRefresh, ct);
        return FoldIssueCounts(rows);
    }

    private async Task<IReadOnlyList<ApiResourceIssueCountDto>> FetchIssueCountDtosAsync(CancellationToken ct) =>
        await this._client.GetResourceIssueCountsAsync(ct);

    /// <summary>
    /// Ranks come from SeverityBands; the folds below keep the smallest rank seen.
    /// </summary>
    private static int EventBandRank(string? severity) => SeverityBands.RankOfSeverity(severity);

    private static string? BandName(int? rank) => SeverityBands.FromRank(rank);

    // Alerts always rank as Critical.
    private static readonly int FiringAlertBandRank = SeverityBands.Rank("Critical");

    /// <summary>
    /// Merges the per-group rows into one entry per ResourceId, adding counts and keeping the
    /// smallest band rank among rows with open items. Example: for resource 5, an alert row (own 1,
    /// subtree 2) and a Warning row (own 0, subtree 3) give OwnFiringAlerts 1, SubtreeFiringAlerts
    /// 2, SubtreeOpenCount 3, an own band from the alert rank only, and a subtree band from the
    /// smaller of the two ranks.
    /// </summary>
    private static Dictionary<int, ResourceIssueCount> FoldIssueCounts(
        IReadOnlyList<ApiResourceIssueCountDto> rows)
    {
        var byResource = new Dictionary<int, IssueAccumulator>();
        foreach (var row in rows)
        {
            if (!byResource.TryGetValue(row.ResourceId, out var acc))
                byResource[row.ResourceId] = acc = new IssueAccumulator();

            // Alerts ignore their severity text and always use the Critical rank.
            var rank = row.IsAlert ? FiringAlertBandRank : EventBandRank(row.Severity);
            if (row.IsAlert)
            {
                acc.OwnFiringAlerts += row.OwnOpenCount;
                acc.SubtreeFiringAlerts += row.SubtreeOpenCount;
            }
            else
            {
                acc.OwnOpenCount += row.OwnOpenCount;
                acc.SubtreeOpenCount += row.SubtreeOpenCount;
            }

            // Rows with zero count add nothing to the band, so a resource whose rows are all zero
            // gets a null band name.
            if (row.OwnOpenCount > 0)
                acc.OwnBandRank = acc.OwnBandRank is { } own ? Math.Min(own, rank) : rank;
            if (row.SubtreeOpenCount > 0)
                acc.SubtreeBandRank = acc.SubtreeBandRank is { } sub ? Math.Min(sub, rank) : rank;
        }

        return byResource.ToDictionary(
            kv => kv.Key,
            kv => new ResourceIssueCount(
                kv.Value.OwnOpenCount,
                kv.Value.SubtreeOpenCount,
                kv.Value.OwnFiringAlerts,
                kv.Value.SubtreeFiringAlerts,
                BandName(kv.Value.OwnBandRank),
                BandName(kv.Value.SubtreeBandRank)));
    }

    // Mutable accumulator for one resource's fold of issue-count rows.
    private sealed class IssueAccumulator
    {
        public int OwnOpenCount;
        public int SubtreeOpenCount;
        public int OwnFiringAlerts;
        public int SubtreeFiringAlerts;
        /// <summary>
        /// Null until a row with a positive own count arrives; after that it holds the smallest
        /// rank seen.
        /// </summary>
        public int? OwnBandRank;
        public int? SubtreeBandRank;
    }

    /// <summary>
    /// Per resource type tally used by FoldEventSummary; TopBandRank follows the same smallest-rank
    /// rule as IssueAccumulator.
    /// </summary>
    private sealed class TypeIssueAccumulator
    {
        public int OpenCount;
        public int FiringAlerts;
        public int? TopBandRank;
    }

    /// <summary>
    /// Wrapper over GetChildrenPageAsync that drops the Truncated flag.
    /// </summary>
    public async Task<List<Resource>> GetChildrenAsync(
        Guid parentGuid, bool includeRemoved = false, CancellationToken ct = default,
        int offset = 0, int? limit = null, IReadOnlyList<int>? resourceTypeIds = null) =>
        (await GetChildrenPageAsync(parentGuid, includeRemoved, ct, offset, limit, resourceTypeIds)).Items;

    public async Task<(List<Resource> Items, bool Truncated)> GetChildrenPageAsync(
        Guid parentGuid, bool includeRemoved = false, CancellationToken ct = default,
        int offset = 0, int? limit = null, IReadOnlyList<int>? resourceTypeIds = null)
    {
        await _refCache.EnsureLoadedAsync(ct);

        var page = await _client.GetChildrenPageAsync(
            parentGuid,
            includeRemoved,
            false,
            ct,
            offset,
            limit,
            resourceTypeIds);

        // Sorting happens after paging, so only the children in this page are ordered by name, not
        // the whole child list.
        return (SortByName(this._mapper.MapResources(page.Items)), page.Truncated);
    }

    // Counts-only facet summary. Null from the client means the call failed.
    public async Task<ResourceFacetSummary> GetFacetSummaryAsync(Guid resourceGuid,
        CancellationToken ct = default)
    {
        // The client reports failure as null; throwing here keeps a failed read from looking like
        // a summary of zeros.
        var api = await _client.GetResourceFacetSummaryAsync(resourceGuid, ct);
        if (api is null)
            throw new InvalidOperationException($"Facet summary request failed for resource {resourceGuid}.");

        return new ResourceFacetSummary
        {
            AttributeCount = api.AttributeCount,
            EventCount = api.EventCount,
            MappingCount = api.MappingCount,
            HasMetrics = api.HasMetrics,
            HasLogs = api.HasLogs,
            HasExecutions = api.HasExecutions,
            FailedExecutionCount = api.FailedExecutionCount,
        };
    }

    private static List<Resource> SortByName(List<Resource> resources) =>
        ResourceOrder.ByName(resources);

    /// <summary>
    /// Batched sibling of <see cref="GetAncestorPathAsync"/>: every resource's
    /// ancestor chain in one server call.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, List<Resource>>> GetAncestorPathsAsync(
        IReadOnlyCollection<Guid> resourceGuids, CancellationToken ct = default)
    {
        // Null or empty input returns an empty dictionary before the reference cache is touched.
        if (resourceGuids == null || resourceGuids.Count == 0)
            return new Dictionary<Guid, List<Resource>>();

        await _refCache.EnsureLoadedAsync(ct);

        // Unlike GetAncestorPathAsync, each chain is mapped in the order the server sends it, with
        // no reversal, cycle check or self entry.
        var page = await _client.GetAncestorPathsAsync(resourceGuids, ct);
        return page.ToDictionary(c => c.ResourceGuid, c => this._mapper.MapResources(c.Ancestors));
    }

    /// <summary>
    /// The resource's branch from the root down to the resource itself.
    /// </summary>
    public async Task<List<Resource>> GetAncestorPathAsync(Guid resourceGuid, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // An unknown resource gives an empty path before the ancestors are requested.
        var self = await this._client.GetResourceAsync(resourceGuid, ct);
        if (self is null)
            return [];

        var ancestors = await this._client.GetAncestorsAsync(resourceGuid, ct);

        // Empty ancestors while the resource names a parent is a failed read,
        // not a root.
        if (ancestors.Count == 0 && self.ParentResourceGuid is { } claimed && claimed != Guid.Empty)
        {
            this._logger.LogWarning(
                "Ancestor chain for {Guid} came back empty but the resource names parent {Parent} — treating as a failed read.",
                resourceGuid, claimed);
            return [];
        }

        // The chain arrives closest ancestor first; repeated guids are skipped.
        var ancestorChain = new List<ApiResourceDto>(ancestors.Count);
        // Seeding the set with the resource's own guid drops any chain entry that points back to
        // the resource itself.
        var seenGuids = new HashSet<Guid> { resourceGuid };
        foreach (var ancestor in ancestors)
        {
            if (seenGuids.Add(ancestor.ResourceGuid))
                ancestorChain.Add(ancestor);
        }

        // A size difference means at least one duplicate guid was removed; the remaining chain is
        // still returned.
        if (ancestorChain.Count != ancestors.Count)
            this._logger.LogWarning("Cycle in ancestor chain detected at {Guid}", resourceGuid);

        // Reverse walk order so the component receives [root, …, self].
        ancestorChain.Reverse();
        // Example: self S with ancestors [P, G, R] becomes [R, G, P, S].
        ancestorChain.Add(self);

        var mapped = this._mapper.MapResources(ancestorChain);

        // Each entry's parent is the entry before it in the chain.
        for (int i = 1; i < mapped.Count; i++)
            mapped[i].ParentResourceGuid = mapped[i - 1].ResourceGuid;

        return mapped;
    }

    public async Task<List<ResourceAttributeValue>> GetResourceAttributesAsync(
        Guid resourceGuid, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);
        // One request with the fixed arguments 0 and 1000; no further pages are fetched.
        return this._mapper.MapAttributes(await this._client.GetResourceAttributesAsync(resourceGuid, 0, 1000, ct));
    }

    public async Task<List<ResourceEvent>> GetEventsForResourceAsync(
        Guid resourceGuid, bool? isOpen = null, string? severity = null,
        int? limit = null, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Only resource, isOpen, severity and limit come from the caller; a null limit becomes
        // 1000.
        var events = await _client.GetEventsAsync(
            resourceGuid,
            isOpen,
            severity,
            null,
            null,
            null,
            0,
            limit ?? 1000,
            ct,
            false,
            true);

        return this._mapper.MapEvents(events);
    }

    public async Task<List<ResourceEvent>> GetRecentOpenEventsAsync(
        int limit = 10, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // No resource guid is given, so this reads open events across the whole estate, at most
        // limit of them.
        var events = await _client.GetEventsAsync(null, true, null, null, null, null, 0, limit, ct, false, true);
        return this._mapper.MapEvents(events);
    }

    // The grouped problem rows for instance resource types, optionally scoped
    // to resources (and their descendants) and filtered to severity bands.
    public async Task<IReadOnlyList<ProblemRow>> GetProblemRowsAsync(
        IReadOnlyCollection<int>? resourceScopeIds = null, bool expandDescendants = false,
        string? source = null, bool includeSuppressed = false, bool groupByOwnResource = false,
        IReadOnlyCollection<string>? severityBands = null, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // InstanceResourceTypeCsv reads the reference cache, so it must run after
        // EnsureLoadedAsync.
        var rows = await _client.GetProblemRowsAsync(InstanceResourceTypeCsv(), source,
            ToScopeCsv(resourceScopeIds), expandDescendants, groupByOwnResource, includeSuppressed,
            ct, null, 0, null);
        return Fold(rows, severityBands);
    }

    /// <summary>
    /// Turns the server's grouped rows into ProblemGroupCount values, filters them to the requested
    /// bands, and builds presentation rows with verb sources taken from the same raw rows.
    /// </summary>
    private IReadOnlyList<ProblemRow> Fold(
        PagedList<ApiProblemGroupCountDto> rows, IReadOnlyCollection<string>? severityBands = null)
    {
        // Event type names come from the reference cache, and a missing scope resource name
        // becomes an empty string.
        var counts = rows.Items.Select(r => new ProblemGroupCount(
            r.Source,
            r.ReferenceId,
            r.EventTypeId,
            _refCache.GetEventTypeName(r.EventTypeId),
            r.ScopeResourceGuid.ToString(),
            r.ScopeResourceName ?? "",
            r.Severity,
            r.Count,
            r.OldestOccurrenceUtc,
            r.RepresentativeTitle));

        return ProblemRowPresenter.FromGroupedCounts(
            ProblemRowPresenter.InBands(counts, severityBands),
            RuleVerbSource.FromServerRows(rows.Items));
    }

    // The resource's open findings plus the problems underneath it, loaded in
    // parallel.
    public async Task<ResourceView> GetResourceViewAsync(Resource resource, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(resource);

        // A resource without a guid gets no findings, but the underneath query still runs.
        var findingsTask = resource.ResourceGuid is { } guid
            ? GetEventsForResourceAsync(guid, true, null, null, ct)
            : Task.FromResult(new List<ResourceEvent>());
        var underneathTask = GetUnderneathProblemsAsync(resource, ct);

        // Both tasks run at the same time; reading Result after WhenAll does not block.
        await Task.WhenAll(findingsTask, underneathTask);

        var findings = findingsTask.Result
            .Select(e => new ResourceFinding(
                e.EventGuid.ToString(),
                FindingSnapshots.TitleOr(e.Title, e.EventTypeName),
                e.Details,
                e.Source,
                e.Severity,
                e.CreatedAtUtc,
                null,
                e.IsIgnored))
            .ToList();

        // Fold is called without bands, so every severity is kept here.
        var underneath = Fold(underneathTask.Result);
        var looksCollected = ResourcePresenter.LooksCollected(resource.FacetSummary);

        return ResourcePresenter.Build(findings, underneath, looksCollected, null,
            underneathTask.Result.Total, resource.ResourceGuid?.ToString());
    }

    /// <summary>
    /// Problems below the resource: no source filter, descendants expanded, grouped by owning
    /// resource, suppressed events left out, limited by the budget and ordered by the severity rank
    /// list.
    /// </summary>
    private async Task<PagedList<ApiProblemGroupCountDto>> GetUnderneathProblemsAsync(
        Resource resource, CancellationToken ct)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // A resource with no positive ResourceId sends an empty scope string instead of null.
        return await _client.GetProblemRowsAsync(InstanceResourceTypeCsv(), null,
            ToScopeCsv(resource.ResourceId > 0 ? new[] { resource.ResourceId } : Array.Empty<int>()),
            true, true, false, ct, resource.ResourceGuid, UnderneathScopeBudget, SeverityBands.RankOrderCsv);
    }

    /// <summary>
    /// Comma-joined ids of the resource types FindingScope treats as monitored instances, e.g.
    /// "3,8".
    /// </summary>
    private string InstanceResourceTypeCsv() =>
        string.Join(',', _refCache.GetResourceTypes()
            .Where(t => FindingScope.IsMonitoredInstanceType(t.Name))
            .Select(t => t.Id));

    /// <summary>
    /// Null stays null so the client can tell "no scope" from an empty scope.
    /// </summary>
    private static string? ToScopeCsv(IReadOnlyCollection<int>? ids) =>
        ids is null ? null : string.Join(',', ids);

    // Open-issue totals of the estate by source, by severity band and by
    // resource type. With a tenant key the rows are cached.
    public async Task<EstateIssueSummary> GetEstateIssueSummaryAsync(
        string? tenantCacheKey, bool forceRefresh, CancellationToken ct = default)
    {
        // With no tenant key, the rows are fetched and folded fresh on every call.
        if (tenantCacheKey is null)
            return FoldEventSummary(await _client.GetEventSummaryCountsAsync(ct));

        var rows = await _eventSummaryCache.GetAsync(
            $"{tenantCacheKey}|eventsummary", FetchEventSummaryDtosAsync, forceRefresh, ct);
        return FoldEventSummary(rows);
    }

    private async Task<IReadOnlyList<ApiEventSummaryCountDto>> FetchEventSummaryDtosAsync(CancellationToken ct) =>
        await _client.GetEventSummaryCountsAsync(ct);

    /// <summary>
    /// Adds the rows into totals by source, by band and by resource type. Example: an alert row
    /// with 2 open and a "disk" Warning row with 3 open give Alert 2, disk 3, Critical 2, and the
    /// Warning band 3, with the type's top rank being the smaller of the two ranks.
    /// </summary>
    internal static EstateIssueSummary FoldEventSummary(IReadOnlyList<ApiEventSummaryCountDto> rows)
    {
        // Case-insensitive keys merge sources such as "disk" and "Disk" into one total.
        var bySource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byBand = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byType = new Dictionary<int, TypeIssueAccumulator>();

        foreach (var row in rows)
        {
            // Alerts are always counted under "Alert" whatever their source; a null source becomes
            // "Other".
            var source = row.IsAlert ? "Alert" : row.Source ?? "Other";
            bySource[source] = bySource.GetValueOrDefault(source) + row.OpenCount;

            var band = row.IsAlert ? "Critical" : SeverityBands.Of(row.Severity);
            byBand[band] = byBand.GetValueOrDefault(band) + row.OpenCount;

            if (!byType.TryGetValue(row.ResourceTypeId, out var acc))
                byType[row.ResourceTypeId] = acc = new TypeIssueAccumulator();

            var rank = row.IsAlert ? FiringAlertBandRank : EventBandRank(row.Severity);
            if (row.IsAlert)
                acc.FiringAlerts += row.OpenCount;
            else
                acc.OpenCount += row.OpenCount;

            // Zero-count rows still create a type entry, but they never set its top band.
            if (row.OpenCount > 0)
                acc.TopBandRank = acc.TopBandRank is { } top ? Math.Min(top, rank) : rank;
        }

        return new EstateIssueSummary(
            bySource,
            byBand,
            byType.ToDictionary(
                kv => kv.Key,
                kv => new TypeIssueCount(kv.Value.OpenCount, kv.Value.FiringAlerts, BandName(kv.Value.TopBandRank))));
    }

    // The top roots of the scope, ranked by a metric when one is given and by
    // open issues otherwise, each with the latest values of its type's metrics.
    public async Task<IReadOnlyList<SignalRow>> GetSignalLeadersAsync(
        IReadOnlyList<int>? scopeTypeIds, int topN, int? rankMetricTypeId, bool rankAscending,
        string? tenantCacheKey, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Roots come back sorted by name, which decides which roots fall inside the metric guid
        // cap below.
        var roots = await DrainRootsAsync(scopeTypeIds, tenantCacheKey, ct);
        if (roots.Count == 0)
            return Array.Empty<SignalRow>();

        // Issue counts are fetched even when ranking by metric, because BuildSignalRows attaches
        // them to every row.
        var issueCounts = await GetTreeIssueCountsAsync(tenantCacheKey, false, ct);

        List<Resource> ranked;
        if (rankMetricTypeId is { } rankTypeId)
        {
            // Only the first 50 distinct guids, taken in name order, get a ranking value; the rest
            // rank as unvalued.
            var rankGuids = TrimGuids(roots.Select(r => r.ResourceGuid).OfType<Guid>());
            Dictionary<Guid, double> valuesByGuid;
            if (rankGuids.Count == 0)
            {
                valuesByGuid = new Dictionary<Guid, double>();
            }
            else
            {
                // Rows for other metric types are filtered out before the guid-keyed dictionary is
                // built.
                var latest = await _client.GetLatestMetricsAsync(rankGuids, [rankTypeId], 168, ct);
                valuesByGuid = latest
                    .Where(m => m.MetricTypeId == rankTypeId)
                    .ToDictionary(m => m.ResourceGuid, m => m.Value);
            }
            ranked = RankByMetric(roots, valuesByGuid, rankAscending, topN);
        }
        else
        {
            ranked = RankByIssues(roots, issueCounts, topN);
        }

        if (ranked.Count == 0)
            return Array.Empty<SignalRow>();

        var mappingsByType = new Dictionary<int, IReadOnlyList<RefTypeMappingEntry>>();
        var metricTypeIds = new HashSet<int>();
        // Collects the mapped metric types of every distinct resource type among the ranked roots,
        // both to send in the request and for BuildSignalRows.
        foreach (var typeId in ranked
                     .Where(r => r.ResourceTypeId.HasValue)
                     .Select(r => r.ResourceTypeId!.Value)
                     .Distinct())
        {
            var mappings = _refCache.GetMetricTypeMappingsForResourceType(typeId, 1);
            mappingsByType[typeId] = mappings;
            foreach (var mapping in mappings)
                metricTypeIds.Add(mapping.Type.Id);
        }

        // Both lists are trimmed, so a request never exceeds 50 guids or 16 metric types.
        var guids = TrimGuids(ranked.Select(r => r.ResourceGuid).OfType<Guid>());
        var typeIds = TrimMetricTypeIds(metricTypeIds);

        Dictionary<(Guid, int), double> latestByGuidAndType;
        // If either list is empty, the metrics call is skipped and every value comes out null.
        if (guids.Count == 0 || typeIds.Count == 0)
        {
            latestByGuidAndType = new Dictionary<(Guid, int), double>();
        }
        else
        {
            var latest = await _client.GetLatestMetricsAsync(guids, typeIds, 168, ct);
            latestByGuidAndType = latest.ToDictionary(m => (m.ResourceGuid, m.MetricTypeId), m => m.Value);
        }

        return BuildSignalRows(ranked, issueCounts, mappingsByType, latestByGuidAndType);
    }

    internal static List<Guid> TrimGuids(IEnumerable<Guid> guids) =>
        guids.Distinct().Take(MaxMetricGuids).ToList();

    internal static List<int> TrimMetricTypeIds(IEnumerable<int> ids) =>
        ids.Distinct().Take(MaxMetricTypeIds).ToList();

    /// <summary>
    /// Sorts by subtree open events plus subtree firing alerts, highest first, and breaks ties by
    /// name. Example: A (3 open, 2 alerts) = 5 comes before B = 0, and a root with ResourceId 0 or
    /// no entry counts as 0.
    /// </summary>
    internal static List<Resource> RankByIssues(
        IReadOnlyList<Resource> roots, IReadOnlyDictionary<int, ResourceIssueCount> issueCounts, int topN) =>
        roots
            .OrderByDescending(r => r.ResourceId != 0 && issueCounts.TryGetValue(r.ResourceId, out var count)
                ? count.SubtreeOpenCount + count.SubtreeFiringAlerts
                : 0)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Take(topN)
            .ToList();

    // Resources with a value come first in value order; the rest follow by name.
    internal static List<Resource> RankByMetric(
        IReadOnlyList<Resource> roots, IReadOnlyDictionary<Guid, double> valuesByGuid, bool ascending, int topN)
    {
        // Pairs each root with its value, or null when it has no guid or no reading.
        var withValues = roots
            .Select(r => (Resource: r, Value: r.ResourceGuid is { } guid && valuesByGuid.TryGetValue(guid, out var v)
                ? v
                : (double?)null))
            .ToList();

        // Example ascending: A=5, B=2, C without a value gives B, A, C; descending gives A, B, C.
        IEnumerable<(Resource Resource, double? Value)> valued = withValues.Where(t => t.Value.HasValue);
        valued = ascending
            ? valued.OrderBy(t => t.Value!.Value).ThenBy(t => t.Resource.Name, StringComparer.OrdinalIgnoreCase)
            : valued.OrderByDescending(t => t.Value!.Value).ThenBy(t => t.Resource.Name, StringComparer.OrdinalIgnoreCase);

        var unvalued = withValues
            .Where(t => !t.Value.HasValue)
            .OrderBy(t => t.Resource.Name, StringComparer.OrdinalIgnoreCase);

        return valued.Concat(unvalued).Select(t => t.Resource).Take(topN).ToList();
    }

    /// <summary>
    /// Builds one row per ranked resource, keeping the ranked order, with its issue counts and one
    /// value per mapped metric type.
    /// </summary>
    internal static List<SignalRow> BuildSignalRows(
        IReadOnlyList<Resource> ranked,
        IReadOnlyDictionary<int, ResourceIssueCount> issueCounts,
        IReadOnlyDictionary<int, IReadOnlyList<RefTypeMappingEntry>> mappingsByType,
        IReadOnlyDictionary<(Guid, int), double> latestByGuidAndType)
    {
        var rows = new List<SignalRow>(ranked.Count);
        foreach (var resource in ranked)
        {
            // Null issues mean the resource has no ResourceId or no entry in the counts.
            var issues = resource.ResourceId != 0 && issueCounts.TryGetValue(resource.ResourceId, out var count)
                ? count
                : null;

            var values = new List<SignalValue>();
            if (resource.ResourceTypeId is { } typeId && mappingsByType.TryGetValue(typeId, out var mappings))
            {
                foreach (var mapping in mappings)
                {
                    // A missing reading gives a null value, so the metric column is still present.
                    double? value = resource.ResourceGuid is { } guid
                        && latestByGuidAndType.TryGetValue((guid, mapping.Type.Id), out var latest)
                            ? latest
                            : null;
                    values.Add(new SignalValue(mapping.Type.Id, mapping.Type.DisplayName, value,
                        mapping.Type.GetString("unit")));
                }
            }

            rows.Add(new SignalRow(resource, issues, values));
        }
        return rows;
    }

    // The top resources of one type ranked server-side by one metric.
    public async Task<IReadOnlyList<SignalRow>> GetMetricLeadersAsync(
        int resourceTypeId, int metricTypeId, int topN, bool ascending, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // The server does the ranking; this method only adds labels and units.
        var ranked = await _client.GetRankedResourcesAsync(resourceTypeId, metricTypeId, topN, ascending, 168, ct);
        if (ranked.Count == 0)
            return Array.Empty<SignalRow>();

        var metricType = _refCache.GetMetricTypes().FirstOrDefault(m => m.Id == metricTypeId);
        // Falls back to the cache's name lookup when the metric type is not in the cached list.
        var signalLabel = metricType?.DisplayName ?? _refCache.GetMetricTypeName(metricTypeId);
        var signalUnit = metricType?.GetString("unit");
        var typeDisplayName = _refCache.GetResourceTypeName(resourceTypeId);
        var typeOTelName = _refCache.GetResourceTypeOTelName(resourceTypeId);

        // Builds a lightweight Resource from the DTO alone, with no ResourceId, so rows carry no
        // issue counts.
        return ranked.Select(dto => new SignalRow(
            new Resource
            {
                Name = dto.ResourceName,
                ResourceGuid = dto.ResourceGuid,
                ResourceTypeId = resourceTypeId,
                ResourceTypeOTelName = typeOTelName,
                TypeDisplayName = typeDisplayName,
                IsActive = true
            },
            null,
            new List<SignalValue> { new SignalValue(metricTypeId, signalLabel, dto.Value, signalUnit) }))
            .ToList();
    }

    public async Task<List<ResourceMapping>> GetMappingsForResourceAsync(
        Guid resourceGuid, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Reads a single window using the fixed arguments 0 and 1000.
        var mappings = await _client.GetMappingsAsync(resourceGuid, null, null, 0, 1000, ct);
        var mapped = mappings.Select(this._mapper.MapMapping).ToList();

        // Resolve the related resources' names in parallel.
        var remoteGuids = mapped.Select(m => m.RelatedResourceGuid).Distinct().ToList();
        // One GetResourceAsync call per distinct related guid, all running at the same time; a
        // missing resource falls back to its guid string.
        var nameTasks = remoteGuids.Select(async guid =>
        {
            var resource = await _client.GetResourceAsync(guid, ct);
            return (guid, name: resource?.Name ?? guid.ToString());
        });
        var nameResults = await Task.WhenAll(nameTasks);
        var guidToName = nameResults.ToDictionary(r => r.guid, r => r.name);

        foreach (var mapping in mapped)
        {
            mapping.RelatedResourceName = guidToName.GetValueOrDefault(
                mapping.RelatedResourceGuid, mapping.RelatedResourceGuid.ToString());
        }

        return mapped;
    }

    /// <summary>
    /// Each patch sets one timestamp to the current UTC time; AcknowledgeEventAsync,
    /// ResolveEventAsync and CloseEventAsync differ only in which field they set.
    /// </summary>
    public Task<bool> AcknowledgeEventAsync(Guid eventGuid, CancellationToken ct = default) =>
        PatchEventInvalidatingCachesAsync(eventGuid,
            new EventPatchDto { AcknowledgedAtUtc = DateTime.UtcNow }, ct);

    public Task<bool> ResolveEventAsync(Guid eventGuid, CancellationToken ct = default) =>
        PatchEventInvalidatingCachesAsync(eventGuid,
            new EventPatchDto { ResolvedAtUtc = DateTime.UtcNow }, ct);

    public Task<bool> CloseEventAsync(Guid eventGuid, CancellationToken ct = default) =>
        PatchEventInvalidatingCachesAsync(eventGuid,
            new EventPatchDto { ClosedAtUtc = DateTime.UtcNow }, ct);

    /// <summary>
    /// A null or whitespace reason is replaced by a fixed default text.
    /// </summary>
    public Task<bool> IgnoreEventAsync(Guid eventGuid, string? reason = null, CancellationToken ct = default) =>
        PatchEventInvalidatingCachesAsync(eventGuid, new EventPatchDto
        {
            SuppressedAtUtc = DateTime.UtcNow,
            SuppressionReason = string.IsNullOrWhiteSpace(reason) ? "Ignored from Advise" : reason
        }, ct);

    /// <summary>
    /// Clears the suppression set by IgnoreEventAsync.
    /// </summary>
    public Task<bool> RestoreEventAsync(Guid eventGuid, CancellationToken ct = default) =>
        PatchEventInvalidatingCachesAsync(eventGuid,
            new EventPatchDto { ClearSuppression = true }, ct);

    // Patch one event and, on success, drop the issue-count and event-summary
    // caches so the change shows on the next read.
    private async Task<bool> PatchEventInvalidatingCachesAsync(
        Guid eventGuid, EventPatchDto patch, CancellationToken ct)
    {
        // InvalidateAll takes no key, so a successful patch clears these caches for every tenant;
        // the roots cache is left alone.
        var ok = await _client.PatchEventAsync(eventGuid, patch, ct);
        if (ok)
        {
            _issueCountsCache.InvalidateAll();
            _eventSummaryCache.InvalidateAll();
            _eventsSummaryCache.InvalidateAll();
            _eventGroupCountsCache.InvalidateAll();
        }
        return ok;
    }

    public async Task<int> CreateResourcesAsync(
        IReadOnlyList<ResourceCreateRequest> resources, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // An empty guid is replaced with a new one, and the same DTOs are then passed to the
        // activity record so it reports the guid that was written.
        var dtos = resources.Select(r => new ApiResourceDto
        {
            ResourceGuid = r.ResourceGuid == Guid.Empty ? Guid.NewGuid() : r.ResourceGuid,
            Name = r.Name,
            ResourceTypeId = r.ResourceTypeId,
            ResourceTypeName = _refCache.GetResourceTypeOTelName(r.ResourceTypeId),
            ParentResourceGuid = r.ParentResourceGuid,
            ResourceDefaultId = r.ResourceDefaultId,
            IsActive = true,
            CachedAtUtc = DateTime.UtcNow,
            LastUpdatedAtUtc = DateTime.UtcNow
        }).ToList();

        var written = await _client.BulkUpsertResourcesAsync(dtos, ct);

        // Activity is recorded only when the server reports that at least one row was written.
        if (written > 0)
            await RecordResourcesAddedAsync(dtos, ct);

        return written;
    }

    // Records the added resources in the activity feed. A failure here is
    // logged and never fails the resource write.
    private async Task RecordResourcesAddedAsync(
        IReadOnlyList<ApiResourceDto> created, CancellationToken ct)
    {
        try
        {
            // A single resource gets a titled entry that names its guid; a batch gets one summary
            // entry with only the count.
            if (created.Count == 1)
            {
                var c = created[0];
                var typeName = _refCache.GetResourceTypeName(c.ResourceTypeId);
                var title = string.IsNullOrEmpty(typeName)
                    ? "Added " + c.Name + " to the estate"
                    : $"Added {c.Name} ({typeName}) to the estate";
                // Keeps the title at 200 characters: a 250-character title becomes its first 199
                // characters plus an ellipsis.
                if (title.Length > 200) title = title[..199] + "…";

                await _client.RecordActivityAsync(new ActivityEventInsertRequest
                {
                    EventType = "resource.added",
                    EntityType = "Resource",
                    EntityGuid = c.ResourceGuid,
                    Title = title,
                }, ct);
            }
            else
            {
                await _client.RecordActivityAsync(new ActivityEventInsertRequest
                {
                    EventType = "resource.added",
                    EntityType = "Resource",
                    Title = $"Added {created.Count} resources to the estate",
                }, ct);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex,
                "Failed to record resource.added activity for {Count} resource(s)", created.Count);
        }
    }

    public async Task<bool> SetContainmentParentAsync(
        Resource resource, Guid? parentGuid, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Without a guid or a type id, nothing is written and the method returns false.
        if (resource.ResourceGuid is not { } guid || resource.ResourceTypeId is not { } typeId)
            return false;

        // Null parent = detach.
        var dto = new ApiResourceDto
        {
            ResourceGuid = guid,
            Name = resource.Name,
            ResourceTypeId = typeId,
            ResourceTypeName = _refCache.GetResourceTypeOTelName(typeId),
            ParentResourceGuid = parentGuid,
            DetachParent = parentGuid is null,
            ResourceDefaultId = resource.ResourceDefaultId,
            IsActive = true,
            CachedAtUtc = DateTime.UtcNow,
            LastUpdatedAtUtc = DateTime.UtcNow
        };

        // A single-item bulk upsert; success means the server wrote at least one row.
        var written = await _client.BulkUpsertResourcesAsync([dto], ct);
        return written > 0;
    }

    public async Task<int> CreateAttributesAsync(
        IReadOnlyList<AttributeCreateRequest> attributes, CancellationToken ct = default)
    {
        // A null Source is stored as "ManualEntry"; the value fields are copied as given.
        var dtos = attributes.Select(a => new ApiAttributeDto
        {
            ResourceGuid = a.ResourceGuid,
            AttributeTypeId = a.AttributeTypeId,
            ValueString = a.ValueString,
            ValueInt = a.ValueInt,
            ValueLong = a.ValueLong,
            ValueDecimal = a.ValueDecimal,
            ValueBit = a.ValueBit,
            ValueDateTimeUtc = a.ValueDateTimeUtc,
            Source = a.Source ?? "ManualEntry",
            IsDefault = a.IsDefault,
            IsReadOnly = a.IsReadOnly,
            IsComputed = a.IsComputed
        }).ToList();

        var count = await _client.BulkUpsertAttributesAsync(dtos, ct);
        return count;
    }

    public async Task<int> CreateMappingsAsync(
        IReadOnlyList<MappingCreateRequest> mappings, CancellationToken ct = default)
    {
        // Every mapping is written as active and stamped with the current time; a null discovery
        // method becomes "ManualEntry".
        var dtos = mappings.Select(m => new ApiMappingDto
        {
            ResourceGuid = m.ResourceGuid,
            RelatedResourceGuid = m.RelatedResourceGuid,
            MappingTypeId = m.MappingTypeId,
            IsActive = true,
            DiscoveryMethod = m.DiscoveryMethod ?? "ManualEntry",
            DiscoveredAtUtc = DateTime.UtcNow
        }).ToList();

        var count = await _client.BulkUpsertMappingsAsync(dtos, ct);
        return count;
    }

    public async Task<int> CreateEventsAsync(
        IReadOnlyList<EventCreateRequest> events, CancellationToken ct = default)
    {
        // Each request gets a fresh EventGuid, so sending the same request again creates a new
        // event instead of updating one; a null or empty source becomes "Form".
        var dtos = events.Select(e => new ApiEventDto
        {
            EventGuid = Guid.NewGuid(),
            ResourceGuid = e.ResourceGuid,
            EventTypeId = e.EventTypeId,
            Title = e.Title,
            Severity = e.Severity,
            Category = e.Category,
            Details = e.DetailsJson,
            IsOpen = e.IsOpen,
            Source = string.IsNullOrEmpty(e.Source) ? "Form" : e.Source,
            CreatedAtUtc = DateTime.UtcNow
        }).ToList();

        var count = await _client.BulkUpsertEventsAsync(dtos, ct);
        return count;
    }
}
