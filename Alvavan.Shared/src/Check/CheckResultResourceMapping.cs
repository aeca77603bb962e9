/*
 * Holds the resource a check result is mapped to and, for a child, its related resource. Both
 * constructors set every property once, and the getters have no setters, so a mapping never
 * changes after it is built.
 */
namespace Alvavan.Shared.Check;

/// <summary>The resource a check result is about, and (for a child) the resource it belongs to.</summary>
public class CheckResultResourceMapping
{
    /// <summary>
    /// For a resource with no related resource: the mapping type and both related values are passed
    /// on as null.
    /// </summary>
    public CheckResultResourceMapping(string resourceName, int resourceTypeId)
        : this(resourceName, resourceTypeId, null, null, null)
    {
    }

    public CheckResultResourceMapping(string resourceName, int resourceTypeId, int? mappingTypeId, string? relatedResourceName, int? relatedResourceTypeId)
    {
        ResourceName = resourceName;
        ResourceTypeId = resourceTypeId;
        MappingTypeId = mappingTypeId;
        RelatedResourceName = relatedResourceName;
        RelatedResourceTypeId = relatedResourceTypeId;
    }

    public string ResourceName { get; }
    public int ResourceTypeId { get; }
    public int? MappingTypeId { get; }
    public string? RelatedResourceName { get; }
    public int? RelatedResourceTypeId { get; }
}
