/*
 * Number of open events for one resource type, severity and source, split by the IsAlert flag.
 */
namespace prineVio.Contracts;

public class ApiEventSummaryCountDto
{
    public bool IsAlert { get; set; }
    public int OpenCount { get; set; }
    public int ResourceTypeId { get; set; }
    public string? Severity { get; set; }
    public string? Source { get; set; }
}
