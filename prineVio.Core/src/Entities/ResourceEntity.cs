/*
 * Holds one monitored resource whose type is stored as a category and sub-id pair; its type name
 * and its database or cloud classification come from methods called on that pair.
 */
using prineVio.Core.Types;

namespace prineVio.Core.Entities;

public class ResourceEntity : EntityBase
{
    public string ResourceName { get; set; } = string.Empty;

    public int ResourceTypeCategory { get; set; }
    public int ResourceTypeSubId { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public int Status { get; set; }

    public string? ConnectionString { get; set; }

    public DateTime? LastSeenAt { get; set; }

    public bool IsMonitored { get; set; } = true;

    public string? Description { get; set; }
    public string? Location { get; set; }
    public string? ExternalId { get; set; }
    
    /// <summary>
    /// Pairs the two stored type columns so the type methods below can be called on a single value.
    /// </summary>
    public (int Category, int SubId) ResourceType => (ResourceTypeCategory, ResourceTypeSubId);

    public string ResourceTypeName => ResourceType.GetName();
    
    public bool IsDatabase => ResourceType.IsDatabase();
    
    public bool IsCloud => ResourceType.IsCloud();
}
