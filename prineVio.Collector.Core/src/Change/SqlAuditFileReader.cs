using System.Data;
using System.Globalization;
using Alvavan.Shared.Logging;
using prineVio.Database;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// Reads <c>sys.fn_get_audit_file</c> from a <c>*.sqlaudit</c> file target.
/// </summary>
public sealed class SqlAuditFileReader : IChangeSourceReader
{
    /// <summary>
    /// The server gives up on the query after this many seconds. A slow read fails and is not left
    /// running.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;
    /// <summary>
    /// This is the cap on rows in one read. When a read reaches it, the checkpoint is held back to
    /// the last complete position.
    /// </summary>
    private const int MaxRowsPerRead = 5000;

    /// <summary>
    /// This is the directory that holds the audit files. A trailing backslash is trimmed before the
    /// file pattern is added.
    /// </summary>
    private readonly string _auditPath;
    private readonly string _auditName;
    /// <summary>
    /// Only records whose resolved containing group is in this set become signals.
    /// </summary>
    private readonly IReadOnlySet<string> _subscribedActionGroups;
    private readonly SqlTextPolicy _sqlTextPolicy;
    private readonly IAfLogger<SqlAuditFileReader> _logger;

    /// <param name="subscribedActionGroups">
    /// The action-group names (<c>containing_group_name</c>) this audit's
    /// specification actually subscribes to. A record whose resolved group is in this set supplies
    /// a signal; one the source-collection step registered but whose specification does not use is
    /// recorded in full by the file target yet refused here.
    /// </param>
    public SqlAuditFileReader(
        string auditPath,
        string auditName,
        IReadOnlySet<string> subscribedActionGroups,
        IAfLogger<SqlAuditFileReader> logger,
        SqlTextPolicy sqlTextPolicy = SqlTextPolicy.None)
    {
        // Both strings end up in the file pattern and in SourceKey, so blank values are refused
        // here and not at read time.
        ArgumentException.ThrowIfNullOrWhiteSpace(auditPath, nameof(auditPath));
        ArgumentException.ThrowIfNullOrWhiteSpace(auditName, nameof(auditName));
        ArgumentNullException.ThrowIfNull(subscribedActionGroups, nameof(subscribedActionGroups));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        _auditPath = auditPath;
        _auditName = auditName;
        _subscribedActionGroups = subscribedActionGroups;
        _sqlTextPolicy = sqlTextPolicy;
        _logger = logger;
    }

    /// <summary>
    /// The prefix keeps audit keys apart from "xe:" session keys that use the same name.
    /// </summary>
    public string SourceKey => "audit:" + _auditName;

    /// <summary>
    /// Reads at most <see cref="MaxRowsPerRead"/> records at or after the checkpoint. A read that
    /// hits the cap is exactly the case where a partial read must not be mistaken for a full one
    /// and jump the checkpoint to the highest position seen.
    /// </summary>
    private const string SqlWithoutStatement = """
        SELECT TOP (@max)
               f.event_time, f.action_id, f.class_type, a.containing_group_name,
               f.database_name, f.schema_name, f.object_name,
               f.server_principal_name, f.session_id, f.application_name,
               f.file_name, f.audit_file_offset
        FROM   sys.fn_get_audit_file(@path, @initFile, @initOffset) AS f
        LEFT JOIN (SELECT DISTINCT class_type, class_type_desc FROM sys.dm_audit_class_type_map) AS m
               ON m.class_type = f.class_type COLLATE DATABASE_DEFAULT
        LEFT JOIN sys.dm_audit_actions AS a
               ON a.action_id COLLATE DATABASE_DEFAULT = f.action_id COLLATE DATABASE_DEFAULT
              AND a.class_desc COLLATE DATABASE_DEFAULT = m.class_type_desc COLLATE DATABASE_DEFAULT
        ORDER BY f.file_name, f.audit_file_offset
        """;

    // Only selected when the SQL text policy keeps statement text at all; the default policy
    // does not read it.
    private const string SqlWithStatement = """
        SELECT TOP (@max)
               f.event_time, f.action_id, f.class_type, a.containing_group_name,
               f.database_name, f.schema_name, f.object_name,
               f.server_principal_name, f.session_id, f.application_name,
               f.statement,
               f.file_name, f.audit_file_offset
        FROM   sys.fn_get_audit_file(@path, @initFile, @initOffset) AS f
        LEFT JOIN (SELECT DISTINCT class_type, class_type_desc FROM sys.dm_audit_class_type_map) AS m
               ON m.class_type = f.class_type COLLATE DATABASE_DEFAULT
        LEFT JOIN sys.dm_audit_actions AS a
               ON a.action_id COLLATE DATABASE_DEFAULT = f.action_id COLLATE DATABASE_DEFAULT
              AND a.class_desc COLLATE DATABASE_DEFAULT = m.class_type_desc COLLATE DATABASE_DEFAULT
        ORDER BY f.file_name, f.audit_file_offset
        """;

    public async Task<ChangeReadResult> ReadAsync(
        string connectionString,
        ChangeCheckpoint from,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString, nameof(connectionString));
        ArgumentNullException.ThrowIfNull(from, nameof(from));

        // Audit files are named <auditName>_...sqlaudit
        var path = _auditPath.TrimEnd('\\') + "\\" + _auditName + "*.sqlaudit";

        // Any policy other than None needs the statement column, so the wider query is chosen only
        // then.
        var collectStatement = _sqlTextPolicy != SqlTextPolicy.None;
        var sql = collectStatement ? SqlWithStatement : SqlWithoutStatement;

        try
        {
            // Each read opens its own connection and disposes it. No connection state carries over
            // between reads.
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("mssql", connectionString, ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = CommandTimeoutSeconds;
            AddParam(cmd, "@max", MaxRowsPerRead);
            AddParam(cmd, "@path", path);
            // When FileName and Offset are null, the read starts from the oldest retained file in
            // the set.
            AddParam(cmd, "@initFile", from.FileName ?? (object)DBNull.Value);
            AddParam(cmd, "@initOffset", from.Offset ?? (object?)DBNull.Value);

            var signals = new List<NormalisedChangeSignal>();
            // If no rows come back, the checkpoint passed in is returned unchanged, so an empty
            // read never moves backwards.
            var checkpoint = from;
            var skippedUnresolved = 0;
            var skippedUnsubscribed = 0;
            var rows = 0;

            // How far a read has gone along is {FileName, Offset}, not the last row returned:
            // records sharing an offset each occupy a row, so a cap in the middle of one
            // position would skip the records after it.
            ChangeCheckpoint? lastCompletedPosition = null;
            string? currentFile = null;
            long? currentOffset = null;

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var ordEventTime     = reader.GetOrdinal("event_time");
            var ordActionId      = reader.GetOrdinal("action_id");
            var ordClassType     = reader.GetOrdinal("class_type");
            var ordGroup         = reader.GetOrdinal("containing_group_name");
            var ordDatabaseName  = reader.GetOrdinal("database_name");
            var ordSchemaName    = reader.GetOrdinal("schema_name");
            var ordObjectName    = reader.GetOrdinal("object_name");
            var ordServerPrincipal = reader.GetOrdinal("server_principal_name");
            var ordSessionId     = reader.GetOrdinal("session_id");
            var ordApplicationName = reader.GetOrdinal("application_name");
            var ordFileName      = reader.GetOrdinal("file_name");
            var ordOffset        = reader.GetOrdinal("audit_file_offset");
            // -1 marks the statement column as absent. It is only read when collectStatement is
            // true.
            var ordStatement     = collectStatement ? reader.GetOrdinal("statement") : -1;

            while (await reader.ReadAsync(ct))
            {
                var fileName = reader.GetString(ordFileName);
                var offset = reader.GetInt64(ordOffset);
                rows++;

                // A position ends only when a row with a different offset or file arrives. The
                // file name is compared without regard to case. For example, rows at
                // (A,100),(A,100),(A,200) make (A,100) complete when the third row is read.
                if (currentOffset is not null &&
                    (offset != currentOffset.Value ||
                     !string.Equals(fileName, currentFile, StringComparison.OrdinalIgnoreCase)))
                    lastCompletedPosition = new ChangeCheckpoint(currentFile, currentOffset.Value);
                currentFile = fileName;
                currentOffset = offset;

                // Mapping runs after the position bookkeeping. A refused row still counts as read
                // and still advances the checkpoint.
                var eventTime = reader.GetDateTime(ordEventTime);
                // action_id and class_type are trimmed because the server may pad these short
                // codes with spaces. The trimmed values are used only in log messages.
                var actionId = reader.GetString(ordActionId).Trim();
                var classType = reader.IsDBNull(ordClassType) ? null : reader.GetString(ordClassType).Trim();
                var containingGroup = GetNullableString(reader, ordGroup);

                var signal = SqlAuditSignalMapper.FromAuditRow(
                    eventTime, containingGroup, _subscribedActionGroups,
                    GetNullableString(reader, ordDatabaseName),
                    GetNullableString(reader, ordSchemaName),
                    GetNullableString(reader, ordObjectName),
                    GetNullableString(reader, ordServerPrincipal),
                    GetNullableInt32(reader, ordSessionId),
                    GetNullableString(reader, ordApplicationName),
                    collectStatement ? GetNullableString(reader, ordStatement) : null,
                    fileName, offset, _sqlTextPolicy);
                if (signal is null)
                {
                    // Either the action/class has no resolvable containing group, or it does but
                    // this audit's specification does not subscribe to that group. The two are
                    // counted apart.
                    if (string.IsNullOrEmpty(containingGroup))
                    {
                        skippedUnresolved++;
                        _logger.LogTrace(
                            "Change feed audit '{Audit}': action_id '{ActionId}' / class_type '{ClassType}' has no resolvable containing group in sys.dm_audit_actions.",
                            _auditName, actionId, classType);
                    }
                    else
                    {
                        skippedUnsubscribed++;
                        _logger.LogTrace(
                            "Change feed audit '{Audit}': action_id '{ActionId}' / class_type '{ClassType}' resolved to '{Group}', which this audit's specification does not subscribe to.",
                            _auditName, actionId, classType, containingGroup);
                    }
                }
                else
                {
                    signals.Add(signal);
                }
                // Every row moves the checkpoint, including skipped ones. If the read stops short
                // of the cap, the last row's position is used as it stands.
                checkpoint = new ChangeCheckpoint(fileName, offset);
            }

            // The position the caller may safely resume after, not simply the last row returned.
            if (rows >= MaxRowsPerRead && lastCompletedPosition is not null)
            {
                // If the last completed position already equals the checkpoint, nothing needs to
                // change. Otherwise the checkpoint is pulled back, and the incomplete tail is read
                // again on the next call.
                if (!lastCompletedPosition.Equals(checkpoint))
                {
                    _logger.LogDebug(
                        "Change feed audit '{Audit}': read hit the {Max}-row cap mid-position; resuming from the last position confirmed complete ({File} @ {Offset}) so nothing after it is skipped.",
                        _auditName, MaxRowsPerRead, lastCompletedPosition.FileName, lastCompletedPosition.Offset);
                    checkpoint = lastCompletedPosition;
                }
            }
            else if (rows >= MaxRowsPerRead && lastCompletedPosition is null)
            {
                // When every capped row shares one position, the checkpoint stays at that
                // position.
                _logger.LogWarning(
                    "Change feed audit '{Audit}': {Max} records shared one position, more than one read can return, so some are skipped. Scheduled reconciliation repairs the gap.",
                    _auditName, MaxRowsPerRead);
            }

            if (skippedUnresolved > 0)
                _logger.LogDebug(
                    "Change feed audit '{Audit}': skipped {Skipped} record(s) whose action_id/class_type has no resolvable containing group in sys.dm_audit_actions.",
                    _auditName, skippedUnresolved);

            if (skippedUnsubscribed > 0)
                _logger.LogDebug(
                    "Change feed audit '{Audit}': skipped {Skipped} record(s) resolved to a group this audit's specification does not subscribe to.",
                    _auditName, skippedUnsubscribed);

            return new ChangeReadResult(signals, checkpoint, CheckpointInvalidated: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the other filters, so its message is never tested as
            // a permission or checkpoint failure.
            throw;
        }
        catch (Exception ex) when (IsPermissionDenied(ex))
        {
            // Logged and rethrown so the source is reported unhealthy rather than mistaken for
            // one with nothing to report.
            _logger.LogWarning(
                ex,
                "Change feed audit '{Audit}' could not be read: the login is missing VIEW SERVER SECURITY AUDIT. Grant it to enable this source; the source is reported unhealthy until it is, so nothing relaxes its collection interval on the strength of a feed that is not being read.",
                _auditName);
            // The exception is rethrown, not returned as an empty result.
            throw;
        }
        catch (Exception ex) when (IsCheckpointGone(ex))
        {
            // The file the checkpoint named was rolled over, or the path is misconfigured.
            _logger.LogWarning(
                ex,
                "Change-feed checkpoint for audit '{Audit}' is no longer readable (rolled-over files, or a misconfigured path). Restarting from the oldest retained file and forcing a reconciliation pass.",
                _auditName);
            // The signals are empty and the position is Beginning. checkpointReset tells the
            // caller that records between the old checkpoint and now may have been lost.
            return new ChangeReadResult(Array.Empty<NormalisedChangeSignal>(), ChangeCheckpoint.Beginning, CheckpointInvalidated: true);
        }
    }

    /// <summary>
    /// Shared, unit-testable test for "the saved checkpoint is no longer readable": matches a
    /// position outside the audit file set and a path that is not a valid file share.
    /// </summary>
    public static bool IsCheckpointGone(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex, nameof(ex));
        // The match is done on message text, not on error numbers. Changing these phrases changes
        // which failures restart from the beginning.
        return ex.Message.Contains("valid location within the audit file set", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("does not represent a valid file share", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the failure is the missing VIEW SERVER SECURITY AUDIT permission rather than
    /// anything about the audit file itself.
    /// </summary>
    public static bool IsPermissionDenied(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex, nameof(ex));
        // This test runs before IsCheckpointGone, so a permission message that also contains a
        // checkpoint phrase is treated as a permission failure.
        return ex.Message.Contains("VIEW SERVER SECURITY AUDIT", StringComparison.OrdinalIgnoreCase);
    }

    private static string? GetNullableString(System.Data.Common.DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static int? GetNullableInt32(System.Data.Common.DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // A null value is stored as DBNull so that the parameter is still sent, as SQL NULL.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
