namespace prineVio.Contracts;

/// <summary>One audit-log row: who did what to which entity, and when.</summary>
public class AuditLogEntryDto
{
    public long AuditLogId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string Action { get; set; } = "";
    public string? EntityType { get; set; }
    public Guid? EntityGuid { get; set; }
    public string? ActorName { get; set; }
    public string? Summary { get; set; }
}
