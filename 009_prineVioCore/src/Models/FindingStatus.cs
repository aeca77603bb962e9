namespace prineVio.Core.Models;

/// <summary>Rollup hero status for the finding panel; see issue #191.</summary>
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
