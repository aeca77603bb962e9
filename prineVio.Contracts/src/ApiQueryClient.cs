/*
 * Turns typed calls into REST requests on one shared HttpClient: each public method builds a
 * relative URL through Url, or a JSON body, and hands it to the private helper for its answer
 * shape. The helpers send, let EnvelopeAsync reject failed statuses and non-object bodies, and
 * lift the data member with Data, so 404 handling, paging and defaults for missing data live in
 * one place per shape. Guarded optionally swaps expected failures for a fallback.
 * DrainResourcesAsync alone loops over another public method. No state is kept between calls, and
 * relative paths need the HttpClient to have a base address.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace prineVio.Contracts;

/// <summary>
/// Typed client over the product's cloud REST API. Answers come in a <c>{"data": ...}</c> envelope
/// with camelCase names; a page adds <c>truncated</c> and <c>total</c> beside it.
/// Failures: lists and pages throw, unless the method takes <c>throwOnFailure</c>, which then
/// answers empty; single rows answer null on 404; <c>bool</c> is whether the call succeeded;
/// <c>bool?</c> is true when removed, false on 404 and null on any other failure; <c>int</c> is the
/// number of rows the API wrote.
/// </summary>
public class ApiQueryClient
{
    /// <summary>
    /// Web defaults: camelCase names on write, case-insensitive matching on read, numbers accepted
    /// from JSON strings; used for JSON request bodies and for reading envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Rows asked for on each DrainResourcesAsync request; the maxRows cap is checked only after a
    /// whole page is added, so a page can overshoot the cap before the excess is trimmed.
    /// </summary>
    private const int DrainPageSize = 1000;
    /// <summary>
    /// Every request goes through this one client, so its base address, default headers and timeout
    /// apply to all of them.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Nothing in this class disposes the HttpClient, so its lifetime stays with whoever passed it
    /// in.
    /// </summary>
    public ApiQueryClient(HttpClient http) => _http = http;

    /// <summary>
    /// The rows of one reference list (<c>/api/reference/{list}</c>, e.g. "resource-types");
    /// throws when the API cannot be read.
    /// </summary>
    public async Task<List<JsonElement>> GetReferenceListAsync(string list, CancellationToken ct = default)
    {
        // GetFromJsonAsync already throws on a failed status; the null branch covers only a body
        // that is the literal JSON null. The JsonDocument is disposed when the method returns.
        using var body = await _http.GetFromJsonAsync<JsonDocument>("/api/reference/" + list, ct)
            ?? throw new InvalidDataException($"The reference list '{list}' came back empty.");
        // Each row is cloned because its elements would otherwise point into the disposed
        // JsonDocument; a data member that is missing or not an array throws instead of answering
        // empty, unlike ListAsync.
        return body.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray().Select(row => row.Clone()).ToList()
            : throw new InvalidDataException($"The reference list '{list}' has no data array.");
    }

    // ----- resources / estate -----

    public Task<PagedList<ApiResourceDto>> GetResourcesPageAsync(int limit, Guid? parentGuid, int? typeId, bool activeOnly, string? name, int offset, CancellationToken ct,
        IEnumerable<int>? typeIds = null, bool unparentedOnly = false, string? search = null, bool includeParentName = false, bool includeRemoved = false,
        int afterResourceId = 0, bool includeHasChildren = false) =>
        PageAsync<ApiResourceDto>(Url("/api/resources", ("limit", limit), ("offset", offset), ("parentGuid", parentGuid), ("typeId", typeId),
            ("typeIds", Csv(typeIds)), ("activeOnly", activeOnly), ("name", name), ("unparentedOnly", unparentedOnly), ("search", search),
            ("includeParentName", includeParentName), ("includeRemoved", includeRemoved), ("afterResourceId", afterResourceId),
            ("includeHasChildren", includeHasChildren)), ct);

    /// <summary>Reads every matching resource page by page (keyset on resource id), up to <paramref name="maxRows"/>.</summary>
    public async Task<List<ApiResourceDto>> DrainResourcesAsync(int? typeId = null, IEnumerable<int>? typeIds = null, Guid? parentGuid = null, bool activeOnly = true,
        bool includeRemoved = false, string? search = null, bool includeParentName = false, int maxRows = 100_000, Action? onSafetyCapReached = null,
        CancellationToken ct = default)
    {
        // Materialized once so the same ids are sent on every page even when typeIds is a lazy or
        // one-shot sequence.
        var ids = typeIds?.ToList();
        var rows = new List<ApiResourceDto>();
        // Keyset cursor: 0 for the first request, then the highest resource id already read.
        var after = 0;
        while (true)
        {
            // Offset stays 0 and name, unparentedOnly and includeHasChildren stay at their neutral
            // values; only the cursor moves the window from page to page.
            var page = await GetResourcesPageAsync(DrainPageSize, parentGuid, typeId, activeOnly, null, 0, ct, ids, false, search,
                includeParentName, includeRemoved, after);
            rows.AddRange(page.Items);
            // Worked example with maxRows 2500: pages of 1000 bring the total to 3000 on the third
            // pass, which exceeds the cap, so the callback fires and the first 2500 rows are
            // returned.
            if (rows.Count >= maxRows)
            {
                // Landing exactly on the cap counts as cut short only when the API says more rows
                // exist; with maxRows 2000 and an untruncated second page of 1000, no callback
                // fires.
                if (rows.Count > maxRows || page.Truncated) onSafetyCapReached?.Invoke();
                // Trimming keeps rows in the order the pages returned them.
                return rows.Take(maxRows).ToList();
            }
            // An empty page ends the loop even if truncated is set, so a page that makes no
            // progress cannot repeat forever.
            if (!page.Truncated || page.Items.Count == 0) return rows;
            // Max rather than the last item, so the cursor does not depend on how rows are ordered
            // inside a page.
            after = page.Items.Max(r => r.ResourceId);
        }
    }

    /// <summary>
    /// A null limit or typeIds leaves that parameter out; offset is always sent, 0 by default.
    /// </summary>
    public Task<PagedList<ApiResourceDto>> GetChildrenPageAsync(Guid parentGuid, bool includeRemoved, bool includeParentName, CancellationToken ct,
        int offset = 0, int? limit = null, IReadOnlyList<int>? typeIds = null) =>
        PageAsync<ApiResourceDto>(Url($"/api/resources/{parentGuid}/children", ("includeRemoved", includeRemoved),
            ("includeParentName", includeParentName), ("offset", offset), ("limit", limit), ("typeIds", Csv(typeIds))), ct);

    /// <summary>
    /// Only a 404 gives null by status; any other failed status throws from EnvelopeAsync, and a
    /// success whose data is null also gives null.
    /// </summary>
    public Task<ApiResourceDto?> GetResourceAsync(Guid resourceGuid, CancellationToken ct = default) =>
        OneAsync<ApiResourceDto>($"/api/resources/{resourceGuid}", ct);

    /// <summary>The resource's ancestors, nearest parent first.</summary>
    public Task<List<ApiResourceDto>> GetAncestorsAsync(Guid resourceGuid, CancellationToken ct = default) =>
        ListAsync<ApiResourceDto>($"/api/resources/{resourceGuid}/ancestors", ct);

    /// <summary>Each resource's ancestor chain, root first.</summary>
    public Task<List<ApiAncestorPathDto>> GetAncestorPathsAsync(IReadOnlyCollection<Guid> resourceGuids, CancellationToken ct = default) =>
        SendListAsync<ApiAncestorPathDto>(HttpMethod.Post, "/api/resources/ancestor-paths", new { resourceGuids }, ct);

    /// <summary>
    /// The anonymous body serializes as {"resourceGuids": [...]}: the parameter's name becomes the
    /// JSON field, so renaming the parameter changes the request.
    /// </summary>
    public Task<List<ApiResourceRefDto>> GetDescendantRefsAsync(IReadOnlyCollection<Guid> resourceGuids, CancellationToken ct = default) =>
        SendListAsync<ApiResourceRefDto>(HttpMethod.Post, "/api/resources/descendants", new { resourceGuids }, ct);

    /// <summary>
    /// Csv turns [3, 7] into "3,7", which Url escapes to containableTypeIds=3%2C7; an empty
    /// sequence still sends the parameter with an empty value, while null omits it. Missing data
    /// throws.
    /// </summary>
    public async Task<ApiResourceSummaryCountsDto> GetResourceSummaryCountsAsync(IEnumerable<int>? containableTypeIds, CancellationToken ct = default) =>
        await RequiredAsync<ApiResourceSummaryCountsDto>(Url("/api/resources/summary-counts", ("containableTypeIds", Csv(containableTypeIds))), ct);

    /// <summary>
    /// Null on 404 or when data is null; other failed statuses throw.
    /// </summary>
    public Task<ApiResourceFacetSummaryDto?> GetResourceFacetSummaryAsync(Guid resourceGuid, CancellationToken ct = default) =>
        OneAsync<ApiResourceFacetSummaryDto>($"/api/resources/{resourceGuid}/facets", ct);

    /// <summary>
    /// The list is posted whole in one request; the answer is the count the API reports, 0 if data
    /// is missing, and a failed status throws.
    /// </summary>
    public Task<int> BulkUpsertResourcesAsync(IReadOnlyList<ApiResourceDto> resources, CancellationToken ct = default) =>
        CountAsync("/api/resources/bulk", resources, ct);

    /// <summary>
    /// Offset and limit are ints and so always appear in the query.
    /// </summary>
    public Task<List<ApiAttributeDto>> GetResourceAttributesAsync(Guid resourceGuid, int offset, int limit, CancellationToken ct = default) =>
        ListAsync<ApiAttributeDto>(Url($"/api/resources/{resourceGuid}/attributes", ("offset", offset), ("limit", limit)), ct);

    /// <summary>Attributes by resource and/or type, as of <paramref name="snapshot"/>; <paramref name="pageIndex"/> is a row offset.</summary>
    public Task<List<ApiAttributeDto>> GetAttributesAsync(Guid? resourceGuid, int? attributeTypeId, DateTime? snapshot, int pageIndex, int pageSize, CancellationToken ct = default) =>
        ListAsync<ApiAttributeDto>(Url("/api/attributes", ("resourceGuid", resourceGuid), ("attributeTypeId", attributeTypeId),
            ("snapshot", snapshot), ("offset", pageIndex), ("limit", pageSize)), ct);

    /// <summary>
    /// Same single-post shape as the other bulk upserts: no batching here, unlike
    /// BulkUpsertMetricsAsync.
    /// </summary>
    public Task<int> BulkUpsertAttributesAsync(IReadOnlyList<ApiAttributeDto> attributes, CancellationToken ct = default) =>
        CountAsync("/api/attributes/bulk", attributes, ct);

    /// <summary>
    /// Each null filter is dropped from the query; offset and limit are always sent.
    /// </summary>
    public Task<List<ApiMappingDto>> GetMappingsAsync(Guid? resourceGuid, Guid? relatedResourceGuid, int? mappingTypeId, int offset, int limit, CancellationToken ct = default) =>
        ListAsync<ApiMappingDto>(Url("/api/mappings", ("resourceGuid", resourceGuid), ("relatedResourceGuid", relatedResourceGuid),
            ("mappingTypeId", mappingTypeId), ("offset", offset), ("limit", limit)), ct);

    /// <summary>
    /// Posted in one request whatever the list's size.
    /// </summary>
    public Task<int> BulkUpsertMappingsAsync(IReadOnlyList<ApiMappingDto> mappings, CancellationToken ct = default) =>
        CountAsync("/api/mappings/bulk", mappings, ct);

    public Task<List<ApiResourceIssueCountDto>> GetResourceIssueCountsAsync(CancellationToken ct = default) =>
        ListAsync<ApiResourceIssueCountDto>("/api/resources/issue-counts", ct);

    /// <summary>
    /// Records one activity event and answers nothing; a rejected event surfaces only as an
    /// exception.
    /// </summary>
    public async Task RecordActivityAsync(ActivityEventInsertRequest request, CancellationToken ct = default)
    {
        // Posts straight through the HttpClient with the Json options rather than through
        // SendAsync; the body of the answer is never read.
        using var response = await _http.PostAsJsonAsync("/api/activity", request, Json, ct);
        // Any failed status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Recorded activity events in the window, newest first.</summary>
    public Task<List<ApiActivityEventDto>> GetActivityEventsAsync(DateTime? fromUtc, DateTime? toUtc, int take, CancellationToken ct = default) =>
        ListAsync<ApiActivityEventDto>(Url("/api/activity", ("from", fromUtc), ("to", toUtc), ("take", take)), ct);

    // ----- events / findings -----

    public Task<List<ApiEventDto>> GetEventsAsync(Guid? resourceGuid = null, bool? activeOnly = null, string? severity = null, string? category = null,
        string? source = null, DateTime? since = null, int offset = 0, int limit = 1000, CancellationToken ct = default, bool throwOnFailure = false,
        bool includeResourceName = false) =>
        Guarded(ListAsync<ApiEventDto>(Url("/api/events", ("resourceGuid", resourceGuid), ("activeOnly", activeOnly), ("severity", severity),
            ("category", category), ("source", source), ("since", since), ("offset", offset), ("limit", limit),
            ("includeResourceName", includeResourceName)), ct), throwOnFailure, () => new List<ApiEventDto>());

    /// <summary>
    /// Unlike typeIds elsewhere, resourceIds, eventTypeIds, severities and referenceIds arrive as
    /// ready-made strings and are sent as given after escaping. With throwOnFailure false, a
    /// swallowed failure answers a page from PagedList's parameterless constructor, built fresh for
    /// each failure.
    /// </summary>
    public Task<PagedList<ApiEventDto>> GetEventsPageAsync(Guid? eventGuid, bool? isOpen, string? guidFilter, int? resourceId, string? eventCategory, DateTime? asOf,
        int offset, int limit, CancellationToken ct, bool throwOnFailure = false, string? resourceIds = null, string? eventTypeIds = null, string? category = null,
        bool includeResourceName = false, string? severities = null, string? referenceIds = null, bool expandDescendants = false, bool uncategorisedOnly = false,
        bool includeSuppressed = false, bool includeNullSeverity = false) =>
        Guarded(PageAsync<ApiEventDto>(Url("/api/events/page", ("eventGuid", eventGuid), ("isOpen", isOpen), ("guidFilter", guidFilter),
            ("resourceId", resourceId), ("eventCategory", eventCategory), ("asOf", asOf), ("offset", offset), ("limit", limit),
            ("resourceIds", resourceIds), ("eventTypeIds", eventTypeIds), ("category", category), ("includeResourceName", includeResourceName),
            ("severities", severities), ("referenceIds", referenceIds), ("expandDescendants", expandDescendants),
            ("uncategorisedOnly", uncategorisedOnly), ("includeSuppressed", includeSuppressed), ("includeNullSeverity", includeNullSeverity)), ct),
            throwOnFailure, () => new PagedList<ApiEventDto>());

    /// <summary>
    /// With throwOnFailure false, null means a 404, a null data member or a swallowed transport,
    /// parse or timeout failure; the caller cannot tell these apart.
    /// </summary>
    public Task<ApiEventDto?> GetEventAsync(Guid eventGuid, CancellationToken ct = default, bool throwOnFailure = false) =>
        Guarded(OneAsync<ApiEventDto>($"/api/events/{eventGuid}", ct), throwOnFailure, () => null);

    /// <summary>
    /// Not guarded: only a 404 or null data answers null, and every other failure throws.
    /// </summary>
    public Task<ApiEventDto?> GetEventByIdAsync(int eventId, CancellationToken ct = default) =>
        OneAsync<ApiEventDto>($"/api/events/by-id/{eventId}", ct);

    /// <summary>
    /// Any failed status, 404 included, answers false; an exception from the send itself is not
    /// caught and still propagates.
    /// </summary>
    public Task<bool> PatchEventAsync(Guid eventGuid, EventPatchDto patch, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Patch, $"/api/events/{eventGuid}", patch, ct);

    /// <summary>
    /// Posted in one request whatever the list's size.
    /// </summary>
    public Task<int> BulkUpsertEventsAsync(IReadOnlyList<ApiEventDto> events, CancellationToken ct = default) =>
        CountAsync("/api/events/bulk", events, ct);

    /// <summary>
    /// The booleans are always sent as "true" or "false"; eventCategory is a required string and is
    /// sent even when empty.
    /// </summary>
    public Task<List<ApiEventGroupCountDto>> GetEventGroupCountsAsync(string eventCategory, bool openOnly, string? resourceIds, bool expandDescendants, bool includeSuppressed, CancellationToken ct = default) =>
        ListAsync<ApiEventGroupCountDto>(Url("/api/events/group-counts", ("eventCategory", eventCategory), ("openOnly", openOnly),
            ("resourceIds", resourceIds), ("expandDescendants", expandDescendants), ("includeSuppressed", includeSuppressed)), ct);

    public Task<List<ApiEventSummaryCountDto>> GetEventSummaryCountsAsync(CancellationToken ct = default) =>
        ListAsync<ApiEventSummaryCountDto>("/api/events/summary-counts", ct);

    /// <summary>
    /// scopeBudget is an int, so its default 0 is still sent as scopeBudget=0; excludeScopeGuid and
    /// severityRankOrder are omitted when null, while resourceTypeIds is always sent.
    /// </summary>
    public Task<PagedList<ApiProblemGroupCountDto>> GetProblemRowsAsync(string resourceTypeIds, string? source, string? resourceIds, bool expandDescendants,
        bool groupByOwnResource, bool includeSuppressed, CancellationToken ct, Guid? excludeScopeGuid = null, int scopeBudget = 0, string? severityRankOrder = null) =>
        PageAsync<ApiProblemGroupCountDto>(Url("/api/events/problem-rows", ("resourceTypeIds", resourceTypeIds), ("source", source),
            ("resourceIds", resourceIds), ("expandDescendants", expandDescendants), ("groupByOwnResource", groupByOwnResource),
            ("includeSuppressed", includeSuppressed), ("excludeScopeGuid", excludeScopeGuid), ("scopeBudget", scopeBudget),
            ("severityRankOrder", severityRankOrder)), ct);

    /// <summary>
    /// checkTypeIds is required, so an empty collection still sends checkTypeIds with an empty
    /// value.
    /// </summary>
    public Task<List<ApiIndexReclaimableSpaceDto>> GetIndexReclaimableSpaceAsync(IReadOnlyCollection<int> checkTypeIds, int metricTypeId, CancellationToken ct = default) =>
        ListAsync<ApiIndexReclaimableSpaceDto>(Url("/api/advisor/index-space", ("checkTypeIds", Csv(checkTypeIds)), ("metricTypeId", metricTypeId)), ct);

    // ----- metrics / logs -----

    public Task<List<ApiMetricSeriesDto>> GetMetricSeriesAsync(Guid resourceGuid, CancellationToken ct = default) =>
        ListAsync<ApiMetricSeriesDto>($"/api/resources/{resourceGuid}/metric-series", ct);

    /// <summary>
    /// The window bounds are written in round-trip "O" format, so their DateTimeKind decides the
    /// suffix: Z for UTC, an offset for local time, none for unspecified.
    /// </summary>
    public Task<List<ApiMetricDto>> GetMetricsRawAsync(Guid resourceGuid, int metricTypeId, DateTime fromUtc, DateTime toUtc, int offset, int limit, CancellationToken ct = default) =>
        ListAsync<ApiMetricDto>(Url("/api/metrics", ("resourceGuid", resourceGuid), ("metricTypeId", metricTypeId), ("from", fromUtc),
            ("to", toUtc), ("offset", offset), ("limit", limit)), ct);

    /// <summary>
    /// Same query as the raw read, sent to the hourly route; each row is one hour's aggregate.
    /// </summary>
    public Task<List<ApiMetricHourlyDto>> GetMetricsHourlyAsync(Guid resourceGuid, int metricTypeId, DateTime fromUtc, DateTime toUtc, int offset, int limit, CancellationToken ct = default) =>
        ListAsync<ApiMetricHourlyDto>(Url("/api/metrics/hourly", ("resourceGuid", resourceGuid), ("metricTypeId", metricTypeId), ("from", fromUtc),
            ("to", toUtc), ("offset", offset), ("limit", limit)), ct);

    /// <summary>
    /// Posted with the fields resourceGuids, metricTypeIds and maxAgeHours, taken from the
    /// anonymous object's member names.
    /// </summary>
    public Task<List<ApiLatestMetricDto>> GetLatestMetricsAsync(IReadOnlyCollection<Guid> resourceGuids, IReadOnlyCollection<int> metricTypeIds, int maxAgeHours, CancellationToken ct = default) =>
        SendListAsync<ApiLatestMetricDto>(HttpMethod.Post, "/api/metrics/latest", new { resourceGuids, metricTypeIds, maxAgeHours }, ct);

    /// <summary>
    /// ascending is sent as lowercase true or false, never in bool's capitalized default form.
    /// </summary>
    public Task<List<ApiRankedResourceDto>> GetRankedResourcesAsync(int resourceTypeId, int metricTypeId, int topN, bool ascending, int maxAgeHours, CancellationToken ct = default) =>
        ListAsync<ApiRankedResourceDto>(Url("/api/metrics/ranked", ("resourceTypeId", resourceTypeId), ("metricTypeId", metricTypeId),
            ("topN", topN), ("ascending", ascending), ("maxAgeHours", maxAgeHours)), ct);

    /// <summary>Posts the samples in batches of <paramref name="batchSize"/>; the rows written by all batches.</summary>
    public async Task<int> BulkUpsertMetricsAsync(IReadOnlyList<ApiMetricDto> metrics, int batchSize, CancellationToken ct = default)
    {
        // Running total of the counts the API reports per batch; an empty list makes no request
        // and answers 0.
        var written = 0;
        // Math.Max keeps Chunk from throwing on a batchSize of 0 or less, which then posts one row
        // per request. Worked example: 2500 samples with batchSize 1000 make posts of 1000, 1000
        // and 500.
        foreach (var batch in metrics.Chunk(Math.Max(1, batchSize)))
            written += await CountAsync("/api/metrics/bulk", batch, ct);
        // If a later batch throws, earlier batches have already been posted and their counts are
        // not returned.
        return written;
    }

    /// <summary>
    /// The fallback list is built fresh for each swallowed failure, so callers may change it.
    /// </summary>
    public Task<List<ApiLogDto>> GetLogsAsync(Guid? resourceGuid, int? minSeverityNumber, DateTime? fromUtc, DateTime? toUtc, int offset, int limit, CancellationToken ct = default, bool throwOnFailure = false) =>
        Guarded(ListAsync<ApiLogDto>(Url("/api/logs", ("resourceGuid", resourceGuid), ("minSeverityNumber", minSeverityNumber),
            ("from", fromUtc), ("to", toUtc), ("offset", offset), ("limit", limit)), ct), throwOnFailure, () => new List<ApiLogDto>());

    // ----- alerts -----

    public Task<List<ApiAlertDto>> GetAlertsAsync(int skip = 0, int take = 1000, CancellationToken ct = default) =>
        ListAsync<ApiAlertDto>(Url("/api/alerts", ("skip", skip), ("take", take)), ct);

    /// <summary>
    /// This route pages with skip and take rather than offset and limit; every nullable filter is
    /// dropped when null.
    /// </summary>
    public Task<PagedList<ApiAlertDto>> GetAlertsPageAsync(bool? isActive = null, int skip = 0, int take = 1000, bool? isEnabled = null, bool? enabledOnly = null,
        string? resourceIds = null, bool expand = false, bool expandDescendants = false, DateTime? sinceUtc = null, CancellationToken ct = default) =>
        PageAsync<ApiAlertDto>(Url("/api/alerts/page", ("isActive", isActive), ("skip", skip), ("take", take), ("isEnabled", isEnabled),
            ("enabledOnly", enabledOnly), ("resourceIds", resourceIds), ("expand", expand), ("expandDescendants", expandDescendants),
            ("sinceUtc", sinceUtc)), ct);

    /// <summary>
    /// As with GetEventAsync, null mixes a 404 with swallowed failures unless throwOnFailure is
    /// true.
    /// </summary>
    public Task<ApiAlertDto?> GetAlertAsync(Guid alertGuid, CancellationToken ct = default, bool throwOnFailure = false) =>
        Guarded(OneAsync<ApiAlertDto>($"/api/alerts/{alertGuid}", ct), throwOnFailure, () => null);

    /// <summary>
    /// sinceUtc is written in round-trip form; missing data throws InvalidDataException.
    /// </summary>
    public async Task<ApiAlertStatusCountsDto> GetAlertStatusCountsAsync(string? resourceIds, bool expandDescendants, DateTime? sinceUtc, CancellationToken ct = default) =>
        await RequiredAsync<ApiAlertStatusCountsDto>(Url("/api/alerts/status-counts", ("resourceIds", resourceIds),
            ("expandDescendants", expandDescendants), ("sinceUtc", sinceUtc)), ct);

    public Task<List<ApiAlertOverrideDto>> GetTenantWideAlertOverridesAsync(CancellationToken ct = default) =>
        ListAsync<ApiAlertOverrideDto>("/api/alerts/overrides", ct);

    /// <summary>
    /// A PUT whose answer body is ignored; only the status decides the result.
    /// </summary>
    public Task<bool> SetAlertOverrideAsync(AlertOverrideRequestDto request, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Put, "/api/alerts/overrides", request, ct);

    /// <summary>
    /// alertTypeId sits in the path; a null resourceGuid leaves the query off entirely.
    /// </summary>
    public Task<bool?> RemoveAlertOverrideAsync(int alertTypeId, Guid? resourceGuid, CancellationToken ct = default) =>
        RemoveAsync(Url($"/api/alerts/overrides/{alertTypeId}", ("resourceGuid", resourceGuid)), ct);

    // ----- checks -----

    public Task<List<ApiUserCheckTypeDto>> GetUserCheckTypesAsync(CancellationToken ct = default) =>
        ListAsync<ApiUserCheckTypeDto>("/api/checks/user-types", ct);

    public Task<int> BulkUpsertUserCheckTypesAsync(IReadOnlyList<ApiUserCheckTypeDto> checkTypes, CancellationToken ct = default) =>
        CountAsync("/api/checks/user-types/bulk", checkTypes, ct);

    public Task<List<ApiCheckOverrideDto>> GetCheckOverridesAsync(CancellationToken ct = default) =>
        ListAsync<ApiCheckOverrideDto>("/api/checks/overrides", ct);

    public Task<bool> SetCheckOverrideAsync(CheckOverrideRequestDto request, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Put, "/api/checks/overrides", request, ct);

    /// <summary>
    /// Same three-way result as RemoveAlertOverrideAsync, keyed by checkTypeId in the path.
    /// </summary>
    public Task<bool?> RemoveCheckOverrideAsync(int checkTypeId, Guid? resourceGuid, CancellationToken ct = default) =>
        RemoveAsync(Url($"/api/checks/overrides/{checkTypeId}", ("resourceGuid", resourceGuid)), ct);

    /// <summary>The checks' last runs; null when the API cannot be read.</summary>
    public Task<List<ApiCheckLastRunDto>?> GetCheckLastRunsAsync(CancellationToken ct = default) =>
        Guarded<List<ApiCheckLastRunDto>?>(ListAsync<ApiCheckLastRunDto>("/api/checks/last-runs", ct)!, false, () => null);

    /// <summary>
    /// timeoutSeconds is only sent to the API in the body; the HttpClient's own timeout still
    /// bounds the wait.
    /// </summary>
    public Task<CheckEvaluationWithDependenciesResponseDto?> EvaluateCheckWithDependenciesAsync(int checkTypeId, Guid resourceGuid, bool includeDependencies, int timeoutSeconds, CancellationToken ct = default) =>
        SendOneAsync<CheckEvaluationWithDependenciesResponseDto>(HttpMethod.Post, $"/api/checks/{checkTypeId}/evaluate",
            new { resourceGuid, includeDependencies, timeoutSeconds }, ct);

    public Task<ApiIndexNamingPolicyDto?> GetIndexNamingPolicyAsync(CancellationToken ct = default) =>
        OneAsync<ApiIndexNamingPolicyDto>("/api/tenant/index-naming-policy", ct);

    /// <summary>Saves the policy; null when saved, else the API's reason for refusing it.</summary>
    public async Task<string?> SetIndexNamingPolicyAsync(ApiIndexNamingPolicyDto policy, CancellationToken ct = default)
    {
        // Sent through SendAsync, so an exception from the send itself still propagates; only a
        // failed status becomes a message.
        using var response = await SendAsync(HttpMethod.Put, "/api/tenant/index-naming-policy", policy, ct);
        if (response.IsSuccessStatusCode) return null;
        // The refusal text is read raw, not as an envelope.
        var reason = await response.Content.ReadAsStringAsync(ct);
        // Worked example: a 400 with an empty or whitespace body yields "The API answered 400.".
        return string.IsNullOrWhiteSpace(reason) ? $"The API answered {(int)response.StatusCode}." : reason;
    }

    /// <summary>
    /// Null on 404 or when data is null; other failed statuses throw.
    /// </summary>
    public Task<ApiIndexNamingPreviewDto?> PreviewIndexNamingPolicyAsync(ApiIndexNamingPolicyDto policy, CancellationToken ct = default) =>
        SendOneAsync<ApiIndexNamingPreviewDto>(HttpMethod.Post, "/api/tenant/index-naming-policy/preview", policy, ct);

    public Task<List<DataTypeAuditCandidateDto>> GetDataTypeAuditCandidatesAsync(CancellationToken ct = default) =>
        ListAsync<DataTypeAuditCandidateDto>("/api/data-type-audit/candidates", ct);

    /// <summary>
    /// A null body means the POST carries no content at all.
    /// </summary>
    public Task<bool> RunDataTypeAuditAsync(Guid resourceGuid, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Post, $"/api/data-type-audit/run/{resourceGuid}", null, ct);

    public Task<bool> RunQuickDataTypeAuditAsync(CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Post, "/api/data-type-audit/run-quick", null, ct);

    // ----- guard -----

    public Task<List<ApiGuardConnectionDto>> GetGuardConnectionsAsync(Guid? resourceGuid, DateTime? snapshot, int maxRows, CancellationToken ct = default) =>
        ListAsync<ApiGuardConnectionDto>(Url("/api/guard/connections", ("resourceGuid", resourceGuid), ("snapshot", snapshot), ("limit", maxRows)), ct);

    /// <summary>
    /// A null resourceGuid lists without that filter.
    /// </summary>
    public Task<List<ApiGuardPolicyDto>> GetGuardPoliciesAsync(Guid? resourceGuid, CancellationToken ct = default) =>
        ListAsync<ApiGuardPolicyDto>(Url("/api/guard/policies", ("resourceGuid", resourceGuid)), ct);

    /// <summary>
    /// Answers the policy the API returns; null on 404 or null data, and any other failed status
    /// throws.
    /// </summary>
    public Task<ApiGuardPolicyDto?> UpsertGuardPolicyAsync(GuardPolicyUpsertRequestDto request, CancellationToken ct = default) =>
        SendOneAsync<ApiGuardPolicyDto>(HttpMethod.Put, "/api/guard/policies", request, ct);

    /// <summary>
    /// Two-way: a 404 answers false like any other failed status, unlike the three-way remove
    /// methods.
    /// </summary>
    public Task<bool> DeleteGuardPolicyAsync(Guid policyGuid, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Delete, $"/api/guard/policies/{policyGuid}", null, ct);

    public Task<List<ApiGuardEnforcementDto>> GetGuardEnforcementAsync(CancellationToken ct = default) =>
        ListAsync<ApiGuardEnforcementDto>("/api/guard/enforcement", ct);

    /// <summary>
    /// A POST with no body; null on 404 or null data.
    /// </summary>
    public Task<GuardEnforcementResultDto?> SyncGuardEnforcementAsync(CancellationToken ct = default) =>
        SendOneAsync<GuardEnforcementResultDto>(HttpMethod.Post, "/api/guard/enforcement/sync", null, ct);

    public Task<List<ApiGuardEnforcementPlanItemDto>> GetGuardEnforcementPlanAsync(CancellationToken ct = default) =>
        ListAsync<ApiGuardEnforcementPlanItemDto>("/api/guard/enforcement/plan", ct);

    public Task<bool> ApproveGuardEnforcementAsync(GuardEnforcementApproveRequestDto request, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Post, "/api/guard/enforcement/approve", request, ct);

    // ----- locations -----

    public Task<List<ApiLocationDto>> GetLocationsAsync(int? locationTypeId, string? countryCode, CancellationToken ct = default) =>
        ListAsync<ApiLocationDto>(Url("/api/locations", ("locationTypeId", locationTypeId), ("countryCode", countryCode)), ct);

    /// <summary>
    /// Never throws on a failed status: any non-success answers null, as does a success without
    /// data; a successful answer that is not an envelope still throws.
    /// </summary>
    public Task<Guid?> CreateLocationAsync(ApiLocationDto location, CancellationToken ct = default) =>
        CreateAsync("/api/locations", location, ct);

    // ----- forms / toolkit / executions -----

    public Task<List<JsonElement>> GetSystemFormTypesAsync(CancellationToken ct = default) =>
        ListAsync<JsonElement>("/api/forms/system-types", ct);

    public Task<List<ApiUserFormTypeDto>> GetUserFormTypesAsync(CancellationToken ct = default) =>
        ListAsync<ApiUserFormTypeDto>("/api/forms/user-types", ct);

    public Task<int> BulkUpsertUserFormTypesAsync(IReadOnlyList<ApiUserFormTypeDto> forms, CancellationToken ct = default) =>
        CountAsync("/api/forms/user-types/bulk", forms, ct);

    public Task<List<ApiToolkitScriptDto>> GetToolkitScriptsAsync(CancellationToken ct = default) =>
        ListAsync<ApiToolkitScriptDto>("/api/toolkit/scripts", ct);

    public Task<ApiToolkitScriptDto?> GetToolkitScriptAsync(Guid guid, CancellationToken ct = default) =>
        OneAsync<ApiToolkitScriptDto>($"/api/toolkit/scripts/{guid}", ct);

    public Task<int> BulkUpsertToolkitScriptsAsync(IReadOnlyList<ApiToolkitScriptDto> scripts, CancellationToken ct = default) =>
        CountAsync("/api/toolkit/scripts/bulk", scripts, ct);

    public Task<bool> DeleteToolkitScriptAsync(Guid guid, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Delete, $"/api/toolkit/scripts/{guid}", null, ct);

    /// <summary>
    /// The executions routes page with skip and take; take defaults to 100.
    /// </summary>
    public Task<List<ApiExecutionDto>> GetExecutionsAsync(Guid? resourceGuid = null, string? executionType = null, int skip = 0, int take = 100, CancellationToken ct = default) =>
        ListAsync<ApiExecutionDto>(Url("/api/executions", ("resourceGuid", resourceGuid), ("executionType", executionType), ("skip", skip), ("take", take)), ct);

    /// <summary>
    /// resourceScopeIds travels as the query parameter resourceIds, so the names differ between
    /// this method and the API.
    /// </summary>
    public Task<PagedList<ApiExecutionDto>> GetExecutionsPageAsync(string? executionType = null, int skip = 0, int take = 100, string? resourceScopeIds = null,
        bool includeChildren = false, bool expandDescendants = false, CancellationToken ct = default) =>
        PageAsync<ApiExecutionDto>(Url("/api/executions/page", ("executionType", executionType), ("skip", skip), ("take", take),
            ("resourceIds", resourceScopeIds), ("includeChildren", includeChildren), ("expandDescendants", expandDescendants)), ct);

    /// <summary>
    /// The status names are the keys exactly as the API sends them, since naming policies do not
    /// touch dictionary keys on read, and the dictionary compares keys ordinally and
    /// case-sensitively.
    /// </summary>
    public async Task<Dictionary<string, int>> GetExecutionStatusCountsAsync(string? executionType = null, string? resourceScopeIds = null, bool expandDescendants = false, CancellationToken ct = default) =>
        await RequiredAsync<Dictionary<string, int>>(Url("/api/executions/status-counts", ("executionType", executionType),
            ("resourceIds", resourceScopeIds), ("expandDescendants", expandDescendants)), ct);

    // ----- work items -----

    public Task<Guid?> CreateWorkItemAsync(WorkItemInsertRequest request, CancellationToken ct = default) =>
        CreateAsync("/api/work-items", request, ct);

    /// <summary>
    /// A PUT to the item's change route; the answer body is ignored.
    /// </summary>
    public Task<bool> SetWorkItemChangeAsync(Guid workItemGuid, WorkItemChangeRequest change, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Put, $"/api/work-items/{workItemGuid}/change", change, ct);

    public Task<ApiWorkItemDetailDto?> GetWorkItemAsync(Guid workItemGuid, CancellationToken ct = default) =>
        OneAsync<ApiWorkItemDetailDto>($"/api/work-items/{workItemGuid}", ct);

    public Task<bool> UpdateWorkItemAsync(Guid workItemGuid, WorkItemUpdateRequest request, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Put, $"/api/work-items/{workItemGuid}", request, ct);

    /// <summary>
    /// term is always sent, even when empty.
    /// </summary>
    public Task<PagedList<WorkItemSummaryDto>> SearchWorkItemsAsync(string term, int limit, CancellationToken ct = default, bool includeProjects = false) =>
        PageAsync<WorkItemSummaryDto>(Url("/api/work-items/search", ("term", term), ("limit", limit), ("includeProjects", includeProjects)), ct);

    // ----- audit / SLA / documents / files / notifications -----

    public Task<AuditLogListResponse?> ListAuditAsync(string? entityType, int? actorUserId, DateTime? fromUtc, DateTime? toUtc, int skip, int take, CancellationToken ct = default, bool throwOnFailure = false) =>
        Guarded(OneAsync<AuditLogListResponse>(Url("/api/audit", ("entityType", entityType), ("actorUserId", actorUserId), ("from", fromUtc),
            ("to", toUtc), ("skip", skip), ("take", take)), ct), throwOnFailure, () => null);

    /// <summary>The audit rows as CSV; null when the API cannot be read.</summary>
    public async Task<byte[]?> DownloadAuditCsvAsync(string? entityType, int? actorUserId, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default)
    {
        // Only a non-success status answers null; an exception from the send itself still
        // propagates.
        using var response = await _http.GetAsync(Url("/api/audit/csv", ("entityType", entityType), ("actorUserId", actorUserId),
            ("from", fromUtc), ("to", toUtc)), ct);
        // The whole CSV is buffered into one array before returning.
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(ct) : null;
    }

    /// <summary>
    /// Required: a null data member throws InvalidDataException carrying the URL.
    /// </summary>
    public Task<SlaPolicyListResponse> ListSlaPoliciesAsync(int? slaTypeId, CancellationToken ct = default) =>
        RequiredAsync<SlaPolicyListResponse>(Url("/api/sla/policies", ("slaTypeId", slaTypeId)), ct);

    /// <summary>
    /// openOnly, skip and take are always sent; slaTypeId is dropped when null.
    /// </summary>
    public Task<SlaBreachListResponse> ListSlaBreachesAsync(bool openOnly, int? slaTypeId, int skip, int take, CancellationToken ct = default) =>
        RequiredAsync<SlaBreachListResponse>(Url("/api/sla/breaches", ("openOnly", openOnly), ("slaTypeId", slaTypeId), ("skip", skip), ("take", take)), ct);

    /// <summary>
    /// The breach id is a long and goes in the path.
    /// </summary>
    public Task<bool> AcknowledgeSlaBreachAsync(long slaBreachId, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Post, $"/api/sla/breaches/{slaBreachId}/acknowledge", null, ct);

    public Task<SlaComplianceResponse> GetSlaComplianceAsync(CancellationToken ct = default) =>
        RequiredAsync<SlaComplianceResponse>("/api/sla/compliance", ct);

    public Task<ApiDocumentListResponse> GetDocumentsAsync(string? search, int offset, int limit, CancellationToken ct = default) =>
        RequiredAsync<ApiDocumentListResponse>(Url("/api/documents", ("search", search), ("offset", offset), ("limit", limit)), ct);

    /// <summary>
    /// fileType and notes are form fields, each left out of the form when null.
    /// </summary>
    public Task<ApiDocumentVersionDto> UploadDocumentVersionAsync(Guid documentGuid, Stream content, string filename, string contentType, string? fileType, string? notes, CancellationToken ct = default) =>
        UploadAsync<ApiDocumentVersionDto>($"/api/documents/{documentGuid}/versions", content, filename, contentType,
            [("fileType", fileType), ("notes", notes)], ct);

    public Task<List<ApiDocumentVersionDto>> GetDocumentVersionsAsync(Guid documentGuid, CancellationToken ct = default) =>
        ListAsync<ApiDocumentVersionDto>($"/api/documents/{documentGuid}/versions", ct);

    public Task<List<ApiDocumentCommentDto>> GetDocumentCommentsAsync(Guid documentGuid, CancellationToken ct = default) =>
        ListAsync<ApiDocumentCommentDto>($"/api/documents/{documentGuid}/comments", ct);

    /// <summary>
    /// Turns SendOneAsync's null, from a 404 or missing data, into an exception, so this method
    /// never answers null.
    /// </summary>
    public async Task<ApiDocumentCommentDto> AddDocumentCommentAsync(Guid documentGuid, string text, CancellationToken ct = default) =>
        await SendOneAsync<ApiDocumentCommentDto>(HttpMethod.Post, $"/api/documents/{documentGuid}/comments", new { text }, ct)
            ?? throw new InvalidDataException("The API returned no comment.");

    /// <summary>
    /// contextGuid is a required filter and always sent.
    /// </summary>
    public Task<List<ApiFileDto>> ListFilesAsync(Guid contextGuid, CancellationToken ct = default) =>
        ListAsync<ApiFileDto>(Url("/api/files", ("contextGuid", contextGuid)), ct);

    public Task<ApiFileDto?> GetFileAsync(Guid fileGuid, CancellationToken ct = default) =>
        OneAsync<ApiFileDto>($"/api/files/{fileGuid}", ct);

    /// <summary>
    /// contextGuid is written in Guid's default hyphenated form; the others among the fields are
    /// left out when null.
    /// </summary>
    public Task<ApiFileDto> UploadFileAsync(Stream content, string filename, string contentType, Guid contextGuid, string? fileType, string? notes, string? parsingStatus, CancellationToken ct = default) =>
        UploadAsync<ApiFileDto>("/api/files", content, filename, contentType,
            [("contextGuid", contextGuid.ToString()), ("fileType", fileType), ("notes", notes), ("parsingStatus", parsingStatus)], ct);

    /// <summary>The file's content, or null for an unknown file; the caller disposes the stream.</summary>
    public async Task<Stream?> DownloadFileAsync(Guid fileGuid, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed instead of
        // buffered.
        var response = await _http.GetAsync($"/api/files/{fileGuid}/content", HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        // Any failed status other than 404 throws.
        response.EnsureSuccessStatusCode();
        // The response is not wrapped in using: disposing it would also dispose the stream handed
        // back.
        return await response.Content.ReadAsStreamAsync(ct);
    }

    /// <summary>
    /// A null carGuid leaves that field out of the form.
    /// </summary>
    public Task<ApiTelemetryIngestResultDto> UploadTelemetryAsync(Stream content, string filename, string contentType, Guid? carGuid, CancellationToken ct = default) =>
        UploadAsync<ApiTelemetryIngestResultDto>("/api/telemetry/ingest", content, filename, contentType, [("carGuid", carGuid?.ToString())], ct);

    /// <summary>
    /// Null on 404 or null data; other failed statuses throw.
    /// </summary>
    public Task<ApiInboxResponse?> GetInboxAsync(bool unreadOnly, int skip, int take, CancellationToken ct = default) =>
        OneAsync<ApiInboxResponse>(Url("/api/notifications/inbox", ("unreadOnly", unreadOnly), ("skip", skip), ("take", take)), ct);

    public Task<bool> MarkInboxItemReadAsync(Guid notificationGuid, CancellationToken ct = default) =>
        SucceedsAsync(HttpMethod.Post, $"/api/notifications/{notificationGuid}/read", null, ct);

    // ----- plumbing -----

    /// <summary>The path with its non-null parameters as a query string.</summary>
    private static string Url(string path, params (string Name, object? Value)[] parameters)
    {
        // Worked example: Url("/api/x", ("limit", 5), ("name", null), ("activeOnly", true),
        // ("search", "a b")) gives /api/x?limit=5&activeOnly=true&search=a%20b. bool is spelled
        // lowercase; DateTime is matched before IFormattable so it gets the round-trip "O" form;
        // other IFormattable values such as numbers and Guids use the invariant culture, so
        // decimals always use a dot. Names are not escaped.
        var parts = parameters.Where(p => p.Value is not null).Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value switch
        {
            bool b => b ? "true" : "false",
            DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var other => other!.ToString()!,
        })).ToList();
        // With no non-null parameters the path comes back unchanged, without a trailing "?".
        return parts.Count == 0 ? path : path + "?" + string.Join("&", parts);
    }

    /// <summary>
    /// Null omits the parameter; an empty sequence gives "" and so sends it with an empty value;
    /// [1, 2, 3] gives "1,2,3".
    /// </summary>
    private static string? Csv(IEnumerable<int>? ids) => ids is null ? null : string.Join(",", ids);

    /// <summary>
    /// The call is already running when it arrives, so Guarded only decides how its failure is
    /// surfaced, not whether the request happens.
    /// </summary>
    private static async Task<T> Guarded<T>(Task<T> call, bool throwOnFailure, Func<T> fallback)
    {
        try
        {
            // Cancellation through ct carries no TimeoutException inside, so it is never
            // swallowed; HttpClient timeouts and the listed failures are swallowed only when
            // throwOnFailure is false.
            return await call;
        }
        catch (Exception ex) when (!throwOnFailure
            && ex is HttpRequestException or JsonException or InvalidDataException or TaskCanceledException { InnerException: TimeoutException })
        {
            // fallback runs per failure, so each failure gets its own fresh value.
            return fallback();
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        // The request and its content are disposed when this returns; by then the default
        // completion option has buffered the whole response, so the returned response stays
        // readable.
        using var request = new HttpRequestMessage(method, url);
        // Serialized under its runtime type with the Json options, so anonymous bodies keep their
        // camelCased member names; a null body sends no content.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        // The response goes back undisposed; each caller of SendAsync wraps it in using.
        return await _http.SendAsync(request, ct);
    }

    private static async Task<JsonNode?> EnvelopeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A failed status throws HttpRequestException here, before the body is read, which is why
        // OneAsync and SendOneAsync test for 404 first.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonNode>(Json, ct);
        // A body that is an array, a scalar or JSON null throws, so the result is never null
        // despite its type and callers apply !.
        return body is JsonObject envelope ? envelope : throw new InvalidDataException($"{response.RequestMessage?.RequestUri} gave no envelope.");
    }

    /// <summary>
    /// A missing or JSON-null data member gives default(T): null for classes and Guid?, 0 for int.
    /// Worked example: {"data": 12} read as int gives 12, {"data": null} gives 0.
    /// </summary>
    private static T? Data<T>(JsonNode envelope) => envelope["data"] is { } data ? data.Deserialize<T>(Json) : default;

    private async Task<List<T>> ListAsync<T>(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, ct);
        // A missing data member answers an empty list rather than null.
        return Data<List<T>>((await EnvelopeAsync(response, ct))!) ?? new List<T>();
    }

    private async Task<List<T>> SendListAsync<T>(HttpMethod method, string url, object body, CancellationToken ct)
    {
        using var response = await SendAsync(method, url, body, ct);
        // Same as ListAsync but for requests that carry a body; each caller here sends a POST.
        return Data<List<T>>((await EnvelopeAsync(response, ct))!) ?? new List<T>();
    }

    private async Task<PagedList<T>> PageAsync<T>(string url, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, ct);
        var envelope = (await EnvelopeAsync(response, ct))!;
        // truncated missing or null reads as false, and total missing or null as 0. Worked
        // example: {"data": [...], "truncated": true, "total": 5400} gives a page with those
        // items, Truncated true and Total 5400.
        return new PagedList<T>(Data<List<T>>(envelope) ?? new List<T>(), (bool?)envelope["truncated"] ?? false)
        {
            Total = (int?)envelope["total"] ?? 0,
        };
    }

    private async Task<T?> OneAsync<T>(string url, CancellationToken ct) where T : class
    {
        using var response = await _http.GetAsync(url, ct);
        // Tested before EnvelopeAsync so a 404 answers null instead of throwing.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        // A success with null data also answers null, so null alone does not prove a 404.
        return Data<T>((await EnvelopeAsync(response, ct))!);
    }

    private async Task<T> RequiredAsync<T>(string url, CancellationToken ct) where T : class
    {
        using var response = await _http.GetAsync(url, ct);
        // Null data becomes InvalidDataException naming the URL, so the result is never null.
        return Data<T>((await EnvelopeAsync(response, ct))!) ?? throw new InvalidDataException($"{url} returned no data.");
    }

    private async Task<T?> SendOneAsync<T>(HttpMethod method, string url, object? body, CancellationToken ct) where T : class
    {
        using var response = await SendAsync(method, url, body, ct);
        // Same 404 rule as OneAsync, for requests that carry a body.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return Data<T>((await EnvelopeAsync(response, ct))!);
    }

    private async Task<int> CountAsync(string url, object rows, CancellationToken ct)
    {
        // Always a POST; a failed status throws from EnvelopeAsync.
        using var response = await SendAsync(HttpMethod.Post, url, rows, ct);
        // Missing data reads as 0, indistinguishable from a reported 0 rows.
        return Data<int>((await EnvelopeAsync(response, ct))!);
    }

    private async Task<Guid?> CreateAsync(string url, object row, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, url, row, ct);
        // A failed status is checked first and answers null instead of throwing; a success without
        // data also answers null.
        return response.IsSuccessStatusCode ? Data<Guid?>((await EnvelopeAsync(response, ct))!) : null;
    }

    private async Task<bool> SucceedsAsync(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        using var response = await SendAsync(method, url, body, ct);
        // Only the status counts; the answer body is never read.
        return response.IsSuccessStatusCode;
    }

    private async Task<bool?> RemoveAsync(string url, CancellationToken ct)
    {
        // Deletes without a body through DeleteAsync rather than SendAsync.
        using var response = await _http.DeleteAsync(url, ct);
        // Maps the status three ways: success to true, 404 to false, any other status to null.
        return response.IsSuccessStatusCode ? true : response.StatusCode == HttpStatusCode.NotFound ? false : null;
    }

    private async Task<T> UploadAsync<T>(string url, Stream content, string filename, string contentType,
        (string Name, string? Value)[] fields, CancellationToken ct) where T : class
    {
        // Disposing the form disposes the StreamContent with it, and that disposes the caller's
        // stream, so the stream is spent after the upload.
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        // Parse throws FormatException for a malformed content type before anything is sent.
        file.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        // The file always travels as the part named file, with the given filename.
        form.Add(file, "file", filename);
        // Null fields are left out; an empty string is still sent as an empty part.
        foreach (var (name, value) in fields.Where(f => f.Value is not null))
            form.Add(new StringContent(value!), name);
        using var response = await _http.PostAsync(url, form, ct);
        // A missing data member throws, so uploads never answer null.
        return Data<T>((await EnvelopeAsync(response, ct))!) ?? throw new InvalidDataException($"{url} returned no data.");
    }
}
