namespace prineVio.Core.Models;

/// <summary>
/// Segments a problem array into Entire Problems / Fix Now / Worth Looking.
/// Values match AttentionWedgeSegment so the helper is interchangeable.
/// </summary>
public enum ProblemSegment
{
    /// <summary>
    /// Numeric values must stay equal to AttentionWedgeSegment's, since the helper is used with
    /// either enum.
    /// </summary>
    Everything = 0,
    /// <summary>
    /// FixNow equals 1 here but 3 in ResourceViewStatus, so never cast one to the other.
    /// </summary>
    FixNow = 1,
    WorthWatching = 2,
}
