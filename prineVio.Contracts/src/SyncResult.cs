namespace prineVio.Contracts;

/// <summary>The cloud's acknowledgement of a store sync upload.</summary>
public class SyncResult
{
    public List<IdAssignmentDto>? ResourceIds { get; set; }
    public string? StoreInstanceId { get; set; }
    public int AttributesDropped { get; set; }
    public int MetricsDropped { get; set; }
    public List<string>? DroppedSamples { get; set; }
}
