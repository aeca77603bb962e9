using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// Reads and writes alerts and their overrides through the API client, layering catalogue fields
/// from the reference cache onto each row.
/// </summary>
public class AlertsService : IAlertsService
{
    private readonly ApiQueryClient _client;
    private readonly ReferenceDataCache _refCache;
    private readonly IAfLogger<AlertsService> _logger;

    public AlertsService(ApiQueryClient client, ReferenceDataCache refCache, IAfLogger<AlertsService> logger)
    {
        _client = client;
        _refCache = refCache;
        _logger = logger;
    }

    public async Task<List<WebAlert>> GetAlertsAsync(CancellationToken ct = default)
    {
        // Only the first 1000 alerts are read; anything past that is silently left out, unlike the
        // state-scoped list, which carries a truncation flag.
        var alerts = await _client.GetAlertsAsync(skip: 0, take: 1000, ct: ct);
        // Returning early skips warming the reference cache when there is nothing to map.
        if (alerts.Count == 0) return new List<WebAlert>();
        await _refCache.EnsureLoadedAsync(ct);
        // The catalogue is keyed by AlertTypeId; ToDictionary throws if the cache ever holds two
        // types with the same id, so ids there must be unique.
        var byId = _refCache.GetAlertTypes().ToDictionary(t => t.AlertTypeId);
        return alerts.Select(a => MapAlert(a, byId)).ToList();
    }

    // B6 — state-scoped, resource-scoped list with a stamped truncation flag. The
    // state dropdown's counts come from GetStateCountsAsync (the server
    // allow-list), never from counting this page (02-db-architecture R-C3).
    public async Task<PagedList<WebAlert>> GetAlertsByStateAsync(
        AlertStateFilter state,
        IReadOnlyCollection<int>? resourceScopeIds = null,
        bool expandDescendants = false,
        DateTime? sinceUtc = default,
        CancellationToken ct = default)
    {
        // Each state maps to a fixed triple of server predicates, where null means "do not filter
        // on this axis"; the default arm sends all three as null, so the server applies no state
        // filter.
        var (isActive, isEnabled, enabledOnly) = StatePredicates(state);
        var page = await _client.GetAlertsPageAsync(
            isActive: isActive, skip: 0, take: 1000,
            isEnabled: isEnabled, enabledOnly: enabledOnly,
            resourceIds: ToScopeCsv(resourceScopeIds),
            expand: true,
            expandDescendants: expandDescendants,
            sinceUtc: sinceUtc,
            ct: ct);
        // An empty page still passes through the server's truncation flag, so the caller can tell
        // "nothing matched" apart from "cut off".
        if (page.Items.Count == 0) return new PagedList<WebAlert>(new List<WebAlert>(), page.Truncated);
        await _refCache.EnsureLoadedAsync(ct);
        var byId = _refCache.GetAlertTypes().ToDictionary(t => t.AlertTypeId);
        return new PagedList<WebAlert>(
            page.Items.Select(a => MapAlert(a, byId)).ToList(), page.Truncated);
    }

    // R1 — every axis is independent and all compose. The server allow-lists
    // each value; "Overridden" is an additive flag that composes with every
    // state value. Per-type overrides compose with "Disabled" because enabled
    // is evaluated per alert type (resource-scoped over the client-side rows is
    // per-resource and would produce the wrong count).
    private static (bool? isActive, bool? isEnabled, bool? enabledOnly) StatePredicates(
        AlertStateFilter state) => state switch
        {
            AlertStateFilter.Firing => (true, null, true),
            AlertStateFilter.Cleared => (false, true, true),
            AlertStateFilter.NeverFired => (false, false, true),
            AlertStateFilter.Disabled => (null, null, false),
            _ => (null, null, null),
        };

    /// <summary>
    /// A null scope means unscoped and is sent as null. An empty collection joins to an empty
    /// string instead, which is a different request.
    /// </summary>
    private static string? ToScopeCsv(IReadOnlyCollection<int>? ids) =>
        ids is null ? null : string.Join(',', ids);

    /// <summary>
    /// Counts come straight from the server for the same scope, descendant and since arguments as
    /// the list, so the dropdown totals do not depend on how much of the list was fetched.
    /// </summary>
    public async Task<AlertStateCounts> GetStateCountsAsync(
        IReadOnlyCollection<int>? resourceScopeIds = null,
        bool expandDescendants = false,
        DateTime? sinceUtc = default,
        CancellationToken ct = default)
    {
        var counts = await _client.GetAlertStatusCountsAsync(
            ToScopeCsv(resourceScopeIds), expandDescendants, sinceUtc, ct);
        return new AlertStateCounts(
            counts.Firing, counts.Cleared, counts.NeverFired,
            counts.Disabled, counts.Overridden, counts.Total);
    }

    public async Task<List<WebAlert>> GetCatalogueWithOverridesAsync(CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // The server resolves the tenant from the user JWT; resource id 0 = tenant-wide.
        var overridesTask = _client.GetTenantWideAlertOverridesAsync(ct);
        var types = _refCache.GetAlertTypes();
        var overrides = await overridesTask;
        // At most one tenant-wide override per alert type is expected; a duplicate AlertTypeId
        // makes ToDictionary throw.
        var byType = overrides.ToDictionary(o => o.AlertTypeId);

        // Match the original /alert Silences semantics: ALL catalogue entries
        // (the same list the Add Silence dropdown uses), with their
        // tenant-level override layered on. Entries with no override row show
        // as "Enabled" with the catalogue threshold — so the S16 LIVE GRID,
        // which is also the catalogue editor, lists every assigned type.
        return types
            .Where(t => t.IsActive)
            .Select(t =>
            {
                // A type with no override row leaves ov null, so it shows as enabled with no
                // threshold override and no evaluation time.
                byType.TryGetValue(t.AlertTypeId, out var ov);
                return new WebAlert
                {
                    AlertTypeId = t.AlertTypeId,
                    AlertTypeName = t.AlertTypeName,
                    DisplayName = t.DisplayName,
                    ResourceGuid = Guid.Empty,
                    Operator = t.Operator,
                    CatalogueThreshold = t.Threshold,
                    Severity = t.Severity,
                    IsEnabled = ov?.IsEnabled ?? true,
                    ThresholdOverride = ov?.ThresholdOverride,
                    LastEvaluatedUtc = ov?.LastEvaluatedUtc,
                };
            })
            .OrderBy(a => a.DisplayName ?? a.AlertTypeName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // 06-ui-specification.md §5.12 — one WebAlert by catalogue GUID, without
    // sweeping every resource. The cached app-wide catalogue is
    // filterable(target resource not null), so "not found" means missing OR
    // not monitored — callers usually have the attributes needed for headers
    // and fall back gracefully. The mapper is shared with GetAlertsAsync
    // (S17 row review — one projection rule, not two).
    public async Task<WebAlert?> GetAlertAsync(Guid alertGuid, CancellationToken ct = default, bool throwOnFailure = false)
    {
        // A null DTO covers both a missing alert and one that is not visible to the active tenant.
        // Failures throw only when throwOnFailure is set.
        var dto = await _client.GetAlertAsync(alertGuid, ct, throwOnFailure);
        if (dto is null)
        {
            _logger.LogWarning("Alert {AlertGuid} did not resolve for the active tenant.", alertGuid);
            return null;
        }
        await _refCache.EnsureLoadedAsync(ct);
        var byId = _refCache.GetAlertTypes().ToDictionary(t => t.AlertTypeId);
        var alert = MapAlert(dto, byId);
        // An alert with no owning resource is labelled here instead of showing a blank resource
        // name.
        if (alert.ResourceGuid == Guid.Empty) alert.ResourceName = "Applies tenant-wide";
        return alert;
    }

    /// <summary>
    /// Types missing from the catalogue still map: the name falls back to "alertType:" plus the id,
    /// and the catalogue threshold falls back to 0.
    /// </summary>
    private WebAlert MapAlert(ApiAlertDto a, Dictionary<int, AlertTypeRefDto> byId)
    {
        byId.TryGetValue(a.AlertTypeId, out var t);
        return new WebAlert
        {
            AlertGuid = a.AlertGuid,
            AlertTypeId = a.AlertTypeId,
            AlertTypeName = t?.AlertTypeName ?? $"alertType:{a.AlertTypeId}",
            DisplayName = t?.DisplayName,
            ResourceGuid = a.ResourceGuid,
            ResourceId = a.ResourceId ?? 0,
            ResourceName = a.ResourceName,
            ResourceTypeId = a.ResourceTypeId,
            ResourceTypeName = a.ResourceTypeId > 0 ? _refCache.GetResourceTypeName(a.ResourceTypeId) : null,
            IsActive = a.IsActive,
            IsEnabled = a.IsEnabled,
            CurrentValue = a.CurrentValue,
            Operator = t?.Operator,
            CatalogueThreshold = t?.Threshold ?? 0,
            ThresholdOverride = a.ThresholdOverride,
            Severity = t?.Severity,
            LastEvaluatedUtc = a.LastEvaluatedUtc,
            LastActiveUtc = a.LastActiveUtc,
            LastUpdatedAtUtc = a.LastUpdatedAtUtc,
            FirstActiveUtc = a.FirstActiveUtc,
            IsSilenced = a.IsSilenced,
        };
    }

    // FU-34 — refcache-first alert catalogue for the console Alerts page.
    public async Task<List<WebAlertType>> GetAlertTypesAsync(CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);
        var types = _refCache.GetAlertTypes();
        return types.Select(t => new WebAlertType
        {
            AlertTypeId = t.AlertTypeId,
            AlertTypeName = t.AlertTypeName,
            DisplayName = t.DisplayName,
            TargetResourceTypeName = t.TargetResourceTypeName,
            InputTypeName = t.InputTypeName,
            Operator = t.Operator,
            Threshold = t.Threshold,
            Severity = t.Severity
        }).ToList();
    }

    // FU-34 element 7 — set (resourceGuid != null) or tenant-wide
    // (null) override. Caller is Contributor+; RLS scopes the write to
    // the active tenant.
    public async Task<bool> SetOverrideAsync(int alertTypeId, Guid? resourceGuid, bool isEnabled, double? thresholdOverride, CancellationToken ct = default)
    {
        var ok = await _client.SetAlertOverrideAsync(new AlertOverrideRequestDto
        {
            AlertTypeId = alertTypeId,
            ResourceGuid = resourceGuid,
            IsEnabled = isEnabled,
            ThresholdOverride = thresholdOverride
        }, ct);
        if (!ok)
            _logger.LogWarning("Alert override for type {AlertTypeId} did not persist.", alertTypeId);
        return ok;
    }

    // FU-34 element 8 — remove the override row (alert reverts to
    // its catalogue default).
    public Task<bool?> RemoveOverrideAsync(int alertTypeId, Guid? resourceGuid, CancellationToken ct = default)
    {
        return _client.RemoveAlertOverrideAsync(alertTypeId, resourceGuid, ct);
    }
}
