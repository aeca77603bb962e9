/*
 * Fills a collector's report with its counts, uptime and public key, optional lists of log lines,
 * target health and script runs, and its upload backlog.
 */
namespace prineVio.Contracts;

/// <summary>A collector's periodic report (POST /api/collectors/heartbeat).</summary>
public class CollectorHeartbeatDto
{
    public string AgentInstanceId { get; set; } = "";
    public string? Version { get; set; }
    public string? Status { get; set; }
    public DateTime? LastCollectionUtc { get; set; }
    public int ResourceCount { get; set; }
    public int ErrorCount { get; set; }
    public int UptimeMinutes { get; set; }
    public string? PublicKeyPem { get; set; }
    public List<CollectorLogEntryDto>? Logs { get; set; }
    public List<CollectorTargetHealthDto>? Targets { get; set; }
    /// <summary>
    /// Nullable, so an unreported backlog is told apart from zero, unlike the int counts above,
    /// which default to zero.
    /// </summary>
    public int? PendingUploadRows { get; set; }
    public DateTime? OldestPendingUtc { get; set; }
    public List<CollectorScriptRunDto>? ScriptRuns { get; set; }
}
