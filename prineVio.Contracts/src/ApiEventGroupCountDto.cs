/*
 * Number of open events for one category and severity, with an optional numeric reference id.
 */
namespace prineVio.Contracts;

public class ApiEventGroupCountDto
{
    public string? Category { get; set; }
    public string? Severity { get; set; }
    public int OpenCount { get; set; }
    public int? ReferenceId { get; set; }
}
