namespace prineVio.Collector.Core.Change;

/// <summary>
/// Maps a row read from <c>sys.fn_get_audit_file</c> + <c>sys.dm_audit_actions</c> to a
/// <see cref="NormalisedChangeSignal"/>.
/// </summary>
/// <remarks>
/// The mapping keys on <c>containing_group_name</c> only, never <c>action_id</c>, whose short
/// codes are shared across unrelated action classes; the group is what makes the value
/// unambiguous.
/// </remarks>
public static class SqlAuditSignalMapper
{
    public static NormalisedChangeSignal? FromAuditRow(
        DateTime eventTimeUtc,
        string? containingGroupName,
        IReadOnlySet<string> subscribedActionGroups,
        string? databaseName,
        string? schemaName,
        string? objectName,
        string? serverPrincipalName,
        int? sessionId,
        string? applicationName,
        string? statement,
        string fileName,
        long offset,
        SqlTextPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(subscribedActionGroups, nameof(subscribedActionGroups));
        // No group (a LEFT JOIN miss) or one this audit's specification did not subscribe to.
        if (string.IsNullOrEmpty(containingGroupName)) return null;
        // The set's own comparer decides case sensitivity. Nothing here normalises the group name.
        if (!subscribedActionGroups.Contains(containingGroupName)) return null;

        return new NormalisedChangeSignal
        {
            TimestampUtc = DateTime.SpecifyKind(eventTimeUtc, DateTimeKind.Utc),
            Source = ChangeSourceKind.SqlAudit,
            SourceEventName = containingGroupName,
            Action = ChangeAction.Occurred,
            DatabaseName = databaseName,
            SchemaName = schemaName,
            ObjectName = objectName,
            ServerPrincipalName = serverPrincipalName,
            SessionId = sessionId,
            ClientAppName = applicationName,
            SqlText = ChangeSignalNormaliser.ApplySqlTextPolicy(statement, policy),
            CheckpointFileName = fileName,
            CheckpointOffset = offset,
        };
    }
}
