namespace prineVio.Contracts;

/// <summary>What a collector tells the cloud when it registers (POST /api/collectors/register).</summary>
public class CollectorRegistrationDto
{
    public string AgentInstanceId { get; set; } = "";
    public string? MachineName { get; set; }
    public string? OsDescription { get; set; }
    public string? Version { get; set; }
    /// <summary>"windows" or "linux".</summary>
    public string? Platform { get; set; }
    public int TargetCount { get; set; }
    public DateTime? LastCollectionUtc { get; set; }
}
