/*
 * Links a resource to a related one, typed by a category and sub-id pair, with group and primary
 * flags and an optional sort position.
 */
using prineVio.Core.Types;

namespace prineVio.Core.Entities;

public class ResourceMappingEntity : EntityBase
{
    public long ResourceId { get; set; }
    public long RelatedResourceId { get; set; }
    public int MappingTypeCategory { get; set; }
    public int MappingTypeSubId { get; set; }
    public bool IsGroup { get; set; }
    public bool IsPrimary { get; set; }
    public int? SortOrder { get; set; }
    
    public (int Category, int SubId) MappingType => (MappingTypeCategory, MappingTypeSubId);
}
