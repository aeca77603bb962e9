namespace prineVio.Core.Models;

/// <summary>
/// Notification severity for transient banners. Drives badge colour on
/// the bell panel; PromotedToWall lifts Error and Warning to a persistent
/// page banner regardless of dismissal state.
/// </summary>
public enum NotificationType
{
    /// <summary>
    /// Members are ordered by rising severity; Warning and Error are the two lifted to the
    /// persistent banner.
    /// </summary>
    Info,
    Success,
    Warning,
    Error
}
