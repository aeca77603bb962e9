/*
 * Adds a markdown body and change lines to a work item.
 */
namespace prineVio.Contracts;

public class ApiWorkItemDetailDto
{
    public WorkItemDto Item { get; set; } = new();
    public string? BodyMarkdown { get; set; }
    public List<ChangeLineDto> ChangeLines { get; set; } = new();
}
