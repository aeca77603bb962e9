/*
 * One execution queued for a resource: its type, status, definition id and optional row count or
 * error. Only QueuedUtc is required; the start and completion times are nullable.
 */
namespace prineVio.Contracts;

public class ApiExecutionDto
{
    public Guid ResourceGuid { get; set; }
    public string ExecutionType { get; set; } = "";
    public string Status { get; set; } = "";
    public int DefinitionId { get; set; }
    public DateTime QueuedUtc { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public int? RowCount { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CustomAttributesJson { get; set; }
}
