using Alvavan.Shared.Check;

namespace Alvavan.Shared.Estate.Resources.DataTransferObjects;

/// <summary>A resource as the backend stores it, with its id and the resource it is related to.</summary>
public class RelatedResourceDto : IResourceMapping
{
    public int ResourceId { get; set; }
    public string ResourceName { get; set; } = "";
    public int ResourceTypeId { get; set; }
    public int? MappingTypeId { get; set; }
    public string? RelatedResourceName { get; set; }
    public int? RelatedResourceTypeId { get; set; }
}
