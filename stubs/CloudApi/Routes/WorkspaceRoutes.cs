// Part of the cloud API stand-in: locations, form types, toolkit scripts, executions, work items
// and their change requests, the audit log, SLAs, documents, files, telemetry uploads and the
// notification inbox.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using prineVio.Contracts;

namespace CloudApi;

public static class WorkspaceRoutes
{
    public const int ProjectTypeId = 7005;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/locations", (HttpContext http, int? locationTypeId, string? countryCode) =>
            EstateApi.Data(http.Estate().Locations.Where(l => (locationTypeId is null || l.LocationTypeId == locationTypeId)
                && (countryCode is null || l.CountryCode.Is(countryCode))).ToList()));

        api.MapPost("/locations", (HttpContext http, ApiLocationDto row) =>
        {
            var locations = http.Estate().Locations;
            row.LocationGuid = row.LocationGuid == Guid.Empty ? Guid.NewGuid() : row.LocationGuid;
            row.LocationId = locations.Select(l => l.LocationId + 1).DefaultIfEmpty(1).Max();
            row.CreatedAtUtc = row.UpdatedAtUtc = DateTime.UtcNow;
            locations.Add(row);
            return EstateApi.Data(row.LocationGuid);
        });

        api.MapGet("/forms/system-types", (HttpContext http) => EstateApi.Data(http.Estate().SystemFormTypes));

        api.MapGet("/forms/user-types", (HttpContext http) => EstateApi.Data(http.Estate().UserFormTypes));

        api.MapPost("/forms/user-types/bulk", (HttpContext http, List<ApiUserFormTypeDto> rows) =>
        {
            var forms = http.Estate().UserFormTypes;
            foreach (var row in rows)
            {
                var held = forms.FirstOrDefault(f => (row.FormTypeId != 0 && f.FormTypeId == row.FormTypeId) || f.FormTypeName.Is(row.FormTypeName));
                if (held is not null) forms.Remove(held);
                if (row.FormTypeId == 0) row.FormTypeId = held?.FormTypeId ?? forms.Select(f => f.FormTypeId + 1).DefaultIfEmpty(1).Max();
                forms.Add(row);
            }
            return EstateApi.Data(rows.Count);
        });

        api.MapGet("/toolkit/scripts", (HttpContext http) => EstateApi.Data(http.Estate().ToolkitScripts));

        api.MapGet("/toolkit/scripts/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().ToolkitScripts.FirstOrDefault(s => s.ToolkitScriptGuid == guid) is { } s ? EstateApi.Data(s) : Results.NotFound());

        api.MapPost("/toolkit/scripts/bulk", (HttpContext http, List<ApiToolkitScriptDto> rows) =>
        {
            var scripts = http.Estate().ToolkitScripts;
            foreach (var row in rows)
            {
                if (row.ToolkitScriptGuid == Guid.Empty) row.ToolkitScriptGuid = Guid.NewGuid();
                scripts.RemoveAll(s => s.ToolkitScriptGuid == row.ToolkitScriptGuid);
                scripts.Add(row);
            }
            return EstateApi.Data(rows.Count);
        });

        api.MapDelete("/toolkit/scripts/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().ToolkitScripts.RemoveAll(s => s.ToolkitScriptGuid == guid) > 0 ? EstateApi.Data(true) : Results.NotFound());

        api.MapGet("/executions", (HttpContext http, Guid? resourceGuid, string? executionType, int? skip, int? take) =>
            EstateApi.List(http.Estate().Executions.Where(e => (resourceGuid is null || e.ResourceGuid == resourceGuid)
                && (executionType is null || e.ExecutionType.Is(executionType))).OrderByDescending(e => e.QueuedUtc), skip, take));

        api.MapGet("/executions/page", (HttpContext http, string? executionType, int? skip, int? take, string? resourceIds,
            bool? includeChildren, bool? expandDescendants) =>
            EstateApi.Page(Executions(http, executionType, resourceIds, includeChildren == true || expandDescendants == true)
                .OrderByDescending(e => e.QueuedUtc), skip, take));

        api.MapGet("/executions/status-counts", (HttpContext http, string? executionType, string? resourceIds, bool? expandDescendants) =>
            EstateApi.Data(Executions(http, executionType, resourceIds, expandDescendants == true)
                .GroupBy(e => e.Status).ToDictionary(g => g.Key, g => g.Count())));

        api.MapPost("/work-items", (HttpContext http, WorkItemInsertRequest body) =>
        {
            var items = http.Estate().WorkItems;
            var item = new WorkItem
            {
                WorkItemGuid = Guid.NewGuid(),
                WorkItemTypeId = body.WorkItemTypeId,
                WorkItemKey = "WI-" + (items.Count + 1),
                BodyMarkdown = body.BodyMarkdown,
                Item = new WorkItemDto { Title = body.Title, WorkItemStatusId = body.WorkItemStatusId, WorkItemPriorityId = body.WorkItemPriorityId },
            };
            items.Add(item);
            return EstateApi.Data(item.WorkItemGuid);
        });

        api.MapGet("/work-items/search", (HttpContext http, string? term, int? limit, bool? includeProjects) =>
            EstateApi.Page(http.Estate().WorkItems
                .Where(w => (includeProjects == true || w.WorkItemTypeId != ProjectTypeId)
                    && (string.IsNullOrEmpty(term) || w.Item.Title.Contains(term, StringComparison.OrdinalIgnoreCase) || w.WorkItemKey.Is(term)))
                .Select(w => new WorkItemSummaryDto { WorkItemGuid = w.WorkItemGuid, WorkItemTypeId = w.WorkItemTypeId, Title = w.Item.Title, WorkItemKey = w.WorkItemKey }),
                0, limit));

        api.MapGet("/work-items/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().WorkItems.FirstOrDefault(w => w.WorkItemGuid == guid) is { } w
                ? EstateApi.Data(new ApiWorkItemDetailDto { Item = w.Item, BodyMarkdown = w.BodyMarkdown, ChangeLines = w.Change?.Lines ?? [] })
                : Results.NotFound());

        api.MapPut("/work-items/{guid:guid}", (HttpContext http, Guid guid, WorkItemUpdateRequest body) =>
        {
            if (http.Estate().WorkItems.FirstOrDefault(w => w.WorkItemGuid == guid) is not { } w) return Results.NotFound();
            w.BodyMarkdown = body.BodyMarkdown;
            w.Item = new WorkItemDto
            {
                Title = body.Title, WorkItemStatusId = body.WorkItemStatusId, WorkItemPriorityId = body.WorkItemPriorityId,
                AssignedToUserId = body.AssignedToUserId, EstimatedHours = body.EstimatedHours, StartDate = body.StartDate, DueDate = body.DueDate,
            };
            return EstateApi.Data(true);
        });

        api.MapPut("/work-items/{guid:guid}/change", (HttpContext http, Guid guid, WorkItemChangeRequest body) =>
        {
            if (http.Estate().WorkItems.FirstOrDefault(w => w.WorkItemGuid == guid) is not { } w) return Results.NotFound();
            w.Change = body;
            return EstateApi.Data(true);
        });

        api.MapGet("/audit", (HttpContext http, string? entityType, int? actorUserId, DateTime? from, DateTime? to, int? skip, int? take) =>
        {
            var rows = Audit(http, entityType, from, to);
            return EstateApi.Data(new AuditLogListResponse { Items = rows.Skip(skip ?? 0).Take(take ?? 100).ToList(), Total = rows.Count });
        });

        api.MapGet("/audit/csv", (HttpContext http, string? entityType, int? actorUserId, DateTime? from, DateTime? to) =>
        {
            var csv = new StringBuilder("OccurredAtUtc,Action,EntityType,EntityGuid,Actor,Summary\n");
            foreach (var a in Audit(http, entityType, from, to))
                csv.AppendLine(string.Join(',', new[] { a.OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture), a.Action, a.EntityType, a.EntityGuid?.ToString(), a.ActorName, a.Summary }
                    .Select(v => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"")));
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "audit.csv");
        });

        api.MapGet("/sla/policies", (HttpContext http, int? slaTypeId) =>
            EstateApi.Data(new { items = http.Estate().SlaPolicies.Where(p => slaTypeId is null || (int?)p["slaTypeId"] == slaTypeId).ToList() }));

        api.MapGet("/sla/breaches", (HttpContext http, bool? openOnly, int? slaTypeId, int? skip, int? take) =>
        {
            var rows = http.Estate().SlaBreaches.Where(b => (openOnly != true || b["acknowledgedAtUtc"] is null)
                && (slaTypeId is null || (int?)b["slaTypeId"] == slaTypeId)).ToList();
            return EstateApi.Data(new { items = rows.Skip(skip ?? 0).Take(take ?? 100).ToList(), total = rows.Count });
        });

        api.MapPost("/sla/breaches/{id:long}/acknowledge", (HttpContext http, long id) =>
        {
            if (http.Estate().SlaBreaches.FirstOrDefault(b => (long?)b["slaBreachId"] == id) is not { } breach) return Results.NotFound();
            breach["acknowledgedAtUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            return EstateApi.Data(true);
        });

        api.MapGet("/sla/compliance", (HttpContext http) =>
        {
            var estate = http.Estate();
            return EstateApi.Data(new
            {
                policies = estate.SlaPolicies.Count,
                breaches = estate.SlaBreaches.Count,
                openBreaches = estate.SlaBreaches.Count(b => b["acknowledgedAtUtc"] is null),
            });
        });

        api.MapGet("/documents", (HttpContext http, string? search, int? offset, int? limit) =>
        {
            var rows = http.Estate().Documents.Where(d => string.IsNullOrEmpty(search)
                || ((string?)d["title"])?.Contains(search, StringComparison.OrdinalIgnoreCase) == true).ToList();
            return EstateApi.Data(new { items = rows.Skip(offset ?? 0).Take(limit ?? 50).ToList(), total = rows.Count });
        });

        api.MapGet("/documents/{guid:guid}/versions", (HttpContext http, Guid guid) =>
            EstateApi.Data(http.Estate().DocumentVersions.Where(v => (Guid?)v["documentGuid"] == guid).ToList()));

        api.MapPost("/documents/{guid:guid}/versions", async (HttpContext http, Guid guid) =>
        {
            var estate = http.Estate();
            if (!estate.Documents.Any(d => (Guid?)d["documentGuid"] == guid)) return Results.NotFound();
            var form = await http.Request.ReadFormAsync();
            var file = form.Files["file"];
            var version = new JsonObject
            {
                ["documentGuid"] = guid,
                ["versionNumber"] = estate.DocumentVersions.Count(v => (Guid?)v["documentGuid"] == guid) + 1,
                ["fileName"] = file?.FileName,
                ["contentType"] = file?.ContentType,
                ["sizeBytes"] = file?.Length ?? 0,
                ["fileType"] = form["fileType"].ToString(),
                ["notes"] = form["notes"].ToString(),
                ["uploadedAtUtc"] = DateTime.UtcNow,
            };
            estate.DocumentVersions.Add(version);
            return EstateApi.Data(version);
        });

        api.MapGet("/documents/{guid:guid}/comments", (HttpContext http, Guid guid) =>
            EstateApi.Data(http.Estate().DocumentComments.Where(c => (Guid?)c["documentGuid"] == guid).ToList()));

        api.MapPost("/documents/{guid:guid}/comments", (HttpContext http, Guid guid, JsonObject body) =>
        {
            var estate = http.Estate();
            if (!estate.Documents.Any(d => (Guid?)d["documentGuid"] == guid)) return Results.NotFound();
            var comment = new JsonObject { ["documentGuid"] = guid, ["commentGuid"] = Guid.NewGuid(), ["text"] = (string?)body["text"], ["createdAtUtc"] = DateTime.UtcNow };
            estate.DocumentComments.Add(comment);
            return EstateApi.Data(comment);
        });

        api.MapGet("/files", (HttpContext http, Guid contextGuid) =>
            EstateApi.Data(http.Estate().Files.Where(f => f.ContextGuid == contextGuid).Select(f => f.Row).ToList()));

        api.MapGet("/files/{guid:guid}", (HttpContext http, Guid guid) =>
            http.Estate().Files.FirstOrDefault(f => f.FileGuid == guid) is { } f ? EstateApi.Data(f.Row) : Results.NotFound());

        api.MapGet("/files/{guid:guid}/content", (HttpContext http, Guid guid) =>
            http.Estate().Files.FirstOrDefault(f => f.FileGuid == guid) is { } f ? Results.File(f.Content, f.ContentType, f.FileName) : Results.NotFound());

        api.MapPost("/files", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var file = await Store(http.Estate(), form, Guid.TryParse(form["contextGuid"], out var context) ? context : Guid.Empty);
            if (file is null) return Results.BadRequest();
            file.ParsingStatus = form["parsingStatus"].ToString();
            return EstateApi.Data(file.Row);
        });

        api.MapPost("/telemetry/ingest", async (HttpContext http) =>
        {
            // A telemetry upload is kept as a file of the car it belongs to; its rows are the
            // lines after the header.
            var form = await http.Request.ReadFormAsync();
            var file = await Store(http.Estate(), form, Guid.TryParse(form["carGuid"], out var car) ? car : Guid.Empty);
            if (file is null) return Results.BadRequest();
            var rows = Math.Max(0, Encoding.UTF8.GetString(file.Content).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length - 1);
            file.ParsingStatus = "Parsed";
            return EstateApi.Data(new { fileGuid = file.FileGuid, rowsIngested = rows });
        });

        api.MapGet("/notifications/inbox", (HttpContext http, bool? unreadOnly, int? skip, int? take) =>
            EstateApi.Data(new ApiInboxResponse
            {
                Items = http.Estate().Notifications.Where(n => unreadOnly != true || n.ReadAtUtc is null)
                    .OrderByDescending(n => n.CreatedAtUtc).Skip(skip ?? 0).Take(take ?? 50).ToList(),
            }));

        api.MapPost("/notifications/{guid:guid}/read", (HttpContext http, Guid guid) =>
        {
            if (http.Estate().Notifications.FirstOrDefault(n => n.NotificationGuid == guid) is not { } n) return Results.NotFound();
            n.ReadAtUtc ??= DateTime.UtcNow;
            return EstateApi.Data(true);
        });
    }

    private static IEnumerable<ApiExecutionDto> Executions(HttpContext http, string? executionType, string? resourceIds, bool below)
    {
        var scope = http.Estate().Scope(resourceIds, below);
        return http.Estate().Executions.Where(e => (executionType is null || e.ExecutionType.Is(executionType)) && (scope is null || scope.Contains(e.ResourceGuid)));
    }

    private static List<AuditLogEntryDto> Audit(HttpContext http, string? entityType, DateTime? from, DateTime? to) =>
        http.Estate().Audit.Where(a => (entityType is null || a.EntityType.Is(entityType)) && (from is null || a.OccurredAtUtc >= from)
            && (to is null || a.OccurredAtUtc <= to)).OrderByDescending(a => a.OccurredAtUtc).ToList();

    private static async Task<StoredFile?> Store(Estate estate, IFormCollection form, Guid context)
    {
        if (form.Files["file"] is not { } upload) return null;
        using var content = new MemoryStream();
        await upload.CopyToAsync(content);
        var file = new StoredFile
        {
            FileGuid = Guid.NewGuid(), ContextGuid = context, FileName = upload.FileName, ContentType = upload.ContentType,
            FileType = form["fileType"].ToString(), Notes = form["notes"].ToString(), UploadedAtUtc = DateTime.UtcNow, Content = content.ToArray(),
        };
        estate.Files.Add(file);
        return file;
    }
}
