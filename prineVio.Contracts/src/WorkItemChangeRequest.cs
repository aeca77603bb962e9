namespace prineVio.Contracts;

public class WorkItemChangeRequest
{
    /// <summary>
    /// Lines starts empty, and Schedule, Silencing and Outcome may each be null.
    /// </summary>
    public List<ChangeLineDto> Lines { get; set; } = new();
    public ChangeScheduleDto? Schedule { get; set; }
    public AlertSilencingDto? Silencing { get; set; }
    public OutcomeDto? Outcome { get; set; }
}
