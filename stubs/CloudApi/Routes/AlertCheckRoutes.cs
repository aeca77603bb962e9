// Part of the cloud API stand-in: alerts (lists, pages, status counts, overrides), checks
// (user check types, overrides, last runs, evaluate-now), the tenant's index-naming policy and
// the data-type audit.
using System.Text.Json.Nodes;
using prineVio.Contracts;

namespace CloudApi;

public static class AlertCheckRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/alerts", (HttpContext http, int? skip, int? take) =>
            EstateApi.List(http.Estate().Alerts.Select(a => WithResource(http.Estate(), a)), skip, take));

        api.MapGet("/alerts/page", (HttpContext http, bool? isActive, int? skip, int? take, bool? isEnabled, bool? enabledOnly,
            string? resourceIds, bool? expandDescendants, DateTime? sinceUtc) =>
        {
            var estate = http.Estate();
            var scope = estate.Scope(resourceIds, expandDescendants == true);
            // The states as the client sends them: isEnabled tells an alert that has fired from one
            // that never has, enabledOnly keeps the enabled alerts (true) or the disabled ones (false).
            return EstateApi.Page(estate.Alerts.Where(a =>
                    (isActive is null || a.IsActive == isActive) && (isEnabled is null || (a.LastActiveUtc is not null) == isEnabled)
                    && (enabledOnly is null || a.IsEnabled == enabledOnly) && (scope is null || scope.Contains(a.ResourceGuid))
                    && (sinceUtc is null || a.LastUpdatedAtUtc >= sinceUtc))
                .OrderByDescending(a => a.LastUpdatedAtUtc).Select(a => WithResource(estate, a)), skip, take);
        });

        api.MapGet("/alerts/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().Alerts.FirstOrDefault(a => a.AlertGuid == guid) is { } a ? EstateApi.Data(WithResource(http.Estate(), a)) : Results.NotFound());

        api.MapGet("/alerts/status-counts", (HttpContext http, string? resourceIds, bool? expandDescendants, DateTime? sinceUtc) =>
        {
            var estate = http.Estate();
            var scope = estate.Scope(resourceIds, expandDescendants == true);
            var alerts = estate.Alerts.Where(a => (scope is null || scope.Contains(a.ResourceGuid)) && (sinceUtc is null || a.LastUpdatedAtUtc >= sinceUtc)).ToList();
            return EstateApi.Data(new ApiAlertStatusCountsDto
            {
                Firing = alerts.Count(a => a.IsEnabled && a.IsActive),
                Cleared = alerts.Count(a => a.IsEnabled && !a.IsActive && a.LastActiveUtc is not null),
                NeverFired = alerts.Count(a => a.IsEnabled && !a.IsActive && a.LastActiveUtc is null),
                Disabled = alerts.Count(a => !a.IsEnabled),
                Overridden = alerts.Count(a => a.ThresholdOverride is not null),
                Total = alerts.Count,
            });
        });

        api.MapGet("/alerts/overrides", (HttpContext http) =>
            EstateApi.Data(http.Estate().AlertOverrides.Where(o => o.ResourceGuid is null).Select(o => new ApiAlertOverrideDto
            {
                AlertTypeId = o.AlertTypeId,
                IsEnabled = o.IsEnabled,
                ThresholdOverride = o.ThresholdOverride,
                LastEvaluatedUtc = http.Estate().Alerts.Where(a => a.AlertTypeId == o.AlertTypeId).Max(a => a.LastEvaluatedUtc),
            }).ToList()));

        api.MapPut("/alerts/overrides", (HttpContext http, AlertOverrideRequestDto body) =>
        {
            var estate = http.Estate();
            estate.AlertOverrides.RemoveAll(o => o.AlertTypeId == body.AlertTypeId && o.ResourceGuid == body.ResourceGuid);
            estate.AlertOverrides.Add(body);
            // The override applies to the type's alerts at once (on one resource, or everywhere).
            foreach (var alert in estate.Alerts.Where(a => a.AlertTypeId == body.AlertTypeId && (body.ResourceGuid is null || a.ResourceGuid == body.ResourceGuid)))
                (alert.IsEnabled, alert.ThresholdOverride, alert.LastUpdatedAtUtc) = (body.IsEnabled, body.ThresholdOverride, DateTime.UtcNow);
            return EstateApi.Data(true);
        });

        api.MapDelete("/alerts/overrides/{alertTypeId:int}", (HttpContext http, int alertTypeId, Guid? resourceGuid) =>
        {
            var estate = http.Estate();
            if (estate.AlertOverrides.RemoveAll(o => o.AlertTypeId == alertTypeId && o.ResourceGuid == resourceGuid) == 0) return Results.NotFound();
            foreach (var alert in estate.Alerts.Where(a => a.AlertTypeId == alertTypeId && (resourceGuid is null || a.ResourceGuid == resourceGuid)))
                (alert.IsEnabled, alert.ThresholdOverride) = (true, null);
            return EstateApi.Data(true);
        });

        api.MapGet("/checks/user-types", (HttpContext http) => EstateApi.Data(http.Estate().UserCheckTypes));

        api.MapPost("/checks/user-types/bulk", (HttpContext http, List<ApiUserCheckTypeDto> rows) =>
        {
            var types = http.Estate().UserCheckTypes;
            foreach (var row in rows)
            {
                var held = types.FirstOrDefault(t => (row.CheckTypeId != 0 && t.CheckTypeId == row.CheckTypeId) || t.CheckTypeName.Is(row.CheckTypeName));
                if (held is not null) types.Remove(held);
                // User check types are numbered from 100000, clear of the catalogue's own.
                if (row.CheckTypeId == 0) row.CheckTypeId = held?.CheckTypeId ?? Math.Max(100000, types.Select(t => t.CheckTypeId + 1).DefaultIfEmpty(0).Max());
                row.Version = (held?.Version ?? 0) + 1;
                types.Add(row);
            }
            return EstateApi.Data(rows.Count);
        });

        api.MapGet("/checks/overrides", (HttpContext http) => EstateApi.Data(http.Estate().CheckOverrides));

        api.MapPut("/checks/overrides", (HttpContext http, CheckOverrideRequestDto body) =>
        {
            var overrides = http.Estate().CheckOverrides;
            overrides.RemoveAll(o => o.CheckTypeId == body.CheckTypeId && o.ResourceGuid == body.ResourceGuid);
            overrides.Add(body);
            return EstateApi.Data(true);
        });

        api.MapDelete("/checks/overrides/{checkTypeId:int}", (HttpContext http, int checkTypeId, Guid? resourceGuid) =>
            http.Estate().CheckOverrides.RemoveAll(o => o.CheckTypeId == checkTypeId && o.ResourceGuid == resourceGuid) > 0
                ? EstateApi.Data(true) : Results.NotFound());

        api.MapGet("/checks/last-runs", (HttpContext http) => EstateApi.Data(http.Estate().CheckRuns));

        api.MapPost("/checks/{checkTypeId:int}/evaluate", (HttpContext http, int checkTypeId, JsonObject body) =>
        {
            // Evaluating now is recorded as the check's latest run; the evaluation itself is the
            // collector's work, which this stand-in does not do.
            var estate = http.Estate();
            if (estate.Resource((Guid?)body["resourceGuid"] ?? Guid.Empty) is null) return Results.NotFound();
            estate.CheckRuns.RemoveAll(r => r.CheckTypeId == checkTypeId);
            estate.CheckRuns.Add(new ApiCheckLastRunDto { CheckTypeId = checkTypeId, LastRunUtc = DateTime.UtcNow });
            return EstateApi.Data(new JsonObject());
        });

        api.MapGet("/tenant/index-naming-policy", (HttpContext http) =>
            http.Estate().IndexNamingPolicy is { } policy ? EstateApi.Data(policy) : Results.NotFound());

        api.MapPut("/tenant/index-naming-policy", (HttpContext http, JsonObject policy) =>
        {
            http.Estate().IndexNamingPolicy = policy;
            return EstateApi.Data(true);
        });

        api.MapPost("/tenant/index-naming-policy/preview", (JsonObject policy) => EstateApi.Data(new JsonObject { ["policy"] = policy }));

        api.MapGet("/data-type-audit/candidates", (HttpContext http) => EstateApi.Data(http.Estate().DataTypeAuditCandidates));

        api.MapPost("/data-type-audit/run/{guid:guid}", (HttpContext http, Guid guid) =>
        {
            if (http.Estate().Resource(guid) is null) return Results.NotFound();
            QueueAudit(http.Estate(), guid);
            return EstateApi.Data(true);
        });

        api.MapPost("/data-type-audit/run-quick", (HttpContext http) =>
        {
            foreach (var guid in http.Estate().DataTypeAuditCandidates.Select(c => (Guid?)c["resourceGuid"]).OfType<Guid>().Distinct())
                QueueAudit(http.Estate(), guid);
            return EstateApi.Data(true);
        });
    }

    /// <summary>A requested audit is queued as an execution for the collector to pick up.</summary>
    private static void QueueAudit(Estate estate, Guid resourceGuid) =>
        estate.Executions.Add(new ApiExecutionDto { ResourceGuid = resourceGuid, ExecutionType = "DataTypeAudit", Status = "Queued", QueuedUtc = DateTime.UtcNow });

    private static ApiAlertDto WithResource(Estate estate, ApiAlertDto a)
    {
        if (estate.Resource(a.ResourceGuid) is { } r) (a.ResourceId, a.ResourceName, a.ResourceTypeId) = (r.ResourceId, r.Name, r.ResourceTypeId);
        return a;
    }
}
