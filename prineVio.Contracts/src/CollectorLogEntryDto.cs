namespace prineVio.Contracts;

/// <summary>One of the collector's own log lines, sent with a heartbeat.</summary>
public class CollectorLogEntryDto
{
    public DateTime TimestampUtc { get; set; }
    public string Level { get; set; } = "";
    public string Category { get; set; } = "";
    public string? Message { get; set; }
    public string? Exception { get; set; }
}
