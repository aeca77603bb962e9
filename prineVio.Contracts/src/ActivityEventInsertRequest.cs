/*
 * Request body that records an activity event; its strings default to empty rather than null.
 */
namespace prineVio.Contracts;

public class ActivityEventInsertRequest
{
    public string EventType { get; set; } = "";
    public string EntityType { get; set; } = "";
    public Guid? EntityGuid { get; set; }
    public string Title { get; set; } = "";
}
