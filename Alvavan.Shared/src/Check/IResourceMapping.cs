namespace Alvavan.Shared.Check;

/// <summary>A stored resource and the resource it is related to, as the backend knows them.</summary>
public interface IResourceMapping
{
    int ResourceId { get; }
    string ResourceName { get; }
    int ResourceTypeId { get; }
    int? MappingTypeId { get; }
    string? RelatedResourceName { get; }
    int? RelatedResourceTypeId { get; }
}
