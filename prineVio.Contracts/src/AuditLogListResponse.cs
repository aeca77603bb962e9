namespace prineVio.Contracts;

/// <summary>One page of the tenant's audit log.</summary>
public class AuditLogListResponse
{
    public List<AuditLogEntryDto> Items { get; set; } = new();
    public int Total { get; set; }
}
