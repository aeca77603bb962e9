namespace prineVio.Contracts;

/// <summary>One recorded activity event (what <see cref="ActivityEventInsertRequest"/> posted), with when it was recorded.</summary>
public class ApiActivityEventDto
{
    public long ActivityEventId { get; set; }
    public string EventType { get; set; } = "";
    public string EntityType { get; set; } = "";
    public Guid? EntityGuid { get; set; }
    public string Title { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
}
