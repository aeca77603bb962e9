namespace prineVio.Collector.Core.Change;

/// <summary>
/// Order-of-service hint for one targeted refresh request. Lower values are handled sooner.
/// </summary>
public enum RefreshPriority
{
    /// <summary>Highest priority.</summary>
    Critical = 0,
    /// <summary>
    /// The gaps between values leave room to add levels later without renumbering; only the
    /// relative order matters.
    /// </summary>
    Normal = 50,
    Low = 100
}
