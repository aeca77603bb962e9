using Alvavan.Shared.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using prineVio.Core.Interfaces;
using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

public class ChecksService : IChecksService
{
    private readonly ApiQueryClient _client;
    private readonly ReferenceDataCache _refCache;
    private readonly ApiMapper _mapper;
    private readonly EventsSummaryCache _summaryCache;
    private readonly CheckWatermarkCache _watermarkCache;
    private readonly IAfLogger<ChecksService> _logger;

    public ChecksService(ApiQueryClient client, ReferenceDataCache refCache, ApiMapper mapper, EventsSummaryCache summaryCache, CheckWatermarkCache watermarkCache, IAfLogger<ChecksService> logger)
    {
        _client = client;
        _refCache = refCache;
        _mapper = mapper;
        _summaryCache = summaryCache;
        _watermarkCache = watermarkCache;
        _logger = logger;
    }

    /// <summary>
    /// Returns the full check catalogue: built-in definitions (with org overrides merged in) followed
    /// by the org's custom check types. Built-ins are returned with <c>IsUserDefined == false</c>;
    /// custom types are returned with <c>IsUserDefined == true</c>.
    /// </summary>
    public async Task<List<WebCheckType>> GetAllCheckTypesAsync(CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);
        List<WebCheckType> result = new List<WebCheckType>();

        // Built-in catalogue.
        foreach (RefTypeEntry entry in _refCache.GetCheckTypes())
        {
            JsonElement el = entry.Raw;
            WebCheckType model = new WebCheckType
            {
                CheckTypeId = entry.Id,
                Name = entry.Name,
                DisplayName = entry.DisplayName,
                Category = entry.Category,
                Description = TryGetString(el, "description"),
                TargetResourceTypeId = TryGetInt(el, "targetResourceTypeId"),
                TargetResourceTypeName = TryGetInt(el, "targetResourceTypeId") is int rt
                    ? _refCache.GetResourceTypeName(rt) : null,
                DefaultSeverity = SeverityLevels.Normalise(TryGetString(el, "defaultSeverity")),
                IsUserDefined = false,
                AnalysisScript = TryGetString(el, "analysisScript"),
                CelExpressionsJson = TryGetCelExpressionsJson(el),
                Version = TryGetInt(el, "version") ?? 0,
                DefaultIntervalSeconds = TryGetInt(el, "defaultIntervalSeconds") ?? 60
            };
            result.Add(model);
        }

        // Custom check types for this org.
        IReadOnlyList<ApiUserCheckTypeDto> userTypes = await _client.GetUserCheckTypesAsync(ct);
        foreach (ApiUserCheckTypeDto dto in userTypes)
        {
            result.Add(new WebCheckType
            {
                CheckTypeId = dto.CheckTypeId,
                Name = dto.CheckTypeName,
                DisplayName = dto.DisplayName,
                Category = dto.Category,
                Description = dto.Description,
                TargetResourceTypeId = dto.TargetResourceTypeId,
                TargetResourceTypeName = dto.TargetResourceTypeId is int trt
                    ? _refCache.GetResourceTypeName(trt) : null,
                DefaultSeverity = SeverityLevels.Normalise(dto.DefaultSeverity),
                IsUserDefined = true,
                AnalysisScript = dto.AnalysisScript,
                CelExpressionsJson = dto.CelExpressionsJson,
                Version = dto.Version,
                DefaultIntervalSeconds = dto.DefaultIntervalSeconds
            });
        }

        // Apply org overrides (enable/disable + threshold overrides).
        IReadOnlyList<ApiCheckOverrideDto> overrides = await _client.GetCheckOverridesAsync(ct);
        // Only org-wide overrides (no ResourceGuid) feed the catalogue; per-resource rows are left
        // out here and come back through GetResourceOverridesAsync. When several org-wide rows
        // share a check type, the first one returned wins and the rest are dropped.
        Dictionary<int, ApiCheckOverrideDto> byType = overrides
            .Where(o => !o.ResourceGuid.HasValue)
            .GroupBy(o => o.CheckTypeId)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (WebCheckType c in result)
        {
            // Catalogue says where the raw number sits between healthy and broken; the check
            // itself reports what was actually found, keyed by the event's WarningLevel.
            CheckTypeThresholds? catalogued = _refCache.GetCheckTypeInfo(c.CheckTypeId)?.Thresholds;
            if (catalogued is not null)
            {
                c.CatalogueWarning = catalogued.Warning;
                c.CatalogueCritical = catalogued.Critical;
                c.ThresholdUnit = catalogued.Unit;
            }

            // With no org-wide override, IsEnabled and the override fields keep the defaults
            // WebCheckType gives them.
            if (byType.TryGetValue(c.CheckTypeId, out ApiCheckOverrideDto? ov))
            {
                c.IsEnabled = ov.IsEnabled;
                c.WarningOverride = ov.WarningOverride;
                c.CriticalOverride = ov.CriticalOverride;
                c.TriggerOnChange = ov.TriggerOnChange;
                c.MaxStalenessSeconds = ov.MaxStalenessSeconds;
            }
        }

        // Sorting after the merge mixes built-in and custom types within each category. The
        // "built-ins first" order in the summary does not hold for the list that is returned.
        return result.OrderBy(c => c.Category).ThenBy(c => c.DisplayName).ToList();
    }

    /// <summary>
    /// This builds the whole catalogue, overrides included, to look up one id, so it costs the same
    /// as GetAllCheckTypesAsync. An unknown id returns null.
    /// </summary>
    public async Task<WebCheckType?> GetCheckTypeAsync(int checkTypeId, CancellationToken ct = default)
    {
        List<WebCheckType> all = await GetAllCheckTypesAsync(ct);
        return all.FirstOrDefault(c => c.CheckTypeId == checkTypeId);
    }

    /// <summary>
    /// Per check type: open event count, affected resource count, and the worst open severity.
    /// Always returns a summary for every check type in the catalogue, even if it has no open events.
    /// </summary>
    /// <param name="tenantCacheKey">
    /// Identifies the signed-in org for cache scoping. <c>null</c> bypasses the cache entirely.
    /// </param>
    /// <param name="forceRefresh">Bypass a fresh cached result for this tenant.</param>
    /// <param name="resourceIds">
    /// Optional fleet scope. When provided and non-empty, counts and the worst-severity event only
    /// consider open events on those resource ids — so the check-card figures always match the
    /// fleet rail selection. An empty set yields no events; null means the whole (already
    /// tenant-scoped) fleet.
    /// </param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<List<CheckResultSummary>> GetCheckResultSummariesAsync(
        string? tenantCacheKey = null, bool forceRefresh = false,
        IReadOnlyCollection<int>? resourceIds = null, CancellationToken ct = default)
    {
        List<WebCheckType> checkTypes = await GetAllCheckTypesAsync(ct);

        // One call — open events. Unfolded (activeOnly alone): reopen resolves the
        // active row, so open-only is exactly one row per alert.
        IReadOnlyList<ApiEventDto> events = tenantCacheKey is null
            ? await FetchOpenSummaryAsync(ct)
            : await _summaryCache.GetAsync(tenantCacheKey + "|all|open", FetchOpenSummaryAsync, forceRefresh, ct);

        // Scope to the selected fleet so metric totals always match the Alerts page.
        if (resourceIds is not null)
        {
            // When the caller already passes a HashSet it is used as is, avoiding a copy on every
            // call.
            HashSet<int> scope = resourceIds as HashSet<int> ?? resourceIds.ToHashSet();
            // An empty scope means the selection holds no resources, so no events are counted,
            // which is not the same as a null scope (whole fleet). Events with no ResourceId are
            // matched as resource 0.
            events = scope.Count == 0 ? [] : events.WhereInRailFilter(scope, e => e.ResourceId ?? 0).ToList();
        }

        // CheckTypeName is null for all events (proc doesn't select CheckType), so join
        // on ReferenceId which equals the checkTypeId string for check-generated events.
        Dictionary<string, List<ApiEventDto>> byCheckTypeId = events
            .GroupBy(e => string.IsNullOrEmpty(e.ReferenceId) ? "\0none" : e.ReferenceId, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key != "\0none")
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        List<CheckResultSummary> summaries = new List<CheckResultSummary>();
        // Every catalogue entry gets a summary, even with no events: counts of 0 and null for the
        // worst severity and the latest event.
        foreach (WebCheckType ct2 in checkTypes)
        {
            int openCount = 0;
            int resourceCount = 0;
            string? worst = null;
            ResourceEvent? latestEvent = null;
            // Event groups are keyed by ReferenceId text with no case sensitivity, so the integer
            // id is turned into a string to match. Events with a null or empty ReferenceId were
            // grouped under a sentinel key that can never be a check id, then dropped.
            if (byCheckTypeId.TryGetValue(ct2.CheckTypeId.ToString(), out List<ApiEventDto>? group))
            {
                openCount = group.Count;
                // Events with no ResourceId all count as one resource, 0. For example, three open
                // events on resources 5, 5 and null give openCount 3 and resourceCount 2.
                resourceCount = group.Select(e => e.ResourceId ?? 0).Distinct().Count();

                // Latest open event for this check (preview card links to its resource detail).
                ApiEventDto? latest = group.OrderByDescending(e => e.CreatedAtUtc).FirstOrDefault();
                if (latest is not null) latestEvent = _mapper.MapEvent(latest);

                // The backend applies the check's own thresholds when it decides an event is
                // open, so the event's WarningLevel is the judgement of record and already
                // reconciles an admin's threshold overrides. The worst is the most severe level
                // among the open events.
                worst = SeverityLevels.Normalise(
                    group.Select(e => e.Severity).OrderBy(s => SeverityBands.Rank(SeverityBands.Of(s))).FirstOrDefault());
            }

            summaries.Add(new CheckResultSummary
            {
                CheckType = ct2,
                OpenEventCount = openCount,
                AffectedResourceCount = resourceCount,
                WorstOpenSeverity = worst,
                LatestEvent = latestEvent
            });
        }

        return summaries;
    }

    /// <summary>
    /// The single unfolded open-event read behind the check summary cards. Events are
    /// capped at a 1000 limit — matching the SQLite implementation, which caps its
    /// over-fetch at 1000 (anything beyond isn't realistic).
    /// </summary>
    private async Task<IReadOnlyList<ApiEventDto>> FetchOpenSummaryAsync(CancellationToken ct) =>
        await _client.GetEventsAsync(activeOnly: true, limit: 1000, ct: ct);

    /// <summary>
    /// Triggers an on-demand evaluation of a check type against a specific resource.
    /// Uses the cross-resource dependency path so the result includes causal narrative
    /// and any child resource events produced by the check.
    /// </summary>
    public Task<CheckEvaluationWithDependenciesResponseDto> RunCheckAsync(
        Guid resourceGuid, int checkTypeId, CancellationToken ct = default) =>
        _client.EvaluateCheckWithDependenciesAsync(checkTypeId, resourceGuid, true, 30, ct);

    public async Task<CheckWatermarks> GetWatermarksAsync(string? tenantCacheKey = null, bool forceRefresh = false, CancellationToken ct = default)
    {
        // Same pure-watermark contract as the SQLite implementation: last RUN only. No LastImportUtc
        // query, no _lastevent fallback — freshness comes from the check-last-runs row itself.
        // This is advisory header chrome: if the refresh fails at the transport layer, we surface the
        // error to the log and return Unavailable so the UI shows "unknown" instead of crashing.
        try
        {
            IReadOnlyList<ApiCheckLastRunDto> rows = tenantCacheKey is null
                ? await LoadWatermarkRowsAsync(ct).ConfigureAwait(false)
                : await _watermarkCache.GetAsync("checkruns:" + tenantCacheKey, LoadWatermarkRowsAsync, forceRefresh, ct).ConfigureAwait(false);
            return CheckWatermarks.From(rows.Select(r => new CheckWatermark(r.CheckTypeId, r.LastRunUtc, r.LastEvaluatedUtc)));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the check watermarks");
            return CheckWatermarks.Unavailable;
        }
    }

    private async Task<IReadOnlyList<ApiCheckLastRunDto>> LoadWatermarkRowsAsync(CancellationToken ct) =>
        await _client.GetCheckLastRunsAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The check watermark read failed.");

    // -- Write helpers ----------------------------------------------------------

    /// <summary>
    /// Saves (creates or updates) a user-defined check type. Delegates to the SysAPI bulk upsert endpoint.
    /// Anything other than a user check type DTO is ignored and yields 0.
    /// </summary>
    public async Task<int> SaveUserCheckTypeAsync(object checkType, CancellationToken ct = default)
    {
        // Any argument that is not an ApiUserCheckTypeDto, including null, returns 0 without
        // calling the API.
        if (checkType is not ApiUserCheckTypeDto dto)
        {
            return 0;
        }

        // A single DTO goes through the bulk endpoint as a one-item list. The returned count comes
        // straight from the client.
        int result = await _client.BulkUpsertUserCheckTypesAsync(new List<ApiUserCheckTypeDto> { dto }, ct);
        return result;
    }

    /// <summary>
    /// Sets or updates a check-type enable/disable and threshold override for the calling org.
    /// </summary>
    public Task<bool> SetOverrideAsync(
        int checkTypeId, bool isEnabled,
        double? warningOverride, double? criticalOverride,
        bool triggerOnChange, int? maxStalenessSeconds,
        Guid? resourceGuid = null, CancellationToken ct = default)
    {
        CheckOverrideRequestDto request = new CheckOverrideRequestDto
        {
            CheckTypeId = checkTypeId,
            ResourceGuid = resourceGuid,
            IsEnabled = isEnabled,
            WarningOverride = warningOverride,
            CriticalOverride = criticalOverride,
            TriggerOnChange = triggerOnChange,
            MaxStalenessSeconds = maxStalenessSeconds
        };
        return _client.SetCheckOverrideAsync(request, ct);
    }

    // CIX-020: Org index-naming policy read/write/preview.
    public Task<ApiIndexNamingPolicyDto?> GetIndexNamingPolicyAsync(CancellationToken ct = default) =>
        _client.GetIndexNamingPolicyAsync(ct);

    public Task<string?> SetIndexNamingPolicyAsync(ApiIndexNamingPolicyDto policy, CancellationToken ct = default) =>
        _client.SetIndexNamingPolicyAsync(policy, ct);

    public Task<ApiIndexNamingPreviewDto?> PreviewIndexNamingPolicyAsync(ApiIndexNamingPolicyDto policy, CancellationToken ct = default) =>
        _client.PreviewIndexNamingPolicyAsync(policy, ct);

    /// <summary>
    /// Removes an org override. When <paramref name="resourceGuid"/> is supplied, removes the
    /// resource-specific override; otherwise the org-wide override.
    /// </summary>
    public Task<bool?> RemoveOverrideAsync(int checkTypeId, Guid? resourceGuid = null, CancellationToken ct = default) =>
        _client.RemoveCheckOverrideAsync(checkTypeId, resourceGuid, ct);

    /// <summary>
    /// Returns per-device overrides for a specific resource. Used to populate the device detail
    /// page's check toggle panel with any existing sparse-override state.
    /// </summary>
    public async Task<List<WebCheckOverride>> GetResourceOverridesAsync(Guid resourceGuid, CancellationToken ct = default)
    {
        IReadOnlyList<ApiCheckOverrideDto> all = await _client.GetCheckOverridesAsync(ct);
        // Only overrides whose ResourceGuid equals this resource are returned; org-wide rows (null
        // ResourceGuid) never match a Guid value.
        return all
            .Where(o => o.ResourceGuid == resourceGuid)
            .Select(o => new WebCheckOverride(
                o.CheckTypeId, o.IsEnabled, o.WarningOverride, o.CriticalOverride,
                o.TriggerOnChange, o.MaxStalenessSeconds))
            .ToList();
    }

    private static string? TryGetString(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? TryGetInt(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    /// <summary>
    /// Catalogue entries surface the CEL expression set as either a <c>celExpressionsJson</c>
    /// string or a <c>celExpressions</c> object; whichever is present, return it as raw JSON text.
    /// </summary>
    private static string? TryGetCelExpressionsJson(JsonElement el)
    {
        // The string form takes priority when both properties are present.
        if (el.TryGetProperty("celExpressionsJson", out JsonElement v) && v.ValueKind == JsonValueKind.String)
        {
            return v.GetString();
        }

        if (el.TryGetProperty("celExpressions", out JsonElement obj) && obj.ValueKind == JsonValueKind.Object)
        {
            // The object form is passed back as its raw JSON text, unchanged.
            return obj.GetRawText();
        }

        return null;
    }

}

public sealed class CheckWatermarkCache : CoalescingTtlCache<ApiCheckLastRunDto>
{
    public CheckWatermarkCache(IAfLogger<CheckWatermarkCache> logger)
        : base(CoalescingTtlCache<ApiCheckLastRunDto>.DefaultTtl, "Check watermarks", logger) { }

    /// <summary>
    /// The optional emptyTtl lets this cache keep empty results for a different time than non-empty
    /// ones.
    /// </summary>
    internal CheckWatermarkCache(TimeSpan ttl, IAfLogger<CheckWatermarkCache>? logger = null, TimeSpan? emptyTtl = null)
        : base(ttl, "Check watermarks", logger, emptyTtl) { }
}
