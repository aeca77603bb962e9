/*
 * Desired blocking state of a server, with its enforcement status, the last error and the update
 * time.
 */
namespace prineVio.Contracts;

public class ApiGuardEnforcementDto
{
    public Guid ResourceGuid { get; set; }
    public string? ServerName { get; set; }
    public bool DesiredBlocking { get; set; }
    public string Status { get; set; } = "";
    public string? LastError { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
