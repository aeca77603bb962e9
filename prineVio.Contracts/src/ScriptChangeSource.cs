namespace prineVio.Contracts;

/// <summary>What, besides the cadence, makes a connector script run again.</summary>
public enum ScriptChangeSource
{
    None,
    Realtime,
    ExternalEvent,
    SqlAuditFile,
    Both,
}
