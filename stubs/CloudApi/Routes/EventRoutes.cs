// Part of the cloud API stand-in: events (findings) — lists, pages, patches (acknowledge,
// resolve, close, ignore, restore), bulk writes, the counts the headers show, problem rows
// grouped by scope, and the advisor's reclaimable index space.
using prineVio.Contracts;

namespace CloudApi;

public static class EventRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/events", (HttpContext http, Guid? resourceGuid, bool? activeOnly, string? severity, string? category, string? source,
            DateTime? since, int? offset, int? limit) =>
        {
            var estate = http.Estate();
            return EstateApi.List(estate.Events.Where(e =>
                    (resourceGuid is null || e.ResourceGuid == resourceGuid)
                    && (activeOnly is null || e.IsOpen == activeOnly)
                    && (severity is null || e.Severity.Is(severity))
                    && (category is null || e.Category.Is(category))
                    && (source is null || e.Source.Is(source))
                    && (since is null || e.CreatedAtUtc >= since))
                .OrderByDescending(e => e.CreatedAtUtc).Select(estate.WithResource), offset, limit);
        });

        api.MapGet("/events/page", (HttpContext http, Guid? eventGuid, bool? isOpen, string? guidFilter, int? resourceId, string? eventCategory,
            DateTime? asOf, int? offset, int? limit, string? resourceIds, string? eventTypeIds, string? category, string? severities,
            string? referenceIds, bool? expandDescendants, bool? uncategorisedOnly, bool? includeSuppressed, bool? includeNullSeverity) =>
        {
            var estate = http.Estate();
            var scope = estate.Scope(resourceIds ?? resourceId?.ToString(), expandDescendants == true);
            var types = Estate.Ids(eventTypeIds);
            var refs = referenceIds?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var bands = severities?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var rows = estate.Events.Where(e =>
                    (eventGuid is null || e.EventGuid == eventGuid)
                    && (isOpen is null || e.IsOpen == isOpen)
                    && (string.IsNullOrEmpty(guidFilter) || e.EventGuid.ToString().Contains(guidFilter, StringComparison.OrdinalIgnoreCase))
                    && (scope is null || scope.Contains(e.ResourceGuid))
                    && (eventCategory is null || e.Category.Is(eventCategory))
                    && (category is null || e.SubCategory.Is(category))
                    && (asOf is null || e.CreatedAtUtc <= asOf)
                    && (types is null || types.Contains(e.EventTypeId))
                    && (refs is null || refs.Any(r => r.Is(e.ReferenceId)))
                    && (bands is null || (e.Severity is null ? includeNullSeverity == true : bands.Any(b => b.Is(e.Severity))))
                    && (uncategorisedOnly != true || string.IsNullOrEmpty(e.SubCategory))
                    && (includeSuppressed == true || e.SuppressedAtUtc is null))
                .OrderByDescending(e => e.CreatedAtUtc).Select(estate.WithResource);
            return EstateApi.Page(rows, offset, limit);
        });

        api.MapGet("/events/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().Events.FirstOrDefault(e => e.EventGuid == guid) is { } e ? EstateApi.Data(http.Estate().WithResource(e)) : Results.NotFound());

        api.MapGet("/events/by-id/{id:int}", (HttpContext http, int id) =>
            http.Estate().Events.FirstOrDefault(e => e.EventId == id) is { } e ? EstateApi.Data(http.Estate().WithResource(e)) : Results.NotFound());

        api.MapPatch("/events/{guid:guid}", (HttpContext http, Guid guid, EventPatchDto patch) =>
        {
            if (http.Estate().Events.FirstOrDefault(e => e.EventGuid == guid) is not { } e) return Results.NotFound();
            e.AcknowledgedAtUtc = patch.AcknowledgedAtUtc ?? e.AcknowledgedAtUtc;
            if (patch.ResolvedAtUtc is not null) (e.ResolvedAtUtc, e.IsOpen) = (patch.ResolvedAtUtc, false);
            if (patch.ClosedAtUtc is not null) (e.ClosedAtUtc, e.IsOpen) = (patch.ClosedAtUtc, false);
            if (patch.SuppressedAtUtc is not null) (e.SuppressedAtUtc, e.SuppressionReason) = (patch.SuppressedAtUtc, patch.SuppressionReason);
            if (patch.ClearSuppression) (e.SuppressedAtUtc, e.SuppressionReason) = (null, null);
            e.LastUpdatedAtUtc = DateTime.UtcNow;
            return EstateApi.Data(true);
        });

        api.MapPost("/events/bulk", (HttpContext http, List<ApiEventDto> rows) => EstateApi.Data(http.Estate().Upsert(rows)));

        api.MapGet("/events/group-counts", (HttpContext http, string? eventCategory, bool? openOnly, string? resourceIds,
            bool? expandDescendants, bool? includeSuppressed) =>
        {
            var estate = http.Estate();
            var scope = estate.Scope(resourceIds, expandDescendants == true);
            return EstateApi.Data(estate.Events.Where(e =>
                    (eventCategory is null || e.Category.Is(eventCategory)) && (openOnly != true || e.IsOpen)
                    && (scope is null || scope.Contains(e.ResourceGuid)) && (includeSuppressed == true || e.SuppressedAtUtc is null))
                .GroupBy(e => (e.SubCategory, e.Severity, e.ReferenceId))
                .Select(g => new ApiEventGroupCountDto
                {
                    Category = g.Key.SubCategory,
                    Severity = g.Key.Severity,
                    OpenCount = g.Count(e => e.IsOpen),
                    ReferenceId = int.TryParse(g.Key.ReferenceId, out var id) ? id : null,
                }).ToList());
        });

        api.MapGet("/events/summary-counts", (HttpContext http, CloudStore store) =>
        {
            var estate = http.Estate();
            var open = estate.Events.Where(e => e.IsOpen && e.SuppressedAtUtc is null)
                .Select(e => (IsAlert: false, e.ResourceGuid, e.Severity, e.Source));
            var firing = estate.Alerts.Where(a => a.IsActive && a.IsEnabled)
                .Select(a => (IsAlert: true, a.ResourceGuid, Severity: (string?)store.Reference("alert-types", "alertTypeId", a.AlertTypeId, "severity"), Source: (string?)"Alert"));
            return EstateApi.Data(open.Concat(firing)
                .GroupBy(x => (x.IsAlert, TypeId: estate.Resource(x.ResourceGuid)?.ResourceTypeId ?? 0, x.Severity, x.Source))
                .Select(g => new ApiEventSummaryCountDto
                {
                    IsAlert = g.Key.IsAlert,
                    ResourceTypeId = g.Key.TypeId,
                    Severity = g.Key.Severity,
                    Source = g.Key.Source,
                    OpenCount = g.Count(),
                }).ToList());
        });

        api.MapGet("/events/problem-rows", (HttpContext http, string? resourceTypeIds, string? source, string? resourceIds,
            bool? expandDescendants, bool? groupByOwnResource, bool? includeSuppressed, Guid? excludeScopeGuid, int? scopeBudget,
            string? severityRankOrder) =>
        {
            var estate = http.Estate();
            var instanceTypes = Estate.Ids(resourceTypeIds) ?? [];
            var scope = estate.Scope(resourceIds, expandDescendants == true);
            // Each open finding is counted against its own resource, or against the nearest
            // monitored instance above it.
            ApiResourceDto? ScopeOf(ApiEventDto e) => estate.Resource(e.ResourceGuid) is not { } own ? null
                : groupByOwnResource == true || instanceTypes.Contains(own.ResourceTypeId) ? own
                : estate.Ancestors(own.ResourceGuid).FirstOrDefault(a => instanceTypes.Contains(a.ResourceTypeId)) ?? own;
            var rows = estate.Events.Where(e => e.IsOpen && (includeSuppressed == true || e.SuppressedAtUtc is null)
                    && (source is null || e.Source.Is(source)) && (scope is null || scope.Contains(e.ResourceGuid)))
                .Select(e => (Event: e, Scope: ScopeOf(e)))
                .Where(x => x.Scope is not null && x.Scope.ResourceGuid != excludeScopeGuid)
                .GroupBy(x => (x.Event.Source, x.Event.ReferenceId, x.Event.EventTypeId, x.Scope!.ResourceGuid, x.Event.Severity))
                .Select(g => new ApiProblemGroupCountDto
                {
                    Source = g.Key.Source ?? "",
                    ReferenceId = int.TryParse(g.Key.ReferenceId, out var id) ? id : null,
                    EventTypeId = g.Key.EventTypeId,
                    ScopeResourceGuid = g.Key.ResourceGuid,
                    ScopeResourceName = g.First().Scope!.Name,
                    Severity = g.Key.Severity ?? "",
                    Count = g.Count(),
                    OldestOccurrenceUtc = g.Min(x => x.Event.CreatedAtUtc),
                    RepresentativeTitle = g.OrderBy(x => x.Event.CreatedAtUtc).First().Event.Title,
                }).ToList();
            var rank = severityRankOrder?.Split(',').ToList() ?? [];
            int Rank(string severity) => rank.FindIndex(r => r.Is(severity)) is var i and >= 0 ? i : rank.Count;
            rows = rows.OrderBy(r => Rank(r.Severity)).ThenByDescending(r => r.Count).ToList();
            // A budget keeps the rows of that many scopes, worst first.
            if (scopeBudget is > 0)
            {
                var kept = rows.Select(r => r.ScopeResourceGuid).Distinct().Take(scopeBudget.Value).ToHashSet();
                var cut = rows.Where(r => kept.Contains(r.ScopeResourceGuid)).ToList();
                return Results.Json(new { data = cut, truncated = cut.Count < rows.Count, total = rows.Count }, EstateStore.Json);
            }
            return EstateApi.Page(rows, 0, null);
        });

        api.MapGet("/advisor/index-space", (HttpContext http, string? checkTypeIds, int metricTypeId) =>
        {
            // Reclaimable space: the latest size metric of each index that an open advisor
            // finding of one of the check types names.
            var estate = http.Estate();
            var checks = (Estate.Ids(checkTypeIds) ?? []).Select(id => id.ToString()).ToHashSet();
            return EstateApi.Data(estate.Events.Where(e => e.IsOpen && e.ReferenceId is not null && checks.Contains(e.ReferenceId))
                .Select(e => e.ResourceGuid).Distinct()
                .Select(g => (Resource: estate.Resource(g), Latest: estate.Metrics.Where(m => m.ResourceGuid == g && m.MetricTypeId == metricTypeId)
                    .MaxBy(m => m.TimestampUtc)))
                .Where(x => x.Resource is not null && x.Latest is not null)
                .Select(x => new ApiIndexReclaimableSpaceDto { ResourceId = x.Resource!.ResourceId, ReservedBytes = (long)x.Latest!.Value })
                .ToList());
        });
    }
}
