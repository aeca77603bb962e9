namespace prineVio.Contracts;

/// <summary>A work item in short, as lists and search return it (type 7005 is a project).</summary>
public class WorkItemSummaryDto
{
    public Guid WorkItemGuid { get; set; }
    public int WorkItemTypeId { get; set; }
    public string Title { get; set; } = "";
    public string? WorkItemKey { get; set; }
}
