namespace prineVio.Contracts;

/// <summary>What a connection test shows about a database server.</summary>
public class ServerConnectionInfoDto
{
    public string? Engine { get; set; }
    public string? Version { get; set; }
    public string? Label { get; set; }
    public string? ServerName { get; set; }
    public double LatencyMs { get; set; }
}
