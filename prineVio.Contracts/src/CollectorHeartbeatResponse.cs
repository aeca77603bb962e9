namespace prineVio.Contracts;

/// <summary>The cloud's answer to a heartbeat: an action ("stop"), whether the collector's public
/// key is the pinned one, and the log level an operator set.</summary>
public class CollectorHeartbeatResponse
{
    public string? Action { get; set; }
    public bool? KeyAccepted { get; set; }
    public string? LogLevel { get; set; }
}
