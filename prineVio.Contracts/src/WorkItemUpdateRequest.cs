namespace prineVio.Contracts;

/// <summary>
/// Has no WorkItemTypeId, unlike WorkItemInsertRequest; assignee, hours and dates are nullable.
/// </summary>
public class WorkItemUpdateRequest
{
    public string Title { get; set; } = "";
    public string? BodyMarkdown { get; set; }
    public int WorkItemStatusId { get; set; }
    public int WorkItemPriorityId { get; set; }
    public int? AssignedToUserId { get; set; }
    public decimal? EstimatedHours { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? DueDate { get; set; }
}
