/*
 * Runs one batch of SQL against a SQL Server connection and turns its result sets into a
 * ChangeSourceCapabilities snapshot. The sets are read strictly in order: ProbeAsync reads the
 * engine edition from the first set. It then passes the same reader to three helpers, each of
 * which moves to the next set before reading it. Single-column sets become case-insensitive string
 * sets, the name-and-path set becomes a dictionary, and the name-and-action set becomes a
 * dictionary of sets. Any failure other than cancellation is logged and returned as
 * ChangeSourceCapabilities.None carrying the exception message, instead of being thrown.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Alvavan.Shared.Logging;
using prineVio.Database;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// Discovers which change-capture surfaces a SQL Server reading target
/// offers — Extended Events above all — by interrogating the server being
/// read. The platform asks what its reading targets offer; it never reads
/// what their customers designate.
/// </summary>
public class ChangeSourceCapabilityProbe
{
    /// <summary>
    /// The batch always yields eight result sets in a fixed order, and ProbeAsync consumes them by
    /// position. Each IF branch whose catalog view is missing selects an empty set with the same
    /// columns, using WHERE 1 = 0, so no later set shifts forward by one. sp_executesql compiles
    /// each guarded query only when its branch runs. SET NOCOUNT ON stops row-count messages from
    /// reaching the client.
    /// </summary>
    private const string ProbeSql = """
        SET NOCOUNT ON;

        SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT) AS engine_edition;

        SELECT o.name
        FROM sys.dm_xe_objects AS o
        WHERE o.object_type = 'event'
          -- The events the design subscribes to. An absent one is not an error: the routing
          -- rules that need it simply do not apply to this server. The three availability_*
          -- names are what ChangeInvalidationRouter.ResourceTypesByEventName routes for AG
          -- state, and until now nothing verified the engine actually raises them — a name no
          -- engine raises matches nothing, silently, exactly like an absent object_type token.
          AND o.name IN ('object_created','object_altered','object_deleted',
                         'database_file_size_change','errorlog_written',
                         'availability_replica_state_change',
                         'availability_replica_manager_state_change',
                         'availability_group_lease_expired');

        SELECT mv.map_value
        FROM sys.dm_xe_map_values AS mv
        WHERE mv.name = 'object_type';

        SELECT p.permission_name
        FROM sys.fn_my_permissions(NULL, 'SERVER') AS p
        WHERE p.permission_name IN ('VIEW SERVER STATE','ALTER ANY EVENT SESSION',
                                    'VIEW SERVER SECURITY AUDIT','CONTROL SERVER');

        IF OBJECT_ID('sys.server_event_sessions') IS NOT NULL
            EXEC sp_executesql N'
                SELECT s.name
                FROM sys.server_event_sessions AS s
                JOIN sys.dm_xe_sessions AS r ON r.name = s.name;';
        ELSE IF OBJECT_ID('sys.database_event_sessions') IS NOT NULL
            EXEC sp_executesql N'
                SELECT s.name
                FROM sys.database_event_sessions AS s
                JOIN sys.dm_xe_database_sessions AS r ON r.name = s.name;';
        ELSE
            SELECT CAST(NULL AS SYSNAME) AS name WHERE 1 = 0;

        IF OBJECT_ID('sys.server_audits') IS NOT NULL
            EXEC sp_executesql N'SELECT a.name FROM sys.server_audits AS a WHERE a.is_state_enabled = 1;';
        ELSE
            SELECT CAST(NULL AS SYSNAME) AS name WHERE 1 = 0;

        -- Reading an audit needs its file path, which EnabledAudits (above) does not carry.
        -- sys.server_file_audits does not exist on Azure SQL Database (audit there is
        -- database-scoped, not server-scoped), so it is reached the same guarded way as
        -- sys.server_audits itself.
        IF OBJECT_ID('sys.server_file_audits') IS NOT NULL
            EXEC sp_executesql N'
                SELECT a.name, a.log_file_path
                FROM sys.server_file_audits AS a
                WHERE a.is_state_enabled = 1;';
        ELSE
            SELECT CAST(NULL AS SYSNAME) AS name, CAST(NULL AS NVARCHAR(260)) AS log_file_path WHERE 1 = 0;

        -- The action groups an enabled specification actually covers. This is what lets a
        -- caller tell whether a customer's own audit already satisfies the platform's needs
        -- (the preferred deployment shape - read theirs, create nothing) rather than only
        -- knowing an audit with that name exists. sys.server_audit_specification_details does
        -- not exist on Azure SQL Database, guarded the same way as its siblings above.
        IF OBJECT_ID('sys.server_audit_specification_details') IS NOT NULL
            EXEC sp_executesql N'
                SELECT a.name, d.audit_action_name
                FROM sys.server_audits AS a
                JOIN sys.server_audit_specifications AS sp ON sp.audit_guid = a.audit_guid
                JOIN sys.server_audit_specification_details AS d
                    ON d.server_specification_id = sp.server_specification_id
                WHERE a.is_state_enabled = 1 AND sp.is_state_enabled = 1;';
        ELSE
            SELECT CAST(NULL AS SYSNAME) AS name, CAST(NULL AS SYSNAME) AS audit_action_name WHERE 1 = 0;

        -- There is deliberately NO action_id -> containing_group_name result set here. One existed
        -- and was removed: sys.dm_audit_actions is keyed on (action_id, class_desc), not action_id
        -- alone — 'CR' spans 57 rows over 8 groups — so a flat action_id map silently resolved to
        -- whichever row the reader happened to see last. That is the exact non-uniqueness
        -- SqlAuditFileReader's own join was corrected for, reintroduced one layer down, and it
        -- would have misattributed a record to a group it does not belong to as soon as anything
        -- consumed it. The group is resolved SQL-side by that reader's join, against the record's
        -- real class_type; nothing needs a client-side map, and a correct one would need the
        -- composite key.
        """;

    /// <summary>
    /// Used only on the failure path, to record why a probe returned no capabilities.
    /// </summary>
    private readonly IAfLogger<ChangeSourceCapabilityProbe> _logger;

    public ChangeSourceCapabilityProbe(IAfLogger<ChangeSourceCapabilityProbe> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// A null or blank connection string throws ArgumentException before the try block, so that
    /// error reaches the caller. Cancellation also propagates. Every other failure, including
    /// connection, permission and timeout errors, comes back as a None snapshot.
    /// </summary>
    public virtual async Task<ChangeSourceCapabilities> ProbeAsync(
        string connectionString, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        try
        {
            // The await using disposes the connection on every exit, including the return from
            // deep inside the nested blocks.
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("mssql", connectionString, ct);
            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = ProbeSql;
                // The 30-second limit covers the whole batch. A timeout surfaces as an exception
                // and is caught below unless it is an OperationCanceledException.
                cmd.CommandTimeout = 30;

                var reader = await cmd.ExecuteReaderAsync(ct);
                await using (reader)
                {
                    // The first result set is already current when the reader opens, so it is read
                    // directly. engineEdition stays 0 if that set has no row or holds NULL.
                    var engineEdition = 0;
                    if (await reader.ReadAsync(ct) && !reader.IsDBNull(0))
                        engineEdition = reader.GetInt32(0);

                    // These calls must follow the SELECT order in ProbeSql, because each helper
                    // moves forward one set before reading. For example, the fifth call returns
                    // the running-session names, and the seventh returns the audit-to-action
                    // pairs.
                    var events = await NextSetAsync(reader, ct);
                    var objectTypes = await NextSetAsync(reader, ct);
                    var permissions = await NextSetAsync(reader, ct);
                    var sessions = await NextSetAsync(reader, ct);
                    var audits = await NextSetAsync(reader, ct);
                    var auditFilePaths = await NextPairSetAsync(reader, ct);
                    var auditActionGroups = await NextGroupedSetAsync(reader, ct);

                    // HasExtendedEvents is true as soon as any of the listed event names came
                    // back. CONTROL SERVER satisfies all three permission checks on its own, so a
                    // login holding only that permission gets all three flags set to true.
                    return new ChangeSourceCapabilities
                    {
                        EngineEdition = engineEdition,
                        HasExtendedEvents = events.Count > 0,
                        AvailableEvents = events,
                        ObjectTypeTokens = objectTypes,
                        CanViewServerState = permissions.Contains("CONTROL SERVER")
                            || permissions.Contains("VIEW SERVER STATE"),
                        CanAlterEventSession = permissions.Contains("CONTROL SERVER")
                            || permissions.Contains("ALTER ANY EVENT SESSION"),
                        CanReadAuditFile = permissions.Contains("CONTROL SERVER")
                            || permissions.Contains("VIEW SERVER SECURITY AUDIT"),
                        RunningSessions = sessions,
                        EnabledAudits = audits,
                        AuditFilePaths = auditFilePaths,
                        AuditActionGroups = auditActionGroups,
                        ProbedUtc = DateTime.UtcNow,
                    };
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a caller's cancellation is never mistaken for a server that offers
            // no change sources.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Change-source capability probe failed; treating the server as offering no change sources.");
            // Callers receive an empty capability set along with the failure text, not an
            // exception.
            return ChangeSourceCapabilities.None(ex.Message);
        }
    }

    /// <summary>
    /// Moves to the next result set and collects its first column. NULLs are skipped, and
    /// duplicates that differ only in case collapse into one entry, so 'Object_Created' and
    /// 'object_created' count once.
    /// </summary>
    private static async Task<HashSet<string>> NextSetAsync(DbDataReader reader, CancellationToken ct)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If the batch produced no further set, an empty set comes back and the caller sees no
        // capability for that slot.
        if (!await reader.NextResultAsync(ct))
            return values;
        while (await reader.ReadAsync(ct))
        {
            if (!reader.IsDBNull(0))
                values.Add(reader.GetString(0));
        }
        return values;
    }

    /// <summary>
    /// Two columns rather than one — for result sets where each row's meaning depends on both,
    /// i.e. name plus its attached path. Returning only the first column of such a query made
    /// the file path structurally unreadable, which is exactly what left <see cref="ChangeSourcePreflight"/>
    /// unable to address the audit file it had just been told to probe.
    /// </summary>
    private static async Task<Dictionary<string, string>> NextPairSetAsync(
        DbDataReader reader, CancellationToken ct)
    {
        // Names compare case-insensitively, and the last row wins. If two rows name 'AuditA', the
        // second row's path is kept.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!await reader.NextResultAsync(ct))
            return values;
        while (await reader.ReadAsync(ct))
        {
            // A row is skipped if either its name or its path is NULL, so every entry in the
            // result has a usable path.
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                values[reader.GetString(0)] = reader.GetString(1);
        }
        return values;
    }

    /// <summary>
    /// Two key columns, many rows per key — the spec-to-action-group shape. <c>SELECT DISTINCT</c>
    /// is deliberately not used to build one set for all specs: the same action genuinely belongs
    /// to several distinct specs, and collapsing across them would have lost exactly that
    /// distinction, which the reader change depends on.
    /// </summary>
    private static async Task<Dictionary<string, IReadOnlySet<string>>> NextGroupedSetAsync(
        DbDataReader reader, CancellationToken ct)
    {
        // Groups the second column under the first. Rows (A, X), (A, Y) and (B, X) become A:{X, Y}
        // and B:{X}. An audit that has no enabled specification never appears here, because the
        // SQL uses inner joins.
        var building = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // A row missing either its key or its member is dropped, so it cannot create an
                // empty group.
                if (reader.IsDBNull(0) || reader.IsDBNull(1))
                    continue;
                var key = reader.GetString(0);
                if (!building.TryGetValue(key, out var members))
                {
                    members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    building[key] = members;
                }
                members.Add(reader.GetString(1));
            }
        }

        // A Dictionary of HashSet values cannot be assigned to a Dictionary of IReadOnlySet
        // values, because generic dictionaries are invariant, so the entries are copied into a new
        // dictionary. Only the set references move; the sets themselves are not copied.
        var result = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, members) in building)
            result[key] = members;
        return result;
    }
}
