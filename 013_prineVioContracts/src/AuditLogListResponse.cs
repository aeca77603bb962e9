namespace prineVio.Contracts;

/// <summary>A page of audit log entries, as the API returns it.</summary>
public class AuditLogListResponse { }
