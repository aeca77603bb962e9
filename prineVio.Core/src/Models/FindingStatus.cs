namespace prineVio.Core.Models;

/// <summary>Rollup hero status for the finding panel.</summary>
public enum FindingStatus
{
    /// <summary>
    /// Ordered from least to most severe.
    /// </summary>
    Healthy,
    WorthWatching,
    FixNow,
    Ok = Healthy,
}
