/*
 * Counts a resource's open issues, its own and its subtree's, with an alert flag and severity.
 */
namespace prineVio.Contracts;

public class ApiResourceIssueCountDto
{
    public int ResourceId { get; set; }
    public bool IsAlert { get; set; }
    public string? Severity { get; set; }
    public int OwnOpenCount { get; set; }
    public int SubtreeOpenCount { get; set; }
}
