namespace prineVio.Contracts;

/// <summary>
/// Type, status and priority are non-nullable ints, so an omitted one arrives as zero.
/// </summary>
public class WorkItemInsertRequest
{
    public int WorkItemTypeId { get; set; }
    public int WorkItemStatusId { get; set; }
    public int WorkItemPriorityId { get; set; }
    public string Title { get; set; } = "";
    public string? BodyMarkdown { get; set; }
}
