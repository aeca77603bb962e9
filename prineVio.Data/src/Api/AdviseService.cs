/*
 * Serves the Advise page from the API for open events in the "Advisor" category. The counts path
 * turns the scope ids into a comma list and fetches per-event-group count rows, through the tenant
 * cache when a tenant key is given. FoldCounts then folds those rows in memory into totals,
 * per-severity and per-category breakdowns and a group matrix. The finding feed, the
 * single-recommendation lookups and the index-space query first await the reference cache's
 * EnsureLoadedAsync. The index-space query also uses that cache to turn fixed check-type and
 * metric names into numeric ids before calling the API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// Advise page over the API — counts (total, per-severity, per-category, per-event-type and the
/// per-group matrix) and the advisor finding feed.
/// </summary>
public class AdviseService : IAdviseService
{
    private readonly ApiQueryClient _client;
    private readonly ReferenceDataCache _refCache;
    private readonly ApiMapper _mapper;
    /// <summary>
    /// Both caches are used only when a caller passes a tenant cache key; otherwise every call goes
    /// straight to the client.
    /// </summary>
    private readonly EventGroupCountsCache _countsCache;
    private readonly IndexSpaceCache _indexSpaceCache;

    public AdviseService(ApiQueryClient client, ReferenceDataCache refCache, ApiMapper mapper, EventGroupCountsCache countsCache, IndexSpaceCache indexSpaceCache)
    {
        _client = client;
        _refCache = refCache;
        _mapper = mapper;
        _countsCache = countsCache;
        _indexSpaceCache = indexSpaceCache;
    }

    public async Task<AdviseCountSummary> GetAdvisorCountsAsync(
        IReadOnlyCollection<int>? resourceScopeIds = null,
        bool expandDescendants = false,
        string? tenantCacheKey = null,
        bool forceRefresh = false,
        bool includeSuppressed = false,
        CancellationToken ct = default)
    {
        var scopeCsv = ToScopeCsv(resourceScopeIds);
        IReadOnlyList<ApiEventGroupCountDto> rows;
        if (tenantCacheKey is null)
        {
            rows = await FetchAdvisorCountsAsync(scopeCsv, expandDescendants, includeSuppressed, ct);
        }
        else
        {
            // Every argument that changes the fetch is part of the key, so different filters never
            // share an entry. For example, tenant "t1" with no scope, exact match and suppressed
            // excluded gives "t1|advisor|open|*|exact|live". An empty scope collection joins to ""
            // rather than "*", so it gets its own entry.
            var cacheKey = $"{tenantCacheKey}|advisor|open|{scopeCsv ?? "*"}|{(expandDescendants ? "sub" : "exact")}|{(includeSuppressed ? "withignored" : "live")}";
            // The factory receives the cache's own token c, while forceRefresh is handed to the
            // cache together with the caller's token.
            rows = await _countsCache.GetAsync(cacheKey, c => FetchAdvisorCountsAsync(scopeCsv, expandDescendants, includeSuppressed, c), forceRefresh, ct);
        }

        return FoldCounts(rows);
    }

    /// <summary>
    /// Fetches the counts for the Advisor event category; it is called directly or used as the
    /// cache factory.
    /// </summary>
    private async Task<IReadOnlyList<ApiEventGroupCountDto>> FetchAdvisorCountsAsync(string? scopeCsv, bool expandDescendants, bool includeSuppressed, CancellationToken ct)
    {
        var r = await _client.GetEventGroupCountsAsync("Advisor", true, scopeCsv, expandDescendants, includeSuppressed, ct);
        return r;
    }

    /// <summary>
    /// Aggregate per-event-group rows to a total, per-severity totals, per-category totals,
    /// per-event-type totals and the per-group matrix. Severity folds against
    /// <see cref="SeverityBands"/>.
    /// </summary>
    internal static AdviseCountSummary FoldCounts(IReadOnlyList<ApiEventGroupCountDto> rows)
    {
        var total = 0;
        var bySeverity = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var severities = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var perCategory = new Dictionary<string, (int Total, Dictionary<string, int> bySeverity)>(StringComparer.OrdinalIgnoreCase);
        var byEventType = new Dictionary<int, int>();
        var matrix = new Dictionary<(int? RefId, string? Category, string Band), int>();

        foreach (var r in rows)
        {
            // Bucket through the shared ladder, keeping the raw values seen per band.
            var band = SeverityBands.Of(r.Severity);
            // Every row adds to the grand total, including rows with no reference id or no
            // severity.
            total += r.OpenCount;
            // Rows without a ReferenceId count toward the total but never appear in the
            // per-event-type map.
            if (r.ReferenceId is { } eventTypeId) byEventType[eventTypeId] = byEventType.TryGetValue(eventTypeId, out var eventTypeTotal) ? eventTypeTotal + r.OpenCount : r.OpenCount;
            bySeverity[band] = bySeverity.TryGetValue(band, out var sevTotal) ? sevTotal + r.OpenCount : r.OpenCount;

            // A null or empty severity is still bucketed into a band by SeverityBands.Of, but it
            // adds no raw label to that band's set.
            if (!string.IsNullOrEmpty(r.Severity))
            {
                if (!severities.TryGetValue(band, out var set)) severities[band] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(r.Severity!);
            }

            // Null category folds into an "Uncategorised" aggregate with its own severity breakdown.
            var cat = string.IsNullOrWhiteSpace(r.Category) ? "Uncategorised" : r.Category!;
            // The cell is a value tuple, so its Total must be written back into the dictionary.
            // Its inner severity dictionary is a shared reference, so that dictionary is updated
            // in place.
            if (!perCategory.TryGetValue(cat, out var cell)) perCategory[cat] = cell = (0, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
            cell.bySeverity[band] = cell.bySeverity.GetValueOrDefault(band) + r.OpenCount;
            // For example, two "Io" rows banded Critical with counts 2 and 3 give Total 5 and a
            // Critical entry of 5.
            perCategory[cat] = (cell.Total + r.OpenCount, cell.bySeverity);

            // Unlike perCategory, the matrix keeps a blank or whitespace category as null instead
            // of "Uncategorised". Rows that match on reference id, category and band are summed
            // into one cell.
            var key = (r.ReferenceId, string.IsNullOrWhiteSpace(r.Category) ? null : r.Category, band);
            matrix[key] = matrix.GetValueOrDefault(key) + r.OpenCount;
        }

        // Each category's severity map is copied into a new case-insensitive dictionary before it
        // is wrapped.
        var categories = perCategory
            .Select(kv => new AdviseCategoryCount(kv.Key, kv.Value.Total,
                kv.Value.bySeverity.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase)))
            // Most criticals first, then total.
            .OrderByDescending(c => c.Band("Critical"))
            .ThenByDescending(c => c.Total)
            .ToList();

        // Each band's raw label set is turned into a list. Its order follows the HashSet and is
        // not sorted.
        return new AdviseCountSummary(
            total,
            bySeverity,
            categories,
            severities.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value.ToList(), StringComparer.OrdinalIgnoreCase),
            byEventType,
            matrix.Select(kv => new AdviseCountCell(kv.Key.RefId, kv.Key.Category, kv.Key.Band, kv.Value)).ToList());
    }

    public async Task<PagedList<ResourceEvent>> GetAdvisorPageAsync(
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
        CancellationToken ct = default)
    {
        // Reference data is loaded before any DTO is mapped.
        await _refCache.EnsureLoadedAsync(ct);
        // A null filter collection stays null; a non-null one is sent as a comma-joined list.
        var page = await _client.GetEventsPageAsync(
            eventGuid: null, isOpen: true, guidFilter: null, resourceId: null,
            eventCategory: "Advisor", asOf: null,
            offset: offset,
            limit: limit, ct, false,
            ToScopeCsv(resourceScopeIds),
            eventTypeIds is null ? null : string.Join(',', eventTypeIds),
            category, true,
            severityLabels is null ? null : string.Join(',', severityLabels),
            referenceIds is null ? null : string.Join(',', referenceIds),
            expandDescendants, uncategorisedOnly, includeSuppressed, includeNullSeverity);
        var rows = page.Items.Select(dto => _mapper.MapEvent(dto)).ToList();
        // The API's Truncated flag is passed through unchanged so callers can tell the page was
        // cut short.
        return new PagedList<ResourceEvent>(rows, page.Truncated);
    }

    /// <summary>
    /// A null scope stays null and shows as "*" in cache keys. An empty collection becomes an empty
    /// string.
    /// </summary>
    private static string? ToScopeCsv(IReadOnlyCollection<int>? ids) => ids is null ? null : string.Join(',', ids);

    public async Task<ResourceEvent?> GetRecommendationAsync(Guid eventGuid, CancellationToken ct = default, bool throwOnFailure = false)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // throwOnFailure is forwarded to the client. A null DTO gives a null result instead of a
        // mapped event.
        var dto = await _client.GetEventAsync(eventGuid, ct, throwOnFailure);
        return dto is null ? null : _mapper.MapEvent(dto);
    }

    public async Task<ResourceEvent?> GetRecommendationByIdAsync(int eventId, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Unlike the Guid lookup, this lookup has no throwOnFailure option.
        var dto = await _client.GetEventByIdAsync(eventId, ct);
        return dto is null ? null : _mapper.MapEvent(dto);
    }

    // Check types whose findings reclaim index space.
    private static readonly string[] SpaceReclaimingCheckTypeNames =
    [
        "db.mssql.index_not_used",
        "db.mssql.index_rarely_used",
        "db.mssql.duplicate_indexes",
        "db.mssql.overlapping_indexes",
        "db.mssql.tbl_hypothetical_indexes",
    ];
    /// <summary>
    /// The index-size metric is resolved to its numeric id through the reference cache before the
    /// query.
    /// </summary>
    private const string IndexSizeMetricName = "db.mssql.database.table.index.size_bytes";

    public async Task<IndexReclaimableSpace> GetIndexReclaimableSpaceAsync(string? tenantCacheKey = null, bool forceRefresh = false, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // Names the cache does not know, or that resolve to a non-positive id, are dropped. If two
        // of the five names resolve, only those two ids are sent.
        var checkTypeIds = SpaceReclaimingCheckTypeNames
            .Select(name => _refCache.GetCheckTypeByName(name)?.Id)
            .Where(id => id.HasValue && id.GetValueOrDefault() > 0)
            .Select(id => id!.Value)
            .ToArray();
        // Unresolved check types or metric yield an empty result.
        var metricTypeId = _refCache.GetMetricTypeByName(IndexSizeMetricName)?.Id ?? 0;
        // The API is never called without at least one check type and a valid metric id.
        if (checkTypeIds.Length == 0 || metricTypeId <= 0)
        {
            return IndexReclaimableSpace.Empty;
        }

        // Only a tenant-keyed request goes through the cache.
        IReadOnlyList<ApiIndexReclaimableSpaceDto> rows;
        if (tenantCacheKey is null)
        {
            rows = await _client.GetIndexReclaimableSpaceAsync(checkTypeIds, metricTypeId, ct);
        }
        else
        {
            // This key holds only the tenant key. The check-type and metric ids come from fixed
            // names, so they are not part of it.
            rows = await _indexSpaceCache.GetAsync($"{tenantCacheKey}|advisor|index-space",
                c => FetchIndexReclaimableSpaceAsync(checkTypeIds, metricTypeId, c), forceRefresh, ct);
        }
        // If several rows share a ResourceId, the last one overwrites the earlier ones.
        var reservedByResource = new Dictionary<int, long>(rows.Count);
        foreach (var row in rows)
        {
            reservedByResource[row.ResourceId] = row.ReservedBytes;
        }

        // Check-type ids are stored as invariant-culture strings in a case-insensitive set.
        return new IndexReclaimableSpace(
            reservedByResource,
            new HashSet<string>(checkTypeIds.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Serves as the cache factory and receives the cache's token.
    /// </summary>
    private async Task<IReadOnlyList<ApiIndexReclaimableSpaceDto>> FetchIndexReclaimableSpaceAsync(IReadOnlyCollection<int> checkTypeIds, int metricTypeId, CancellationToken ct)
    {
        var rows = await _client.GetIndexReclaimableSpaceAsync(checkTypeIds, metricTypeId, ct);
        return rows;
    }
}
