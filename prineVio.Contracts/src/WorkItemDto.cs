namespace prineVio.Contracts;

public class WorkItemDto
{
    /// <summary>
    /// Assignee, hours and both dates are nullable, but status and priority are not.
    /// </summary>
    public int WorkItemStatusId { get; set; }
    public string Title { get; set; } = "";
    public int WorkItemPriorityId { get; set; }
    public int? AssignedToUserId { get; set; }
    public decimal? EstimatedHours { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? DueDate { get; set; }
}
