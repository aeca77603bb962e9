namespace prineVio.Collector.Core.Change;

/// <summary>
/// What an attempt to install the server audit did — and, crucially, <b>why not</b>.
/// <para>
/// Every non-success here means "no SQL Audit stream", but the outcomes must not share a handling branch:
/// a <b>transient</b> failure must stay retryable (<see cref="Failed"/>), while a login that can never manage
/// SQL Audit must not be retried every cycle forever (<see cref="NotPossible"/>).
/// </para>
/// </summary>
public enum AuditInstallOutcome
{
    /// <summary>
    /// The required server-scope actions are already covered. Nothing was installed, and that is success —
    /// but it is NOT an install and must never be labelled as one.
    /// </summary>
    AlreadyCovered,

    /// <summary>The audit is already present in its current form.</summary>
    AlreadyCurrent,

    /// <summary>The audit was created and succeeded.</summary>
    Installed,

    /// <summary>This login lacks the permission to manage SQL Audit at all, so install was not ATTEMPTED.</summary>
    NotPossible,

    /// <summary>
    /// Install was attempted and DID NOT succeed. A later cycle may still install correctly.
    /// </summary>
    Failed
}
