namespace prineVio.Contracts;

/// <summary>
/// A known form of a resource type (e.g. one SQL Server major version), from
/// /api/reference/resource-defaults. It applies to a resource whose attributes hold every value
/// its match clauses name.
/// </summary>
public class ResourceDefaultDto
{
    public int? ResourceDefaultId { get; set; }
    public string ResourceDefaultName { get; set; } = "";
    public string? DisplayName { get; set; }
    public List<ResourceDefaultMatch> MatchClauses { get; set; } = [];
}
