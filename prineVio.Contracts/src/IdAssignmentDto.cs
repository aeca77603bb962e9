namespace prineVio.Contracts;

/// <summary>A permanent id the cloud assigned to an uploaded resource.</summary>
public class IdAssignmentDto
{
    public string ExternalId { get; set; } = "";
    public Guid ResourceGuid { get; set; }
}
