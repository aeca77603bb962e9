using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// One row per Location under a tenant. Promoted out of the EAV
/// <c>resource</c> chain so co-located facts (<c>LocationGuid</c>,
/// coordinates, country/region) can be indexed and addressed directly.
/// <c>LocationTypeId</c> REFERENCEs <c>MappingTypes</c>; the id space is the
/// same one Resources' <c>MappingTypeId</c> column already points into.
/// </summary>
public sealed class Location
{
    public int LocationId { get; init; }
    public int TenantId { get; init; }
    public Guid LocationGuid { get; init; }
    public int LocationTypeId { get; init; }

    [StringLength(200)] public string LocationName { get; init; } = "";
    [StringLength(50)] public string? ShortName { get; init; }
    /// <summary>
    /// Two characters at most, matching the length of a two-letter country code.
    /// </summary>
    [StringLength(2)] public string? CountryCode { get; init; }
    [StringLength(10)] public string? RegionCode { get; init; }
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Both coordinates are optional and may be absent on their own; nothing here checks their
    /// ranges.
    /// </summary>
    public decimal? Latitude { get; init; }
    public decimal? Longitude { get; init; }
    [StringLength(2000)] public string? Description { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }

    /// <summary>
    /// Hydrated attributes for the location-type's attribute schema,
    /// keyed by <c>AttributeTypeId</c>. Empty by default.
    /// </summary>
    public IReadOnlyDictionary<int, object?> Attributes { get; init; }
        = new Dictionary<int, object?>();

    /// <summary>
    /// True when this location belongs to a real tenant; false for
    /// system-tenant defaults. UI surfaces this to decide
    /// edit-vs-read-only.
    /// </summary>
    public bool IsUserOwned => TenantId != 0;
}

/// <summary>
/// Inbound shape for creating a location. Name and LocationTypeId
/// are required; everything else optional.
/// </summary>
public sealed class LocationCreateRequest
{
    /// <summary>
    /// Required by contract, but the empty default means a request that omits it still binds.
    /// Length is checked only when annotation validation runs.
    /// </summary>
    [StringLength(200)]
    public string LocationName { get; set; } = "";

    /// <summary>
    /// Left unset it stays 0, which is not a real type id here.
    /// </summary>
    public int LocationTypeId { get; set; }

    [StringLength(50)]
    public string? ShortName { get; set; }

    [StringLength(2)]
    public string? CountryCode { get; set; }

    [StringLength(10)]
    public string? RegionCode { get; set; }

    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }

    [StringLength(2000)]
    public string? Description { get; set; }

    /// <summary>
    /// <c>AttributeTypeId → value</c>. Values are stored in the
    /// typed-value column dictated by each attribute type's
    /// <c>ValueTypeId</c>.
    /// </summary>
    public Dictionary<int, object?>? Attributes { get; set; }
}
