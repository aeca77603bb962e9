namespace prineVio.Contracts;

/// <summary>
/// A known form of a resource type (e.g. one SQL Server major version), with its lifecycle
/// metadata. It applies to a resource whose attributes hold every value its match clauses name.
/// </summary>
public class ResourceDefaultDto
{
    public string ResourceDefaultName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? LatestVersion { get; set; }
    public DateOnly? SupportEndDate { get; set; }
    public DateOnly? ExtendedSupportEndDate { get; set; }
    public List<ResourceDefaultMatch> MatchClauses { get; set; } = [];
}
