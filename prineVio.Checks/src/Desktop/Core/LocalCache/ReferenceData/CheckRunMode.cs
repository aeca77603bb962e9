namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// Defines when a check type is eligible to run.
/// </summary>
public enum CheckRunMode
{
    /// <summary>
    /// Executed by an engine agent.
    /// </summary>
    Default,

    /// <summary>
    /// Executed by the backend's system processor.
    /// </summary>
    Connector,

    /// <summary>
    /// Runs in all check sessions.
    /// </summary>
    Automatic,

    /// <summary>
    /// Runs only when manually requested.
    /// </summary>
    Manual,

    /// <summary>
    /// Runs only during a trigger batch marker check.
    /// </summary>
    TriggeredByMarker,
}
