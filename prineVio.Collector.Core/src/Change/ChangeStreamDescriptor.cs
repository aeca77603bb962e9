using System.Diagnostics.CodeAnalysis;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// The <see cref="ChangeStreamSupervisor"/>'s own, shape-neutral answer to "what is running?".
///
/// Before the SQL Audit reader existed this was simply <c>IReadOnlyList&lt;string&gt;</c> of
/// session names, which silently assumed every running stream is an Extended Events session.
/// A <c>file_target</c> readback is fenced by an exclusive capped-file handle, so the first
/// file-target shape was always going to be a SQL Audit — <c>sys.server_audits</c>,
/// universal across editions, proven against SQL Server 2025 Express and Azure SQL Database
/// where the XE DMVs do not even exist — and the supervisor had to be able to name it without
/// faking membership in a registry designed for sessions.
/// </summary>
public sealed record ChangeStreamDescriptor(
    ScriptChangeSource Source,
    string Name,
    string? AuditFilePath = null,
    IReadOnlySet<string>? SubscribedActionGroups = null)
{
    /// <summary>
    /// Session streams carry no file path or action groups. Those stay null and are meaningful only
    /// for audit streams.
    /// </summary>
    public static ChangeStreamDescriptor ForSession(ScriptChangeSource source, string sessionName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);
        return new(source, sessionName);
    }

    /// <summary>
    /// The source is always SqlAuditFile here. An audit descriptor requires a name, a file path and
    /// at least one action group.
    /// </summary>
    public static ChangeStreamDescriptor ForAudit(
        string auditName, string auditFilePath, IReadOnlySet<string> subscribedActionGroups)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(auditName);
        ArgumentException.ThrowIfNullOrWhiteSpace(auditFilePath);
        ArgumentNullException.ThrowIfNull(subscribedActionGroups);

        // A stream subscribed to nothing is not a stream. Passing every action through
        // instead would inherit exactly the noise defect this step exists to stop — the
        // caller builds this from what enabled_state=ON already covers.
        if (subscribedActionGroups.Count == 0)
            throw new ArgumentException(
                "A SQL Audit stream with no subscribed action groups would read cleanly and route nothing.",
                nameof(subscribedActionGroups));

        // The caller's set is stored as passed, so later changes to it show through this record.
        return new(ScriptChangeSource.SqlAuditFile, auditName, auditFilePath, subscribedActionGroups);
    }
}
