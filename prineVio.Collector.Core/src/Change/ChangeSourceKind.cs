namespace prineVio.Collector.Core.Change;

/// <summary>
/// Which telemetry mechanism produced an event.
/// </summary>
public enum ChangeSourceKind
{
    /// <summary>
    /// Three extended-event sources plus SQL Audit, which has its own install outcome.
    /// </summary>
    XeOwned,
    XeSystemHealth,
    XeAlwaysOnHealth,
    SqlAudit
}
