// Part of the cloud API stand-in: the tenants' estates in memory (resources, attributes,
// mappings, events, metrics, logs, alerts and the other areas the web services read), seeded
// from estate.json. What is posted is stored; the routes filter, page and count what is held.
// Seeded times are shifted so that the seed's "seedTimeUtc" is the moment the stand-in starts.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using prineVio.Contracts;

namespace CloudApi;

public sealed class EstateStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, Estate> _estates = new(StringComparer.OrdinalIgnoreCase);

    public EstateStore(string seedPath)
    {
        if (!File.Exists(seedPath)) return;
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        if (DateTime.TryParse((string?)seed["seedTimeUtc"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var seedTime))
            ShiftTimes(seed, DateTime.UtcNow - seedTime);
        var estate = seed.Deserialize<Estate>(Json)!;
        estate.Number();
        _estates[(string)seed["tenantGuid"]!] = estate;
    }

    /// <summary>Held by each call while it reads or changes an estate.</summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>Whether the tenant is one this stand-in holds an estate for.</summary>
    public bool Knows(string tenant) => _estates.ContainsKey(tenant);

    public Estate For(string tenant)
    {
        if (!_estates.TryGetValue(tenant, out var estate))
            _estates[tenant] = estate = new Estate();
        return estate;
    }

    private static void ShiftTimes(JsonNode node, TimeSpan by)
    {
        if (node is JsonObject obj)
        {
            foreach (var (key, value) in obj.ToList())
            {
                if (value is JsonValue v && v.TryGetValue<string>(out var text) && text.EndsWith('Z')
                    && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var when))
                    obj[key] = (when + by).ToString("O", CultureInfo.InvariantCulture);
                else if (value is not null) ShiftTimes(value, by);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array) if (item is not null) ShiftTimes(item, by);
        }
    }
}

/// <summary>One tenant's estate. Rows use the API's own shapes; areas that the clients pass
/// through unread are kept as plain JSON.</summary>
public sealed class Estate
{
    public List<ApiResourceDto> Resources { get; set; } = [];
    public List<ApiAttributeDto> Attributes { get; set; } = [];
    public List<ApiMappingDto> Mappings { get; set; } = [];
    public List<ApiEventDto> Events { get; set; } = [];
    public List<ApiMetricDto> Metrics { get; set; } = [];
    public List<ApiLogDto> Logs { get; set; } = [];
    public List<ApiAlertDto> Alerts { get; set; } = [];
    public List<AlertOverrideRequestDto> AlertOverrides { get; set; } = [];
    public List<ApiCheckOverrideDto> CheckOverrides { get; set; } = [];
    public List<ApiUserCheckTypeDto> UserCheckTypes { get; set; } = [];
    public List<ApiCheckLastRunDto> CheckRuns { get; set; } = [];
    public JsonObject? IndexNamingPolicy { get; set; }
    public List<JsonObject> DataTypeAuditCandidates { get; set; } = [];
    public List<ApiGuardConnectionDto> GuardConnections { get; set; } = [];
    public List<ApiGuardPolicyDto> GuardPolicies { get; set; } = [];
    public List<ApiGuardEnforcementDto> GuardEnforcement { get; set; } = [];
    public List<ApiLocationDto> Locations { get; set; } = [];
    public List<JsonObject> SystemFormTypes { get; set; } = [];
    public List<ApiUserFormTypeDto> UserFormTypes { get; set; } = [];
    public List<ApiToolkitScriptDto> ToolkitScripts { get; set; } = [];
    public List<ApiExecutionDto> Executions { get; set; } = [];
    public List<WorkItem> WorkItems { get; set; } = [];
    public List<AuditLogEntryDto> Audit { get; set; } = [];
    public List<ApiActivityEventDto> Activity { get; set; } = [];
    public List<JsonObject> SlaPolicies { get; set; } = [];
    public List<JsonObject> SlaBreaches { get; set; } = [];
    public List<JsonObject> Documents { get; set; } = [];
    public List<JsonObject> DocumentVersions { get; set; } = [];
    public List<JsonObject> DocumentComments { get; set; } = [];
    public List<StoredFile> Files { get; set; } = [];
    public List<ApiNotificationDto> Notifications { get; set; } = [];

    /// <summary>Gives seeded rows the ids the seed left out.</summary>
    public void Number()
    {
        foreach (var r in Resources.Where(r => r.ResourceId == 0)) r.ResourceId = NextResourceId();
        foreach (var e in Events.Where(e => e.EventId == 0)) e.EventId = Events.Max(x => x.EventId) + 1;
        foreach (var a in Attributes.Where(a => a.AttributeId == 0)) a.AttributeId = Attributes.Max(x => x.AttributeId) + 1;
        foreach (var m in Mappings.Where(m => m.MappingId == 0)) m.MappingId = Mappings.Max(x => x.MappingId) + 1;
        foreach (var a in Activity.Where(a => a.ActivityEventId == 0)) a.ActivityEventId = Activity.Max(x => x.ActivityEventId) + 1;
    }

    public int NextResourceId() => Resources.Count == 0 ? 1 : Resources.Max(r => r.ResourceId) + 1;

    /// <summary>Stores resources by guid: a held one takes the row's values, a new one gets the next id.</summary>
    public int Upsert(List<ApiResourceDto> rows)
    {
        foreach (var row in rows)
        {
            if (Resource(row.ResourceGuid) is { } held)
            {
                held.Name = row.Name;
                held.ResourceTypeId = row.ResourceTypeId;
                held.ResourceTypeName = row.ResourceTypeName ?? held.ResourceTypeName;
                held.ResourceDefaultId = row.ResourceDefaultId ?? held.ResourceDefaultId;
                held.Description = row.Description ?? held.Description;
                if (row.DetachParent) held.ParentResourceGuid = null;
                else if (row.ParentResourceGuid is not null) held.ParentResourceGuid = row.ParentResourceGuid;
                held.IsActive = row.IsActive;
                held.LastUpdatedAtUtc = DateTime.UtcNow;
            }
            else
            {
                row.ResourceId = NextResourceId();
                row.DetachParent = false;
                row.LastUpdatedAtUtc = DateTime.UtcNow;
                row.CachedAtUtc = DateTime.UtcNow;
                Resources.Add(row);
            }
        }
        return rows.Count;
    }

    /// <summary>One value per resource and attribute type: a new value replaces the held one.</summary>
    public int Upsert(List<ApiAttributeDto> rows)
    {
        foreach (var row in rows)
        {
            var held = Attributes.FirstOrDefault(a => a.ResourceGuid == row.ResourceGuid && a.AttributeTypeId == row.AttributeTypeId);
            row.AttributeId = held?.AttributeId ?? (Attributes.Count == 0 ? 1 : Attributes.Max(a => a.AttributeId) + 1);
            row.LastUpdatedAtUtc = DateTime.UtcNow;
            if (held is not null) Attributes.Remove(held);
            Attributes.Add(row);
        }
        return rows.Count;
    }

    /// <summary>A sample is keyed by resource, type and time: posting it again replaces it.</summary>
    public int Upsert(List<ApiMetricDto> rows)
    {
        Metrics.RemoveAll(m => rows.Any(r => r.ResourceGuid == m.ResourceGuid && r.MetricTypeId == m.MetricTypeId && r.TimestampUtc == m.TimestampUtc));
        Metrics.AddRange(rows);
        return rows.Count;
    }

    /// <summary>Events by guid: a held one is replaced and keeps its id.</summary>
    public int Upsert(List<ApiEventDto> rows)
    {
        foreach (var row in rows)
        {
            var held = Events.FirstOrDefault(e => e.EventGuid == row.EventGuid);
            row.EventId = held?.EventId ?? (Events.Count == 0 ? 1 : Events.Max(e => e.EventId) + 1);
            if (row.CreatedAtUtc == default) row.CreatedAtUtc = DateTime.UtcNow;
            row.LastUpdatedAtUtc = DateTime.UtcNow;
            if (held is not null) Events.Remove(held);
            Events.Add(row);
        }
        return rows.Count;
    }

    public ApiResourceDto? Resource(Guid guid) => Resources.FirstOrDefault(r => r.ResourceGuid == guid);

    public ApiResourceDto? Resource(int id) => Resources.FirstOrDefault(r => r.ResourceId == id);

    public IEnumerable<ApiResourceDto> Children(Guid parent) => Resources.Where(r => r.ParentResourceGuid == parent);

    /// <summary>The resource's ancestors, nearest parent first (a cycle ends the walk).</summary>
    public List<ApiResourceDto> Ancestors(Guid guid)
    {
        var chain = new List<ApiResourceDto>();
        var seen = new HashSet<Guid> { guid };
        var parent = Resource(guid)?.ParentResourceGuid;
        while (parent is { } p && seen.Add(p) && Resource(p) is { } row)
        {
            chain.Add(row);
            parent = row.ParentResourceGuid;
        }
        return chain;
    }

    /// <summary>Every resource below the given one.</summary>
    public List<ApiResourceDto> Descendants(Guid guid)
    {
        var found = new List<ApiResourceDto>();
        var seen = new HashSet<Guid> { guid };
        var frontier = new Queue<Guid>([guid]);
        while (frontier.Count > 0)
            foreach (var child in Children(frontier.Dequeue()).Where(c => seen.Add(c.ResourceGuid)))
            {
                found.Add(child);
                frontier.Enqueue(child.ResourceGuid);
            }
        return found;
    }

    /// <summary>The guids a resource-id scope covers ("1,2"), with everything below them when asked; null for no scope.</summary>
    public HashSet<Guid>? Scope(string? resourceIds, bool expandDescendants)
    {
        var ids = Ids(resourceIds);
        if (ids is null) return null;
        var scope = new HashSet<Guid>();
        foreach (var row in ids.Select(Resource).OfType<ApiResourceDto>())
        {
            scope.Add(row.ResourceGuid);
            if (expandDescendants) scope.UnionWith(Descendants(row.ResourceGuid).Select(d => d.ResourceGuid));
        }
        return scope;
    }

    public static List<int>? Ids(string? csv) =>
        string.IsNullOrWhiteSpace(csv) ? null
            : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();

    /// <summary>The event row with its resource's id and names filled in from the estate.</summary>
    public ApiEventDto WithResource(ApiEventDto e)
    {
        if (Resource(e.ResourceGuid) is { } r)
        {
            e.ResourceId = r.ResourceId;
            e.ResourceName = r.Name;
            e.ParentResourceName = r.ParentResourceGuid is { } p ? Resource(p)?.Name : null;
        }
        return e;
    }
}

/// <summary>A work item with its change request.</summary>
public sealed class WorkItem
{
    public Guid WorkItemGuid { get; set; }
    public int WorkItemTypeId { get; set; }
    public string? WorkItemKey { get; set; }
    public string? BodyMarkdown { get; set; }
    public WorkItemDto Item { get; set; } = new();
    public WorkItemChangeRequest? Change { get; set; }
}

/// <summary>An uploaded file: its listing row and content.</summary>
public sealed class StoredFile
{
    public Guid FileGuid { get; set; }
    public Guid ContextGuid { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string? FileType { get; set; }
    public string? Notes { get; set; }
    public string? ParsingStatus { get; set; }
    public DateTime UploadedAtUtc { get; set; }
    public byte[] Content { get; set; } = [];

    public object Row => new { FileGuid, ContextGuid, FileName, ContentType, FileType, Notes, ParsingStatus, UploadedAtUtc, SizeBytes = Content.Length };
}
