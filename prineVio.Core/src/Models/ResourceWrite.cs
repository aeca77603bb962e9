/*
 * Holds the request shapes for creating a resource, an attribute value, a mapping and an event,
 * plus the read shape of a mapping. Every write names its target resource by guid and never by
 * database id. Types are given as integer ids.
 */
using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

// --- V2 Write API request models ---

public class ResourceCreateRequest
{
    [StringLength(500)] public string Name { get; set; } = "";
    /// <summary>
    /// A request built without setting this carries a fresh random guid rather than Guid.Empty, so
    /// two such requests never share one.
    /// </summary>
    public Guid ResourceGuid { get; set; } = Guid.NewGuid();
    public int ResourceTypeId { get; set; }
    public Guid? ParentResourceGuid { get; set; }
    public int? ResourceDefaultId { get; set; }
}

public class AttributeCreateRequest
{
    public Guid ResourceGuid { get; set; }
    public int AttributeTypeId { get; set; }
    /// <summary>
    /// There is one nullable slot per value type, matching the typed columns behind
    /// ResourceAttributeValue. Null means that slot is not supplied.
    /// </summary>
    [StringLength(4000)] public string? ValueString { get; set; }
    public int? ValueInt { get; set; }
    public long? ValueLong { get; set; }
    public decimal? ValueDecimal { get; set; }
    public bool? ValueBit { get; set; }
    public DateTime? ValueDateTimeUtc { get; set; }
    [StringLength(100)] public string? Source { get; set; }
    /// <summary>MPS-432: type flags. null = "leave it to the store".</summary>
    public bool? IsDefault { get; set; }
    /// <summary>
    /// These are nullable here, while ResourceAttributeValue returns the store's resolved values as
    /// plain bools.
    /// </summary>
    public bool? IsReadOnly { get; set; }
    public bool? IsComputed { get; set; }
}

public class ResourceMapping
{
    public int MappingId { get; set; }
    public Guid ResourceGuid { get; set; }
    [StringLength(500)] public string ResourceName { get; set; } = "";
    public Guid RelatedResourceGuid { get; set; }
    [StringLength(500)] public string RelatedResourceName { get; set; } = "";
    public int MappingTypeId { get; set; }
    [StringLength(200)] public string MappingTypeName { get; set; } = "";
    public bool IsGroup { get; set; }
    public bool IsPrimary { get; set; }
    public double ImpactWeight { get; set; }
}

public class MappingCreateRequest
{
    public Guid ResourceGuid { get; set; }
    public Guid RelatedResourceGuid { get; set; }
    public int MappingTypeId { get; set; }
    [StringLength(100)] public string? DiscoveryMethod { get; set; }
}

public class EventCreateRequest
{
    public Guid ResourceGuid { get; set; }
    public int EventTypeId { get; set; }
    [StringLength(500)] public string? Title { get; set; }
    [MaxLength(50)] public string? Severity { get; set; }
    [MaxLength(50)] public string? Category { get; set; }
    /// <summary>
    /// The cap matches the 4000-character limit on ResourceEvent.Details.
    /// </summary>
    [MaxLength(4000)] public string? DetailsJson { get; set; }
    public bool IsOpen { get; set; }
    [MaxLength(500)] public string? Source { get; set; }
}
