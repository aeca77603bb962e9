using Alvavan.Shared.Estate.Resources.DataTransferObjects;

namespace Alvavan.Shared.Cache;

/// <summary>
/// The program's copy of the backend's reference data: the resources it has stored (with their ids)
/// and the kinds of relation between them. The program fills it from the backend; lookups give null
/// for what it does not hold.
/// </summary>
public class StoreCache
{
    private readonly List<RelatedResourceDto>? _resourceMappings;
    private readonly List<MappingType> _mappingTypes;

    public StoreCache(IEnumerable<RelatedResourceDto>? resourceMappings, IEnumerable<MappingType>? mappingTypes)
    {
        _resourceMappings = resourceMappings?.ToList();
        _mappingTypes = mappingTypes?.ToList() ?? new List<MappingType>();
    }

    public List<RelatedResourceDto>? TryGetResourceMappings() => _resourceMappings;

    /// <summary>The relation kind of that name, ignoring case, or null.</summary>
    public MappingType? TryGetMappingType(string name) =>
        _mappingTypes.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
}
