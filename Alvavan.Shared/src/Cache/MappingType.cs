namespace Alvavan.Shared.Cache;

/// <summary>A kind of relation between two stored resources (e.g. "child", "configuration").</summary>
public class MappingType
{
    public int MappingTypeId { get; set; }
    public string Name { get; set; } = "";
}
