namespace prineVio.Contracts;

/// <summary>When a change request's values are applied: done already, or in a window.</summary>
public class ChangeScheduleDto
{
    public string Mode { get; set; } = "";
    public DateTime? DoneAtUtc { get; set; }
    public DateTime? WindowStartUtc { get; set; }
    public DateTime? WindowEndUtc { get; set; }
}
