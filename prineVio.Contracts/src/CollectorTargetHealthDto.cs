namespace prineVio.Contracts;

/// <summary>How a collector's last cycle went on one target, sent with a heartbeat.</summary>
public class CollectorTargetHealthDto
{
    public string TargetName { get; set; } = "";
    public bool Healthy { get; set; }
    public string? ErrorMessage { get; set; }
}
