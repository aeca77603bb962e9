namespace prineVio.Contracts;

/// <summary>The cloud's answer to a registration: accepted or not, and a newer release if there is one.</summary>
public class CollectorRegistrationResponse
{
    public bool Accepted { get; set; }
    public string? Message { get; set; }
    public bool UpdateAvailable { get; set; }
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    /// <summary>SHA-256 (hex) of the file at <see cref="DownloadUrl"/>; an update without it is refused.</summary>
    public string? Checksum { get; set; }
}
