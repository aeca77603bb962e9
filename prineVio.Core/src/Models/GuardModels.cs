namespace prineVio.Core.Models;

/// <summary>
/// View enum for <c>WatchProtectGuardRuleResponse.RuleAction</c> — kept here so UI
/// consumers don't have to parse strings. Server keeps the canonical enum in
/// WatchProtect's internal model.
/// </summary>
public enum GuardRuleAction
{
    /// <summary>Positive signal — confirmed legitimate.</summary>
    Allow,
    /// <summary>Hard veto — write refused, event raised.</summary>
    Block,
    /// <summary>Soft flag — write succeeds, event raised.</summary>
    Watch
}

/// <summary>
/// Legacy three-state category view. The backing DB column
/// (<c>watchprotectguard_allow_block_watch_id</c>) still filters/sorts rules but is no
/// longer shown to operators as the primary action axis.
/// </summary>
public enum GuardCategory
{
    /// <summary>
    /// Uncategorised comes first, so it is the default value when a category is never set.
    /// </summary>
    Uncategorised,
    Allowed,
    Blocked,
    Watched
}

/// <summary>
/// The guard's threat posture: how audit-only vs. blocking it is, server-wide or
/// deployment-wide. Surfaced as a badge on the guard pages and as a switch in Admin.
/// </summary>
public enum GuardPolicyMode
{
    /// <summary>
    /// AlertOnly comes first, so a default-initialised posture is audit-only, not blocking.
    /// </summary>
    AlertOnly,
    BlockAndAlert
}
