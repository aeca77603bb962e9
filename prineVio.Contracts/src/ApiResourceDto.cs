/*
 * Carries one resource: its int id and GUID, name, type, optional default id, parent link,
 * description, active state and timestamps.
 */
namespace prineVio.Contracts;

public class ApiResourceDto
{
    public int ResourceId { get; set; }
    public Guid ResourceGuid { get; set; }
    public string Name { get; set; } = "";
    public int ResourceTypeId { get; set; }
    public string? ResourceTypeName { get; set; }
    public int? ResourceDefaultId { get; set; }
    public Guid? ParentResourceGuid { get; set; }
    public string? ParentResourceName { get; set; }
    public bool DetachParent { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Nullable, so a null means the value was not given, as opposed to false.
    /// </summary>
    public bool? HasChildren { get; set; }
    public bool IsActive { get; set; }
    public DateTime? DeactivatedAtUtc { get; set; }
    public DateTime? LastUpdatedAtUtc { get; set; }
    /// <summary>
    /// Unlike the other timestamps it is not nullable, so when never set it holds
    /// DateTime.MinValue.
    /// </summary>
    public DateTime CachedAtUtc { get; set; }
}
