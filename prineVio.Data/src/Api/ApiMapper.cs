using System.Text.Json;
using prineVio.Contracts;
using prineVio.Core.Enums;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

public class ApiMapper
{
    private readonly ReferenceDataCache _refCache;

    public ApiMapper(ReferenceDataCache refCache)
    {
        _refCache = refCache;
    }

    public Resource MapResource(ApiResourceDto dto)
    {
        // The DTO's own type name wins; the cache is consulted only when the name is null or
        // empty. This name also drives the enum mapping below.
        var typeName = string.IsNullOrEmpty(dto.ResourceTypeName)
            ? _refCache.GetResourceTypeOTelName(dto.ResourceTypeId)
            : dto.ResourceTypeName;

        // 03-db-design F-09 — resolve the resource-type ref row once and pull
        // every catalogue-driven UI flag + tree grouping out of its
        // metadata. Empty when the cache is cold or the type id is unknown.
        var refRow = string.IsNullOrEmpty(typeName) ? null : _refCache.GetResourceTypeByName(typeName);
        return new Resource
        {
            Id = dto.ResourceGuid.ToString(),
            ResourceId = dto.ResourceId,
            ResourceGuid = dto.ResourceGuid,
            Name = dto.Name,
            Type = MapOTelToResourceType(typeName),
            Status = ResourceStatus.Online,
            ResourceTypeId = dto.ResourceTypeId,
            ResourceTypeOTelName = typeName,
            ResourceDefaultId = dto.ResourceDefaultId,
            TypeDisplayName = _refCache.GetResourceTypeName(dto.ResourceTypeId),

            // F-09 — UI flags sourced from ref.resourceTypes.metadata. showInTree
            // defaults to true so a type with no explicit setting still surfaces.
            ShowsInTree = refRow?.GetBool("showInTree", true) ?? true,
            TreeGroup = refRow?.TreeGroup,
            TreeGroupOrder = refRow?.TreeGroupOrder,

            // F-14 — nest under its parent instead of flat-rooting.
            ParentResourceGuid = dto.ParentResourceGuid,
            ParentResourceName = dto.ParentResourceName,
            Description = dto.Description,
            HasChildrenHint = dto.HasChildren,
            IsActive = dto.IsActive,
            DeactivatedAtUtc = dto.DeactivatedAtUtc,
            LastUpdatedAt = dto.LastUpdatedAtUtc,
            CreatedAt = dto.CachedAtUtc
        };
    }

    public ResourceAttributeValue MapAttribute(ApiAttributeDto dto)
    {
        return new ResourceAttributeValue
        {
            AttributeId = dto.AttributeId,
            AttributeTypeId = dto.AttributeTypeId,
            AttributeTypeName = _refCache.GetAttributeTypeName(dto.AttributeTypeId),
            AttributeTypeOTelName = _refCache.GetAttributeTypeOTelName(dto.AttributeTypeId),
            DisplayValue = dto.CoalesceDisplayValue(),
            LastUpdatedAtUtc = dto.LastUpdatedAtUtc ?? default,
            Tags = dto.Tags,
            Source = dto.Source,
            IsDefault = dto.IsDefault ?? false,
            IsReadOnly = dto.IsReadOnly ?? false,
            IsComputed = dto.IsComputed ?? false
        };
    }

    // B-01 — the server projects the canonical severity vocabulary
    // (10-cross-cutting.md §2); normalise for defence in depth. resourceName
    // may come off the row (joined GetEvents) or from a batched accountResources
    // correlation map (resource-scoped list).
    public ResourceEvent MapEvent(ApiEventDto dto, string? resourceName = null)
    {
        return new ResourceEvent
        {
            EventId = dto.EventId,
            EventGuid = dto.EventGuid,
            ResourceGuid = dto.ResourceGuid,
            ResourceId = dto.ResourceId ?? 0,
            ResourceName = resourceName ?? dto.ResourceName ?? "",
            ParentResourceName = dto.ParentResourceName,
            EventTypeId = dto.EventTypeId,
            EventTypeName = _refCache.GetEventTypeName(dto.EventTypeId),
            Source = dto.Source,
            Severity = Contracts.SeverityLevels.Normalise(dto.Severity) ?? "Unknown",
            Title = dto.Title,
            Details = dto.Details,
            Category = dto.Category,
            SubCategory = dto.SubCategory,
            ReferenceId = dto.ReferenceId,
            IsOpen = dto.IsOpen,
            CreatedAtUtc = dto.CreatedAtUtc,
            LastUpdatedAtUtc = dto.LastUpdatedAtUtc,
            LastConfirmedAtUtc = dto.LastConfirmedAtUtc,
            AcknowledgedAtUtc = dto.AcknowledgedAtUtc,
            ResolvedAtUtc = dto.ResolvedAtUtc,
            ClosedAtUtc = dto.ClosedAtUtc,
            SuppressedAtUtc = dto.SuppressedAtUtc,
            SuppressionReason = dto.SuppressionReason,
            // remediation contract (document 37 §5 D1) — the UI decides
            // presence here from the same details payload the drawer renders,
            // so the Actions column and the drawer always agree with no extra
            // API call. true only when payload.script is a non-empty string.
            Remediable = HasRemediation(dto.Details)
        };
    }

    // remediation contract (document 37 §2.1) — cheap presence probe over the
    // event details the drawer already renders. No script reading, compilation,
    // or parameter checking here (document 37 §5 D2): that is the server.
    private static bool HasRemediation(string? details)
    {
        if (string.IsNullOrEmpty(details)) return false;
        try
        {
            using var doc = JsonDocument.Parse(details);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("script", out var s)
                && s.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(s.GetString());
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public List<Resource> MapResources(IEnumerable<ApiResourceDto> dtos) =>
        dtos.Select(MapResource).ToList();

    public List<ResourceAttributeValue> MapAttributes(IEnumerable<ApiAttributeDto> dtos) =>
        dtos.Select(MapAttribute).ToList();

    public List<ResourceEvent> MapEvents(IEnumerable<ApiEventDto> dtos, string? resourceName = null) =>
        dtos.Select(d => MapEvent(d, resourceName)).ToList();

    // F-16 — relationship mapper for the Relationships panel (document 03).
    public ResourceMapping MapMapping(ApiMappingDto dto)
    {
        return new ResourceMapping
        {
            MappingId = dto.MappingId,
            ResourceGuid = dto.ResourceGuid,
            RelatedResourceGuid = dto.RelatedResourceGuid,
            MappingTypeId = dto.MappingTypeId,
            MappingTypeName = _refCache.GetMappingTypeName(dto.MappingTypeId),
            IsGroup = dto.IsGroup,
            IsPrimary = dto.IsPrimary,
            ImpactWeight = dto.ImpactWeight
        };
    }

    // Map OTel resource type name to the client ResourceType enum which now mirrors the catalogue
    private static ResourceType MapOTelToResourceType(string? otelName) => otelName switch
    {
        "db.mssql" => ResourceType.AzureSqlServer,
        "db.mssql.database" => ResourceType.AzureSqlDatabase,
        "db.postgres" => ResourceType.AzurePostgresFlex,
        "db.mysql" => ResourceType.AzureMySqlFlex,

        "cloud.azure.vm" => ResourceType.AzureVirtualMachines,
        "cloud.azure.webapp" => ResourceType.AzureAppService,
        "cloud.azure.sql_server" => ResourceType.AzureSqlServer,
        "cloud.azure.sql_database" => ResourceType.AzureSqlDatabase,
        "cloud.azure.storage" => ResourceType.AzureStorage,
        "cloud.azure.keyvault" => ResourceType.AzureKeyVault,
        "cloud.azure.appinsights" => ResourceType.AzureAppInsights,
        "cloud.azure.cosmosdb" => ResourceType.AzureCosmosDb,
        "cloud.azure.postgres" => ResourceType.AzurePostgresFlex,
        "cloud.azure.mysql" => ResourceType.AzureMySqlFlex,
        "cloud.azure.vnet" => ResourceType.AzureVirtualNetwork,
        "cloud.azure.lb" => ResourceType.AzureLoadBalancer,

        // Tenant root and resource group resolve via the catalogue-backed
        // GetResourceTypeOTelName and map to these names.
        "cloud.azure" => ResourceType.AzureTenant,
        "cloud.azure.resource_group" => ResourceType.AzureResourceGroup,

        // Anything not covered by the catalogue: map to unknown explicitly
        // rather than guessing.
        _ => ResourceType.Unknown
    };
}
