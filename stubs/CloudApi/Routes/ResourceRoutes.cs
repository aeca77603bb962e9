// Part of the cloud API stand-in: resources, their attributes and mappings, the tree's reads
// (children, ancestors, descendants, counts, facets) and the activity feed.
using System.Text.Json;
using prineVio.Contracts;

namespace CloudApi;

public static class ResourceRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/resources", (HttpContext http, int? limit, int? offset, Guid? parentGuid, int? typeId, string? typeIds, bool? activeOnly,
            string? name, bool? unparentedOnly, string? search, bool? includeParentName, bool? includeRemoved, int? afterResourceId,
            bool? includeHasChildren) =>
        {
            var estate = http.Estate();
            var types = Estate.Ids(typeIds);
            var rows = estate.Resources.Where(r =>
                    (parentGuid is null || r.ParentResourceGuid == parentGuid)
                    && (typeId is null || r.ResourceTypeId == typeId)
                    && (types is null || types.Contains(r.ResourceTypeId))
                    && (activeOnly != true || r.IsActive)
                    && (includeRemoved == true || r.DeactivatedAtUtc is null)
                    && (name is null || r.Name.Is(name))
                    && (unparentedOnly != true || r.ParentResourceGuid is null)
                    && (string.IsNullOrEmpty(search) || r.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                    && r.ResourceId > (afterResourceId ?? 0))
                .OrderBy(r => r.ResourceId)
                .Select(r => Shape(estate, r, includeParentName == true, includeHasChildren == true));
            return EstateApi.Page(rows, offset, limit);
        });

        api.MapGet("/resources/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().Resource(guid) is { } r ? EstateApi.Data(Shape(http.Estate(), r, true, true)) : Results.NotFound());

        api.MapGet("/resources/{guid:guid}/children", (HttpContext http, Guid guid, int? offset, int? limit, string? typeIds,
            bool? includeRemoved, bool? includeParentName) =>
        {
            var estate = http.Estate();
            if (estate.Resource(guid) is null) return Results.NotFound();
            var types = Estate.Ids(typeIds);
            var rows = estate.Children(guid)
                .Where(r => (types is null || types.Contains(r.ResourceTypeId)) && (includeRemoved == true || r.DeactivatedAtUtc is null))
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .Select(r => Shape(estate, r, includeParentName == true, true));
            return EstateApi.Page(rows, offset, limit);
        });

        api.MapGet("/resources/{guid:guid}/ancestors", (HttpContext http, Guid guid) =>
            http.Estate().Resource(guid) is null ? Results.NotFound() : EstateApi.Data(http.Estate().Ancestors(guid)));

        api.MapPost("/resources/ancestor-paths", (HttpContext http, GuidsRequest body) =>
            EstateApi.Data(body.ResourceGuids.Where(g => http.Estate().Resource(g) is not null).Select(g => new ApiAncestorPathDto
            {
                ResourceGuid = g,
                Ancestors = Enumerable.Reverse(http.Estate().Ancestors(g)).ToList(),
            }).ToList()));

        api.MapPost("/resources/descendants", (HttpContext http, GuidsRequest body) =>
            EstateApi.Data(body.ResourceGuids.SelectMany(g => http.Estate().Descendants(g))
                .DistinctBy(r => r.ResourceId)
                .Select(r => new ApiResourceRefDto { ResourceId = r.ResourceId, ResourceGuid = r.ResourceGuid }).ToList()));

        api.MapGet("/resources/summary-counts", (HttpContext http, string? containableTypeIds) =>
        {
            var estate = http.Estate();
            var containable = Estate.Ids(containableTypeIds);
            var active = estate.Resources.Where(r => r.IsActive).ToList();
            return EstateApi.Data(new ApiResourceSummaryCountsDto
            {
                TotalActive = active.Count,
                // Unallocated: containable resources that sit under no parent.
                Unallocated = active.Count(r => r.ParentResourceGuid is null && (containable is null || containable.Contains(r.ResourceTypeId))),
            });
        });

        api.MapGet("/resources/{guid:guid}/facets", (HttpContext http, Guid guid) =>
        {
            var estate = http.Estate();
            if (estate.Resource(guid) is null) return Results.NotFound();
            var executions = estate.Executions.Where(e => e.ResourceGuid == guid).ToList();
            return EstateApi.Data(new ApiResourceFacetSummaryDto
            {
                AttributeCount = estate.Attributes.Count(a => a.ResourceGuid == guid),
                EventCount = estate.Events.Count(e => e.ResourceGuid == guid),
                MappingCount = estate.Mappings.Count(m => m.ResourceGuid == guid || m.RelatedResourceGuid == guid),
                HasMetrics = estate.Metrics.Any(m => m.ResourceGuid == guid),
                HasLogs = estate.Logs.Any(l => l.ResourceGuid == guid),
                HasExecutions = executions.Count > 0,
                FailedExecutionCount = executions.Count(e => e.Status.Is("Failed")),
            });
        });

        api.MapGet("/resources/issue-counts", (HttpContext http, CloudStore store) =>
        {
            var estate = http.Estate();
            var open = estate.Events.Where(e => e.IsOpen && e.SuppressedAtUtc is null)
                .Select(e => (e.ResourceGuid, IsAlert: false, e.Severity))
                .Concat(estate.Alerts.Where(a => a.IsActive && a.IsEnabled).Select(a => (a.ResourceGuid, IsAlert: true, Severity: (string?)store.Reference("alert-types", "alertTypeId", a.AlertTypeId, "severity"))))
                .ToList();
            var rows = new List<ApiResourceIssueCountDto>();
            foreach (var r in estate.Resources)
            {
                var below = estate.Descendants(r.ResourceGuid).Select(d => d.ResourceGuid).Append(r.ResourceGuid).ToHashSet();
                foreach (var group in open.Where(o => below.Contains(o.ResourceGuid)).GroupBy(o => (o.IsAlert, o.Severity)))
                    rows.Add(new ApiResourceIssueCountDto
                    {
                        ResourceId = r.ResourceId,
                        IsAlert = group.Key.IsAlert,
                        Severity = group.Key.Severity,
                        OwnOpenCount = group.Count(o => o.ResourceGuid == r.ResourceGuid),
                        SubtreeOpenCount = group.Count(),
                    });
            }
            return EstateApi.Data(rows);
        });

        api.MapPost("/resources/bulk", (HttpContext http, List<ApiResourceDto> rows) => EstateApi.Data(http.Estate().Upsert(rows)));

        api.MapGet("/resources/{guid:guid}/attributes", (HttpContext http, Guid guid, int? offset, int? limit) =>
            EstateApi.List(http.Estate().Attributes.Where(a => a.ResourceGuid == guid).OrderBy(a => a.AttributeTypeId), offset, limit));

        api.MapGet("/attributes", (HttpContext http, Guid? resourceGuid, int? attributeTypeId, DateTime? snapshot, int? offset, int? limit) =>
            EstateApi.List(http.Estate().Attributes.Where(a =>
                    (resourceGuid is null || a.ResourceGuid == resourceGuid)
                    && (attributeTypeId is null || a.AttributeTypeId == attributeTypeId)
                    && (snapshot is null || a.LastUpdatedAtUtc is null || a.LastUpdatedAtUtc <= snapshot))
                .OrderBy(a => a.AttributeId), offset, limit));

        api.MapPost("/attributes/bulk", (HttpContext http, List<ApiAttributeDto> rows) => EstateApi.Data(http.Estate().Upsert(rows)));

        api.MapGet("/mappings", (HttpContext http, Guid? resourceGuid, Guid? relatedResourceGuid, int? mappingTypeId, int? offset, int? limit) =>
            EstateApi.List(http.Estate().Mappings.Where(m =>
                    (resourceGuid is null || m.ResourceGuid == resourceGuid)
                    && (relatedResourceGuid is null || m.RelatedResourceGuid == relatedResourceGuid)
                    && (mappingTypeId is null || m.MappingTypeId == mappingTypeId))
                .OrderBy(m => m.MappingId), offset, limit));

        api.MapPost("/mappings/bulk", (HttpContext http, List<ApiMappingDto> rows) =>
        {
            var estate = http.Estate();
            foreach (var row in rows)
            {
                var held = estate.Mappings.FirstOrDefault(m => m.ResourceGuid == row.ResourceGuid
                    && m.RelatedResourceGuid == row.RelatedResourceGuid && m.MappingTypeId == row.MappingTypeId);
                row.MappingId = held?.MappingId ?? (estate.Mappings.Count == 0 ? 1 : estate.Mappings.Max(m => m.MappingId) + 1);
                if (held is not null) estate.Mappings.Remove(held);
                estate.Mappings.Add(row);
            }
            return EstateApi.Data(rows.Count);
        });

        api.MapPost("/activity", (HttpContext http, ActivityEventInsertRequest body) =>
        {
            var activity = http.Estate().Activity;
            activity.Add(new ApiActivityEventDto
            {
                ActivityEventId = activity.Count == 0 ? 1 : activity.Max(a => a.ActivityEventId) + 1,
                EventType = body.EventType,
                EntityType = body.EntityType,
                EntityGuid = body.EntityGuid,
                Title = body.Title,
                CreatedAtUtc = DateTime.UtcNow,
            });
            return EstateApi.Data(true);
        });

        api.MapGet("/activity", (HttpContext http, DateTime? from, DateTime? to, int? take) =>
            EstateApi.List(http.Estate().Activity.Where(a => (from is null || a.CreatedAtUtc >= from) && (to is null || a.CreatedAtUtc <= to))
                .OrderByDescending(a => a.CreatedAtUtc), 0, take));
    }

    /// <summary>The row as the API answers it: with its parent's name and whether it has children when asked.</summary>
    private static ApiResourceDto Shape(Estate estate, ApiResourceDto r, bool parentName, bool hasChildren)
    {
        var copy = JsonSerializer.Deserialize<ApiResourceDto>(JsonSerializer.Serialize(r, EstateStore.Json), EstateStore.Json)!;
        copy.ParentResourceName = parentName && r.ParentResourceGuid is { } p ? estate.Resource(p)?.Name : null;
        copy.HasChildren = hasChildren ? estate.Children(r.ResourceGuid).Any() : null;
        return copy;
    }

    public sealed record GuidsRequest(List<Guid> ResourceGuids);
}
