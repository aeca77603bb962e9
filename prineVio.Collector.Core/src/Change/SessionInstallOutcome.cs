namespace prineVio.Collector.Core.Change;

/// <summary>
/// Outcome of an XE session install attempt.
/// </summary>
public enum SessionInstallOutcome
{
    /// <summary>The requested session is already present in its current form.</summary>
    AlreadyCurrent,

    /// <summary>
    /// The session was created or altered by this attempt and succeeded.
    /// </summary>
    Installed,

    /// <summary>
    /// The login lacks the permission to create or alter the event session, so the install cannot succeed.
    /// </summary>
    NotPossible,

    /// <summary>
    /// A session of the same name exists that this collector did not author and will not alter or start.
    /// </summary>
    Held,

    /// <summary>
    /// Install was attempted and did not succeed; unlike NotPossible, a later cycle may retry it.
    /// </summary>
    Failed
}
