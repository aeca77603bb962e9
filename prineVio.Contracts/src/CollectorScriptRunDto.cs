namespace prineVio.Contracts;

/// <summary>How one connector script run went on one target, sent with a heartbeat.</summary>
public class CollectorScriptRunDto
{
    public string TargetName { get; set; } = "";
    public string ScriptId { get; set; } = "";
    public int ScriptTypeId { get; set; }
    public bool Failed { get; set; }
    public bool PermissionDenied { get; set; }
    public bool TimedOut { get; set; }
    public bool Deferred { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime CompletedUtc { get; set; }
    public int? RowCount { get; set; }
    public int AttributeCount { get; set; }
    public string? ErrorMessage { get; set; }
}
