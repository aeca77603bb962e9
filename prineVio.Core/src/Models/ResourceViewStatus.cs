namespace prineVio.Core.Models;

/// <summary>
/// A ResourceView's health-posture badge (renamed —
/// semantics unchanged, was formerly <c>ObjectViewStatus</c>).
///
/// Semantic gap (verdict 5): every count query (object_count, audit_entry_count,
/// issues_count, fixes_count) filters by <c>WHERE datetimecreated &gt; :since</c>. An
/// object with collectors that haven't fired in 24h but has historical evidence
/// reads as "Healthy" until the collectors break. Time-window staleness join is
/// a separate follow-up issue.
/// </summary>
public enum ResourceViewStatus
{
    /// <summary>Zero collectors attached. Action: "Add collector".</summary>
    NotCollected = 0,

    /// <summary>Collectors exist, issues count == 0. Action: "View".</summary>
    Healthy = 1,

    /// <summary>Issues fired only at Warning or Info severity. Action: "Investigate".</summary>
    WorthWatching = 2,

    /// <summary>At least one Critical issue. Action: "Investigate".</summary>
    FixNow = 3,
}
