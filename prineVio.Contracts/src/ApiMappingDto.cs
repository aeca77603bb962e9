/*
 * A link from one resource to another of a given mapping type, with group, primary and active
 * flags, an impact weight and how and when it was discovered.
 */
namespace prineVio.Contracts;

public class ApiMappingDto
{
    public int MappingId { get; set; }
    public Guid ResourceGuid { get; set; }
    public Guid RelatedResourceGuid { get; set; }
    public int MappingTypeId { get; set; }
    public bool IsGroup { get; set; }
    public bool IsPrimary { get; set; }
    public double ImpactWeight { get; set; }
    public bool IsActive { get; set; }
    public string? DiscoveryMethod { get; set; }
    public DateTime DiscoveredAtUtc { get; set; }
}
