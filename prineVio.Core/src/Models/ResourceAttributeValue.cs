using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>v2 attribute value: typed columns + DisplayValue.</summary>
public class ResourceAttributeValue
{
    public int AttributeId { get; set; }
    public int AttributeTypeId { get; set; }
    [StringLength(300)] public string AttributeTypeName { get; set; } = "";
    [StringLength(300)] public string AttributeTypeOTelName { get; set; } = "";
    /// <summary>MPS-552: tag key/value pairs of the value. Null
    /// when the value carries none.</summary>
    public Dictionary<string, string>? Tags { get; set; }
    /// <summary>
    /// Kept beside the typed value so display does not have to pick among typed columns.
    /// </summary>
    [StringLength(4000)] public string DisplayValue { get; set; } = "";
    [StringLength(100)] public string? Source { get; set; }
    public DateTime LastUpdatedAtUtc { get; set; }

    // MPS-432: these three flags are resolved and disclosed by the store,
    // not set by a client.
    public bool IsDefault { get; set; }
    /// <summary>
    /// Read back from the store; a client asks for these through the nullable flags on
    /// AttributeCreateRequest.
    /// </summary>
    public bool IsReadOnly { get; set; }
    public bool IsComputed { get; set; }
}
