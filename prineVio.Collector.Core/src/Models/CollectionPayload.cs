using System.Text.Json.Serialization;

namespace prineVio.Collector.Core.Models;

public class CollectionPayload
{
    /// <summary>
    /// Fresh per payload unless set; a deserialized value replaces the default.
    /// </summary>
    public string BatchId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Defaults to construction time in UTC, not to when collection actually finished.
    /// </summary>
    public DateTime CollectedAtUtc { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = string.Empty;
    
    // The agent instance id this collection was made under.
    public string? AgentInstanceId { get; set; }

    public List<Resource> Resources { get; set; } = new();
    public List<ResourceAttribute> Attributes { get; set; } = new();
    public List<Metric> Metrics { get; set; } = new();
    public List<Event> Events { get; set; } = new();
    public List<LogEntry> Logs { get; set; } = new();

    /// <summary>
    /// External id -> local resource guid for resources already known on disk. Not serialized.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, Guid> KnownResourceGuids { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    
    // For recovered/orphaned files: target name -> list of script IDs found
    [JsonIgnore]
    public Dictionary<string, List<string>> RecoveredScriptsByTarget { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    
    // Script execution metadata for dashboard diagnostics
    [JsonIgnore]
    public List<ScriptRunRecord> ScriptRuns { get; set; } = new();

    /// <summary>
    /// The scopes collected in this run.
    /// </summary>
    public List<EnumeratedScope> CollectedScopes { get; set; } = new();

    /// <summary>
    /// Per-script list of the resource external ids each script returned in this run.
    /// </summary>
    public List<ScriptCoverage> ScriptCoverages { get; set; } = new();

    /// <summary>
    /// These diagnostic fields are local only; null means not set and they are lost after a
    /// serialize round trip.
    /// </summary>
    [JsonIgnore]
    public string? PermissionGapSummary { get; set; }

    [JsonIgnore]
    public List<string>? PermissionBlockedScriptIds { get; set; }

    [JsonIgnore]
    public List<string>? QuietWindowScriptIds { get; set; }

    [JsonIgnore]
    public string? UncollectedObjectSummary { get; set; }

    [JsonIgnore]
    public List<string>? UncollectedObjectScriptIds { get; set; }

    /// <summary>
    /// Set when the collection run was incomplete. Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool Incomplete { get; set; }
}
