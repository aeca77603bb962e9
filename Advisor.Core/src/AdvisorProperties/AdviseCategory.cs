namespace Advisor.Core.AdvisorProperties;

/// <summary>
/// The category HeaderCellValue for my Advisor Checks
/// </summary>
public enum AdviseCategory : byte
{
    /// <summary>
    /// Backed by a byte, so the enum holds at most 256 categories.
    /// </summary>
    PERFORMANCE,
    SECURITY,
    STABILITY,
    DATAINTEGRITY,
    HOUSEKEEPING,
    INCIDENT
}
