/*
 * Runs a connector script's SQL against a target and turns each result row into resources,
 * attributes, metrics or log records on a shared CollectionPayload. A script runs either once
 * against the server connection, or fanned out per database, per table or per index through the
 * container, table and index executors. Each fan-out callback hands its reader to
 * ProcessRowsAsync, along with the external ID of the unit being read as the base. Writes to the
 * payload, the addedResources set, failure logs, coverage lists and enumeration buffers happen
 * under the caller's payloadLock, and addedResources keeps each resource emitted once however many
 * rows or units name it. Availability Group ownership decides per database whether rows emit
 * anything, and the static helpers decide change-scope narrowing, coverage, NULL-column streaks
 * and since-last-run detection for the orchestration.
 */
using Alvavan.Shared.Logging;
using prineVio.Collector.Core.Cache;
using prineVio.Collector.Core.Change;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;
using prineVio.Database;
using System.Data.Common;

namespace prineVio.Collector.Core;

public partial class ConnectorScriptExecutor
{
    /// <summary>
    /// Delegates straight to DatabaseConnectionFactory; nothing on the executor's own state is read
    /// or changed, so it can be called at any point without affecting a collection cycle.
    /// </summary>
    public Task<bool> TestConnectionAsync(string dbType, string connectionString, CancellationToken ct = default)
        => DatabaseConnectionFactory.TestConnectionAsync(dbType, connectionString, ct);

    /// <summary>
    /// The non-throwing form of <see cref="TestConnectionAsync"/>: the same
    /// open-and-ping attempt, with what stopped it (or what the endpoint reports
    /// about itself) returned to the caller.
    /// </summary>
    public Task<ConnectionProbeResult> ProbeConnectionAsync(
        string dbType, string connectionString, CancellationToken ct = default)
        => DatabaseConnectionFactory.ProbeAsync(dbType, connectionString, ct);

    /// <summary>
    /// Single-shot execution for scripts that are not fanned out: one session, one command, one
    /// reader, read through ProcessRowsAsync with the server root's ID as the base, so rows attach
    /// to the server unless the mapping navigates deeper. Its row count and newest source timestamp
    /// are the only values the orchestration uses to advance a timestamp script's watermark.
    /// </summary>
    private async Task<(int RowCount, DateTime? MaxSourceTimestamp)> ExecuteScriptOnceAsync(
        string dbType,
        string connectionString,
        string sql,
        CollectionPayload payload,
        object payloadLock,
        HashSet<string> addedResources,
        AgDatabaseOwnership agOwnership,
        string serverId,
        ConnectorScript script,
        int commandTimeoutSeconds,
        CancellationToken ct,
        int? lockTimeoutMs = null,
        NullColumnTracker? nullColumnTracker = null)
    {
        // The await-using declarations dispose reader, command and session in reverse order when
        // the method returns, also when ProcessRowsAsync throws; exceptions are not caught here
        // and reach the orchestration's catch, which records them as a thrown failure.
        await using var session = await MonitoredSqlSession.OpenAsync(dbType, connectionString, ct);
        // The orchestration passes a 200 ms lock timeout on the cadence and null in the quiet
        // window, and the command timeout has already been clamped or capped there.
        await using var cmd = session.CreateCommand(sql, commandTimeoutSeconds, lockTimeoutMs);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // No seenLeafExternalIds list is passed, so a single-shot run never feeds discovery scope
        // enumeration.
        return await ProcessRowsAsync(reader, serverId, payload, payloadLock, addedResources, agOwnership, script, ct, nullColumnTracker: nullColumnTracker);
    }

    /// <summary>
    /// Collection narrowed to a change scope, when one is present. A scope no deeper than
    /// the script's own invalidation scope applies as it is; a deeper one narrows to its
    /// databases when the script works at database level or below; anything else runs
    /// unscoped.
    /// </summary>
    internal static ChangeScope? ScopeFor(ConnectorScript script, ChangeScope? requested)
    {
        // A missing or empty request means an unscoped run; returning null is what lets the caller
        // advance run timestamps, declare coverage and raise failure events for this script.
        if (requested is null || requested.IsEmpty)
        {
            return null;
        }
        // A larger rank means a narrower scope, which is what the scopeRank <= containerRank
        // comparison below relies on.
        var containerRank = ChangeScopeNames.Rank(script.EffectiveInvalidationScope);
        var scopeRank = ChangeScopeNames.Rank(requested.ScopeName);
        // An unrecognised name on either side gives a negative rank, and the script then runs
        // unscoped rather than being narrowed against a level it cannot place.
        if (containerRank < 0 || scopeRank < 0)
        {
            return null;
        }
        // A request at or above the script's own invalidation level is applied unchanged, with its
        // table names included.
        if (scopeRank <= containerRank)
        {
            return requested;
        }
        // A deeper request can only be honoured through database names: a script whose
        // invalidation scope ranks shallower than database, or a request naming no databases,
        // falls back to a full run.
        if (containerRank < ChangeScopeNames.Rank("database") || requested.DatabaseNames.Count <= 0)
        {
            return null;
        }
        // Only the database list is carried over and the deeper request's table names are dropped.
        // For example, a request deeper than a database-level script, naming two databases and
        // three tables, yields a scope holding just the two database names.
        return new ChangeScope { DatabaseNames = requested.DatabaseNames };
    }

    /// <summary>
    /// Whether a script run may declare that the resources it collected are covered:
    /// only a run with no failures and no narrowing scope.
    /// </summary>
    internal static bool CanDeclareScriptCoverage(int failureLineCount, ChangeScope? scopeForScript)
        => failureLineCount == 0 && scopeForScript is null;

    /// <summary>
    /// Decides what this cycle's all-NULL columns mean for permission-gap detection, and
    /// what the streak becomes.
    /// <para>
    /// <paramref name="previousColumns"/> are the columns that came back NULL on every row
    /// throughout the current streak. The streak continues only while some of them are
    /// NULL again; otherwise it restarts at one with this cycle's columns. No all-NULL
    /// column ends the streak.
    /// </para>
    /// </summary>
    internal static NullColumnStreakDecision DecideNullColumnStreak(
        IReadOnlyList<string> observedThisCycle,
        int previousStreak,
        IReadOnlyList<string> previousColumns)
    {
        // Nothing observed this cycle resets the streak to zero with no columns and nothing
        // reported; the orchestration only calls this when at least one column was all-NULL.
        if (observedThisCycle.Count == 0)
        {
            return new NullColumnStreakDecision(0, Array.Empty<string>(), ShouldReport: false);
        }

        // Case-insensitive intersection with the columns carried by the current streak; only these
        // columns can extend it.
        var corroborating = observedThisCycle
            .Where(c => previousColumns.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        // Worked example: previous streak 1 over [A, B] and this cycle [B, C] give corroborating
        // [B] and streak 2; a cycle of [C] alone would restart at 1, and a previous streak of 0
        // restarts at 1 whatever was observed.
        var streak = previousStreak > 0 && corroborating.Count > 0
            ? previousStreak + 1
            : 1;
        // A restarted streak carries the whole observed set, while a continued one narrows to the
        // corroborating columns, so the column set can only shrink as the streak grows.
        IReadOnlyList<string> columns = streak == 1 ? observedThisCycle : corroborating;
        // With NullColumnConfirmationCycles at 2, the second consecutive cycle is the first to
        // report; the example above reports [B].
        return new NullColumnStreakDecision(streak, columns, streak >= NullColumnConfirmationCycles);
    }

    /// <summary>
    /// Runs the SQL once per database the container executor visits, passing each database's reader
    /// to ProcessRowsAsync under that database's external ID. Errors thrown while rows are
    /// processed, and errors the executor reports through its failure callback, both land in the
    /// shared failure log and mark the database failed. Leaf IDs for a discovery consumer are
    /// buffered per database and handed over only after every database has run, skipping any
    /// database marked failed.
    /// </summary>
    private async Task ExecutePerDatabaseAsync(
        string dbType,
        DatabaseEngine engine,
        string connectionString,
        string sql,
        CollectionPayload payload,
        object payloadLock,
        HashSet<string> addedResources,
        AgDatabaseOwnership agOwnership,
        string serverId,
        ConnectorScript script,
        ScriptFailureLog failures,
        int commandTimeoutSeconds,
        CancellationToken ct,
        ChangeScope? changeScope = null,
        Action<string, IReadOnlyCollection<string>>? onDatabaseEnumerated = null,
        List<string>? coveredResourceIds = null,
        int? lockTimeoutMs = null,
        NullColumnTracker? nullColumnTracker = null)
    {
        // The container type forms the middle segment of each database's external ID; the
        // orchestration rebuilds the same IDs from it when declaring scopes, so both must agree.
        var containerType = engine.ContainerResourceType;
        // Both collections are keyed case-insensitively by database name and are written under
        // payloadLock, the same lock the callbacks use for the payload.
        var databaseCandidates = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var failedDatabases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The lambda below runs for each database the executor reads; the command timeout, lock
        // timeout and cancellation token pass through unchanged. The change scope filters which
        // databases run, and a table name is passed only when the scope names exactly one table;
        // with no scope both filters are null.
        await PerContainerExecutor.RunAsync(dbType, connectionString, sql,
            async (databaseName, reader, innerCt) =>
            {
                // Database ID shape: serverId/containerType/databaseName, the base every row from
                // this database extends.
                var databaseExternalId = $"{serverId}/{containerType}/{databaseName}";
                // A database this node does not own in its Availability Group is skipped entirely:
                // no resource, no rows, no coverage and no enumerated leaves.
                if (agOwnership.IsNotOwned(databaseExternalId)) return;

                lock (payloadLock)
                {
                    // addedResources spans the whole cycle, so the database resource is emitted by
                    // whichever script or unit reaches it first and later ones only add rows
                    // beneath it.
                    if (addedResources.Add(databaseExternalId))
                    {
                        payload.Resources.Add(new Resource
                        {
                            ExternalId = databaseExternalId,
                            Name = databaseName,
                            Type = containerType,
                            ParentExternalId = serverId,
                            Source = $"connector-script:{script.ScriptId}",
                        });
                    }
                }

                // Leaf IDs are collected only when a consumer exists; a null list makes
                // ProcessRowsAsync skip that bookkeeping.
                var seenLeafIds = onDatabaseEnumerated is null ? null : new List<string>();
                try
                {
                    await ProcessRowsAsync(reader, databaseExternalId, payload, payloadLock,
                        addedResources, agOwnership, script, innerCt, seenLeafIds,
                        nullColumnTracker: nullColumnTracker);
                    if (seenLeafIds is not null)
                    {
                        lock (payloadLock)
                        {
                            // Stored even when empty, so a database that returned no rows still
                            // reports an empty child set to the consumer.
                            databaseCandidates[databaseName] = seenLeafIds;
                        }
                    }
                    // Recorded only after the reader drained without throwing.
                    if (coveredResourceIds is not null)
                    {
                        lock (payloadLock)
                        {
                            coveredResourceIds.Add(databaseExternalId);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is excluded by the filter above so it propagates; any other
                    // error is swallowed here, so the callback returns normally and the error
                    // stays confined to this database's failure entry.
                    _logger.LogWarning(ex, "Script '{Id}' failed against database '{Db}'", script.ScriptId, databaseName);
                    lock (payloadLock)
                    {
                        // The failure carries the database name and a null table name, with the
                        // message prefixed by the database so the run's error text shows where it
                        // happened.
                        failures.Add($"{databaseName}: {ex.Message}", ex, databaseName, null);
                        failedDatabases.Add(databaseName);
                    }
                }
            },
            4,
            commandTimeoutSeconds,
            (databaseName, ex) =>
            {
                // Failure callback the executor uses for errors it catches itself; recorded
                // exactly like a row-processing failure, including marking the database failed so
                // it reports no enumerated leaves.
                _logger.LogWarning(ex, "Script '{Id}' failed against database '{Db}'", script.ScriptId, databaseName);
                lock (payloadLock)
                {
                    failures.Add($"{databaseName}: {ex.Message}", ex, databaseName, null);
                    failedDatabases.Add(databaseName);
                }
                return Task.CompletedTask;
            },
            changeScope?.DatabaseNames,
            changeScope?.TableNames.Count == 1 ? changeScope.TableNames.Single() : null,
            lockTimeoutMs,
            ct);

        // Without a consumer there is nothing to report, and databaseCandidates stayed empty
        // throughout.
        if (onDatabaseEnumerated is null)
        {
            return;
        }

        // A database is reported only if it stored candidates after a clean read and no failure
        // was recorded against it by either path.
        foreach (var (databaseName, candidateIds) in databaseCandidates)
        {
            if (!failedDatabases.Contains(databaseName))
            {
                onDatabaseEnumerated(databaseName, candidateIds);
            }
        }
    }

    /// <summary>
    /// Per-table fan-out: each table's reader is processed under
    /// serverId/containerType/databaseName/containerType.table/tableName, after the database and
    /// table resources are emitted. Failures are confined to one table and do not stop the run.
    /// Unlike the per-database path, the table list reaches the consumer from the executor's own
    /// enumeration callback, filtered to owned databases, rather than from the rows read.
    /// </summary>
    private async Task ExecutePerTableAsync(
        string dbType,
        DatabaseEngine engine,
        string connectionString,
        string sql,
        CollectionPayload payload,
        object payloadLock,
        HashSet<string> addedResources,
        AgDatabaseOwnership agOwnership,
        string serverId,
        ConnectorScript script,
        ScriptFailureLog failures,
        int commandTimeoutSeconds,
        CancellationToken ct,
        Action<string, IReadOnlyList<(string TableName, int Rows)>>? onDatabaseEnumerated = null,
        ChangeScope? changeScope = null,
        List<string>? coveredResourceIds = null,
        int? lockTimeoutMs = null,
        NullColumnTracker? nullColumnTracker = null)
    {
        var containerType = engine.ContainerResourceType;
        // The orchestration builds the same containerType.table string to recognise table
        // discovery scripts and to rebuild table IDs for scope declarations.
        var tableType = $"{containerType}.table";

        await PerTableExecutor.RunAsync(dbType, connectionString, sql,
            async (databaseName, tableName, reader, innerCt) =>
            {
                var databaseExternalId = $"{serverId}/{containerType}/{databaseName}";
                // Ownership is checked before any resource is emitted, as on the per-database
                // path, so an unowned database yields neither a database nor a table resource.
                if (agOwnership.IsNotOwned(databaseExternalId)) return;

                var tableExternalId = $"{databaseExternalId}/{tableType}/{tableName}";
                // Database then table are added inside one lock in parent-first order, so a table
                // never enters the payload ahead of its database.
                lock (payloadLock)
                {
                    if (addedResources.Add(databaseExternalId))
                    {
                        payload.Resources.Add(new Resource
                        {
                            ExternalId = databaseExternalId,
                            Name = databaseName,
                            Type = containerType,
                            ParentExternalId = serverId,
                            Source = $"connector-script:{script.ScriptId}",
                        });
                    }
                    if (addedResources.Add(tableExternalId))
                    {
                        payload.Resources.Add(new Resource
                        {
                            ExternalId = tableExternalId,
                            Name = tableName,
                            Type = tableType,
                            ParentExternalId = databaseExternalId,
                            Source = $"connector-script:{script.ScriptId}",
                        });
                    }
                }
                try
                {
                    await ProcessRowsAsync(reader, tableExternalId, payload, payloadLock,
                        addedResources, agOwnership, script, innerCt,
                        nullColumnTracker: nullColumnTracker);
                    // Recorded only after the reader drained without throwing.
                    if (coveredResourceIds is not null)
                    {
                        lock (payloadLock)
                        {
                            coveredResourceIds.Add(tableExternalId);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Script '{Id}' failed against table '{Db}.{Table}'", script.ScriptId, databaseName, tableName);
                    lock (payloadLock)
                    {
                        // Database and table names both go with the failure, so it can be
                        // attributed to a single table rather than a whole database.
                        failures.Add($"{databaseName}.{tableName}: {ex.Message}", ex, databaseName, tableName);
                    }
                }
            },
            4,
            commandTimeoutSeconds,
            (databaseName, tableName, ex) =>
            {
                // Executor-reported table failures are recorded the same way as row-processing
                // ones.
                _logger.LogWarning(ex, "Script '{Id}' failed against table '{Db}.{Table}'", script.ScriptId, databaseName, tableName);
                lock (payloadLock)
                {
                    failures.Add($"{databaseName}.{tableName}: {ex.Message}", ex, databaseName, tableName);
                }
                return Task.CompletedTask;
            },
            onDatabaseEnumerated is null
                ? null
                : (databaseName, tables) =>
                {
                    // Only databases this node owns report their table list.
                    var databaseExternalId = $"{serverId}/{containerType}/{databaseName}";
                    // The tuple's row counts are passed through untouched; the orchestration's
                    // table consumer keeps only the names.
                    if (!agOwnership.IsNotOwned(databaseExternalId))
                    {
                        onDatabaseEnumerated(databaseName, tables);
                    }
                    return Task.CompletedTask;
                },
            changeScope?.DatabaseNames,
            changeScope?.TableNames,
            lockTimeoutMs,
            ct);
    }

    /// <summary>
    /// Per-index fan-out: database, table and index resources are emitted in that order, then each
    /// index's reader is processed under the index ID. No change scope and no enumeration consumer
    /// are taken, so index runs are never narrowed and never declare discovery scopes.
    /// </summary>
    private async Task ExecutePerIndexAsync(
        string dbType,
        DatabaseEngine engine,
        string connectionString,
        string sql,
        CollectionPayload payload,
        object payloadLock,
        HashSet<string> addedResources,
        AgDatabaseOwnership agOwnership,
        string serverId,
        ConnectorScript script,
        ScriptFailureLog failures,
        int commandTimeoutSeconds,
        CancellationToken ct,
        List<string>? coveredResourceIds = null,
        int? lockTimeoutMs = null,
        NullColumnTracker? nullColumnTracker = null)
    {
        var containerType = engine.ContainerResourceType;
        var tableType = $"{containerType}.table";
        // The index type nests under the table type, and the index ID nests under the table ID
        // with that type as its segment.
        var indexType = $"{tableType}.index";

        await PerIndexExecutor.RunAsync(dbType, connectionString, sql,
            async (databaseName, tableName, indexName, reader, innerCt) =>
            {
                var databaseExternalId = $"{serverId}/{containerType}/{databaseName}";
                if (agOwnership.IsNotOwned(databaseExternalId)) return;

                var tableExternalId = $"{databaseExternalId}/{tableType}/{tableName}";
                var indexExternalId = $"{tableExternalId}/{indexType}/{indexName}";
                lock (payloadLock)
                {
                    if (addedResources.Add(databaseExternalId))
                    {
                        payload.Resources.Add(new Resource
                        {
                            ExternalId = databaseExternalId,
                            Name = databaseName,
                            Type = containerType,
                            ParentExternalId = serverId,
                            Source = $"connector-script:{script.ScriptId}",
                        });
                    }
                    if (addedResources.Add(tableExternalId))
                    {
                        payload.Resources.Add(new Resource
                        {
                            ExternalId = tableExternalId,
                            Name = tableName,
                            Type = tableType,
                            ParentExternalId = databaseExternalId,
                            Source = $"connector-script:{script.ScriptId}",
                        });
                    }
                    if (addedResources.Add(indexExternalId))
                    {
                        payload.Resources.Add(new Resource
                        {
                            ExternalId = indexExternalId,
                            Name = indexName,
                            Type = indexType,
                            ParentExternalId = tableExternalId,
                            Source = $"connector-script:{script.ScriptId}",
                        });
                    }
                }
                try
                {
                    await ProcessRowsAsync(reader, indexExternalId, payload, payloadLock,
                        addedResources, agOwnership, script, innerCt,
                        nullColumnTracker: nullColumnTracker);
                    // Recorded only after the reader drained without throwing.
                    if (coveredResourceIds is not null)
                    {
                        lock (payloadLock)
                        {
                            coveredResourceIds.Add(indexExternalId);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Script '{Id}' failed against index '{Db}.{Table}.{Index}'",
                        script.ScriptId, databaseName, tableName, indexName);
                    lock (payloadLock)
                    {
                        // The failure keeps database and table names; the index name appears only
                        // in the message text.
                        failures.Add($"{databaseName}.{tableName}.{indexName}: {ex.Message}",
                            ex, databaseName, tableName);
                    }
                }
            },
            4,
            commandTimeoutSeconds,
            (databaseName, tableName, indexName, ex) =>
            {
                _logger.LogWarning(ex, "Script '{Id}' failed against index '{Db}.{Table}.{Index}'",
                    script.ScriptId, databaseName, tableName, indexName);
                lock (payloadLock)
                {
                    failures.Add($"{databaseName}.{tableName}.{indexName}: {ex.Message}",
                        ex, databaseName, tableName);
                }
                return Task.CompletedTask;
            },
            lockTimeoutMs,
            ct);
    }

    /// <summary>
    /// Reads rows off a reader and projects them onto the payload. Stamps each row with the
    /// mapping's declared timestamp column when one is configured, and returns the row count
    /// and the maximum source timestamp seen so callers can advance their per-script watermark.
    /// </summary>
    private async Task<(int RowCount, DateTime? MaxSourceTimestamp)> ProcessRowsAsync(
        DbDataReader reader,
        string baseExternalId,
        CollectionPayload payload,
        object payloadLock,
        HashSet<string> addedResources,
        AgDatabaseOwnership agOwnership,
        ConnectorScript script,
        CancellationToken ct,
        ICollection<string>? seenLeafExternalIds = null,
        NullColumnTracker? nullColumnTracker = null)
    {
        // Names in ordinal order, so columns[i] stays aligned with reader ordinal i in the
        // attribute loop below.
        var columns = Enumerable.Range(0, reader.FieldCount)
            .Select(i => reader.GetName(i)).ToList();
        // Case-insensitive, so mapping names match result columns whatever case the query returns
        // them in.
        var columnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 0; c < columns.Count; c++)
        {
            // TryAdd keeps the FIRST occurrence of a duplicated column name.
            if (!columnIndex.TryAdd(columns[c], c))
            {
                _logger.LogWarning(
                    "Script '{Id}' result set has a duplicate column name '{Col}'; using the first occurrence. Alias the columns so resourceIdentifier/navigationPath lookups resolve unambiguously.",
                    script.ScriptId, columns[c]);
            }
        }

        // Parsed on every call, so each fanned-out database, table or index parses the script's
        // mapping again.
        var mapping = ResultMappingParser.From(script.ResultMapping);
        // The leaf's type, resolved once per result set rather than once per row.
        var leafType = !string.IsNullOrEmpty(script.TargetResourceType)
            ? script.TargetResourceType
            : mapping.ResourceLevel;
        // True when the base ID already holds a segment of the leaf's type, for example a
        // per-database run whose leaf type is the container type: rows then describe the base
        // itself, and no leaf segment or leaf resource is added. Instance-level mappings never
        // take this path.
        var leafResolvesToBase = !mapping.IsInstanceLevel
            && !string.IsNullOrEmpty(leafType)
            && PathContainsResourceType(baseExternalId, leafType);

        // Columns that build external IDs rather than emitting as attributes. A column the
        // mapping also lists as an attribute keeps emitting as one.
        var identifierColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both the step's column and its identity-key column are collected for every step,
        // including steps later skipped because their type is already part of the base ID.
        foreach (var nav in mapping.NavigationPath)
        {
            if (!string.IsNullOrEmpty(nav.Column) && !mapping.Attributes.ContainsKey(nav.Column))
                identifierColumns.Add(nav.Column);
            // The identity-key column is read onto the emitted resource, never emitted as an attribute.
            if (!string.IsNullOrEmpty(nav.IdentityKeyColumn) && !mapping.Attributes.ContainsKey(nav.IdentityKeyColumn))
                identifierColumns.Add(nav.IdentityKeyColumn);
        }
        if (!string.IsNullOrEmpty(mapping.IdentifierColumn) && !mapping.Attributes.ContainsKey(mapping.IdentifierColumn))
            identifierColumns.Add(mapping.IdentifierColumn);
        if (!string.IsNullOrEmpty(mapping.IdentityKeyColumn) && !mapping.Attributes.ContainsKey(mapping.IdentityKeyColumn))
            identifierColumns.Add(mapping.IdentityKeyColumn);

        // A discovery script that names no identifier and no navigation path uses its first
        // column as the row's leaf identifier, so its values do not land on the parent.
        string? autofilledIdentifierColumn = null;
        // Every condition must hold: not instance-level, leaf not the base, a discovery script, no
        // identifier column, no navigation path, at least one column. E.g. a discovery script
        // returning (name, size) with neither configured takes 'name' as each row's leaf name.
        if (!mapping.IsInstanceLevel
            && !leafResolvesToBase
            && script.IsDiscovery
            && string.IsNullOrEmpty(mapping.IdentifierColumn)
            && mapping.NavigationPath.Count == 0
            && columns.Count > 0)
        {
            autofilledIdentifierColumn = columns[0];
            if (!mapping.Attributes.ContainsKey(autofilledIdentifierColumn))
                identifierColumns.Add(autofilledIdentifierColumn);
        }

        var rowCount = 0;

        // Resolve timestamp column → its ordinal once so the per-row read is an
        // index hit rather than a name lookup on every row.
        var tsColIndex = -1;
        // A declared timestamp column missing from the result set leaves tsColIndex at -1, so
        // every row uses the wall clock and no source maximum is reported.
        if (!string.IsNullOrEmpty(mapping.TimestampColumn)
            && columnIndex.TryGetValue(mapping.TimestampColumn, out var resolvedTs))
        {
            tsColIndex = resolvedTs;
        }

        // Stays null unless some row has a non-NULL timestamp; the orchestration then falls back
        // to the run start when rows came back.
        DateTime? maxSourceTs = null;

        // Availability Group membership rides on the columns the mapping declares for the
        // AG role attributes; -1 when the script has none.
        var agRoleColumn = DeclaredColumnIndex(columnIndex, mapping, "db.mssql.database.ag.role");
        // Looked up by attribute path, so scripts that map neither attribute get -1 for both and
        // record no ownership.
        var agDistributedColumn = DeclaredColumnIndex(
            columnIndex, mapping, "db.mssql.database.ag.is_distributed");

        // Rows are read one at a time; cancelling ct makes the next read throw and stops the
        // result set.
        while (await reader.ReadAsync(ct))
        {
            rowCount++;
            // Each row starts from the base ID and is extended by navigation steps and the leaf;
            // attributes land on whichever ID it ends on.
            var resourceExternalId = baseExternalId;
            // Falls back to the wall clock when the row's timestamp is null.
            var rowTs = DateTime.UtcNow;

            if (tsColIndex >= 0 && !reader.IsDBNull(tsColIndex))
            {
                // Converted through LogFieldUtil.ToUtc with the current time as its fallback
                // argument; the result is the row's metric timestamp and also feeds the running
                // maximum.
                rowTs = Contracts.LogFieldUtil.ToUtc(reader.GetValue(tsColIndex), DateTime.UtcNow);
                if (maxSourceTs is null || rowTs > maxSourceTs) maxSourceTs = rowTs;
            }

            if (!mapping.IsInstanceLevel)
            {
                // Walk the navigation path. Each step whose type is not already in the
                // ancestor chain contributes one segment — its fixed name, otherwise the
                // value read from its column. A NULL value contributes nothing.
                foreach (var navStep in mapping.NavigationPath)
                {
                    // A step whose type is already a segment of the current ID is skipped, so a
                    // per-database run does not append the database segment a second time.
                    if (!string.IsNullOrEmpty(navStep.ResourceType)
                        && PathContainsResourceType(resourceExternalId, navStep.ResourceType))
                    {
                        continue;
                    }
                    // A fixed name takes precedence; the column is consulted only when FixedName
                    // is empty.
                    string? stepValue = navStep.FixedName;
                    if (string.IsNullOrEmpty(stepValue) && !string.IsNullOrEmpty(navStep.Column)
                        && columnIndex.TryGetValue(navStep.Column, out var navIdx)
                        && !reader.IsDBNull(navIdx))
                    {
                        stepValue = StableName(reader.GetValue(navIdx));
                    }
                    // Without a value or a resource type the ID stays unchanged, and the next step
                    // or the leaf extends the current parent instead.
                    if (!string.IsNullOrEmpty(stepValue) && !string.IsNullOrEmpty(navStep.ResourceType))
                    {
                        var parentExternalId = resourceExternalId;
                        resourceExternalId = $"{parentExternalId}/{navStep.ResourceType}/{stepValue}";
                        // The step's identity key, read from the discriminator column the
                        // script projects onto it.
                        string? stepKey = null;
                        if (!string.IsNullOrEmpty(navStep.IdentityKeyColumn)
                            && columnIndex.TryGetValue(navStep.IdentityKeyColumn, out var keyIdx)
                            && !reader.IsDBNull(keyIdx))
                        {
                            var keyText = StableName(reader.GetValue(keyIdx));
                            if (!string.IsNullOrWhiteSpace(keyText)) stepKey = keyText;
                        }
                        lock (payloadLock)
                        {
                            // Only the first row to reach a step ID creates its resource; later
                            // rows can only fill an identity key that is still missing.
                            var firstSighting = addedResources.Add(resourceExternalId);
                            if (firstSighting)
                            {
                                payload.Resources.Add(new Resource
                                {
                                    ExternalId = resourceExternalId,
                                    Name = stepValue,
                                    Type = navStep.ResourceType,
                                    ParentExternalId = parentExternalId,
                                    Source = $"connector-script:{script.ScriptId}",
                                    IdentityKey = stepKey,
                                });
                            }
                            else
                            {
                                FillIdentityKey(payload, resourceExternalId, stepKey);
                            }
                        }
                    }
                }

                // Per-row leaf identifier: resourceIdentifier.column wins; absent that, the
                // discovery-script autofill column. When both are absent the leaf is the
                // parent and attributes are emitted there.
                string? identifier = null;
                // Both branches never have a column at once: autofill is only chosen when no
                // identifier column is configured, so a NULL identifier value leaves identifier
                // null.
                if (!string.IsNullOrEmpty(mapping.IdentifierColumn)
                    && columnIndex.TryGetValue(mapping.IdentifierColumn, out var idIdx)
                    && !reader.IsDBNull(idIdx))
                {
                    identifier = StableName(reader.GetValue(idIdx));
                }
                else if (!string.IsNullOrEmpty(autofilledIdentifierColumn)
                         && columnIndex.TryGetValue(autofilledIdentifierColumn, out var afIdx)
                         && !reader.IsDBNull(afIdx))
                {
                    identifier = StableName(reader.GetValue(afIdx));
                }

                // The leaf's identity key, read from the column resourceIdentifier names for it.
                string? identityKey = null;
                // Blank or whitespace-only key text counts as no key.
                if (!string.IsNullOrEmpty(mapping.IdentityKeyColumn)
                    && columnIndex.TryGetValue(mapping.IdentityKeyColumn, out var idKeyIdx)
                    && !reader.IsDBNull(idKeyIdx))
                {
                    var keyText = StableName(reader.GetValue(idKeyIdx));
                    if (!string.IsNullOrWhiteSpace(keyText)) identityKey = keyText;
                }

                // A row that should name a leaf but doesn't is skipped rather than having its
                // attributes attached to the parent.
                var needsLeaf =
                    !leafResolvesToBase
                    && !string.IsNullOrEmpty(leafType)
                    && (!string.IsNullOrEmpty(mapping.IdentifierColumn) || !string.IsNullOrEmpty(autofilledIdentifierColumn));
                // needsLeaf is false when the leaf is the base, when no leaf type exists, or when
                // no identifier source is configured; in those cases the row's attributes go to
                // the current ID.
                if (needsLeaf && string.IsNullOrEmpty(identifier))
                {
                    _logger.LogDebug(
                        "Script '{Id}': a row has no leaf-identifier value; skipping it rather than mis-attaching its attributes to parent '{Parent}'.",
                        script.ScriptId, resourceExternalId);
                    continue;
                }

                // A row with an identifier but no leaf type, or whose leaf resolves to the base,
                // keeps its navigation-built ID.
                if (!leafResolvesToBase && !string.IsNullOrEmpty(identifier) && !string.IsNullOrEmpty(leafType))
                {
                    // Leaf ID shape: current ID/leafType/identifier. E.g. base
                    // serverId/containerType/Sales, leaf type T and identifier 'x' give
                    // serverId/containerType/Sales/T/x.
                    var identifierBasedExternalId = $"{resourceExternalId}/{leafType}/{identifier}";
                    // The row's AG role is recorded BEFORE the ownership check below so the
                    // decision for this very database already sees it.
                    var agRole = ReadAt(reader, agRoleColumn);
                    if (agRole is not null)
                    {
                        // The distributed flag is trimmed and parsed as a boolean; missing or
                        // unparsable text counts as false.
                        agOwnership.Record(identifierBasedExternalId, agRole, IsTruthy(ReadAt(reader, agDistributedColumn)));
                    }
                    // Evaluated for the leaf ID after recording, and stored on a newly created
                    // leaf as ParentIfUnclaimed; a leaf that already exists keeps its earlier
                    // value.
                    var isNotOwned = agOwnership.IsNotOwned(identifierBasedExternalId);
                    lock (payloadLock)
                    {
                        if (addedResources.Add(identifierBasedExternalId))
                        {
                            payload.Resources.Add(new Resource
                            {
                                ExternalId = identifierBasedExternalId,
                                Name = identifier,
                                Type = leafType,
                                ParentExternalId = resourceExternalId,
                                ParentIfUnclaimed = isNotOwned,
                                Source = $"connector-script:{script.ScriptId}",
                                IdentityKey = identityKey,
                            });
                        }
                        else
                        {
                            // First-wins for the identity key.
                            FillIdentityKey(payload, identifierBasedExternalId, identityKey);
                        }
                    }
                    // From here the row's attributes, metrics and logs target the leaf rather than
                    // its parent.
                    resourceExternalId = identifierBasedExternalId;
                    // Every row that names a leaf adds it, so the list can hold duplicates; the
                    // orchestration only checks each ID's prefix when declaring a scope.
                    if (seenLeafExternalIds is not null)
                        lock (payloadLock) seenLeafExternalIds.Add(identifierBasedExternalId);
                }
            }

            // Rows on a database this node does not own emit nothing.
            if (!agOwnership.IsNotOwned(resourceExternalId))
            {
                // Counted only for rows that emit, so the NULL-column check never sees rows that
                // ownership suppressed.
                nullColumnTracker?.RecordRow();

                // A script with a log mapping emits its rows as log records instead of
                // attributes.
                var logMapping = mapping.LogMapping;
                if (logMapping is not null)
                {
                    // A log-mapped script emits one log per row and skips attributes and metrics,
                    // so its tracker gets row counts but no column observations.
                    EmitLog(reader, columnIndex, resourceExternalId, logMapping, payload, payloadLock);
                    continue;
                }

                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var colName = columns[i];
                    // Identifier columns are skipped before the mapping lookup, and columns absent
                    // from mapping.Attributes are never emitted.
                    if (identifierColumns.Contains(colName)) continue;

                    var isNull = reader.IsDBNull(i);
                    if (mapping.Attributes.TryGetValue(colName, out var attrMap))
                    {
                        // NULL and non-NULL observations are recorded under the attribute path,
                        // not the column name, for every mapped column including metric-only ones.
                        nullColumnTracker?.Record(attrMap.AttributePath, isNull);
                        if (!isNull)
                        {
                            var attrValue = reader.GetValue(i);
                            // Parse once, and only for a column that feeds a metric. A value
                            // may be emitted both as a metric and as an attribute.
                            var isMetricColumn = attrMap.MetricOnly || attrMap.MetricTypeId > 0;
                            double attrMetricVal = 0;
                            // A failed conversion leaves metricParsed false and suppresses the
                            // metric, while the raw value can still go out as an attribute.
                            var metricParsed = isMetricColumn && TryToDouble(attrValue, out attrMetricVal);

                            // A metricOnly column whose metric emits nothing would drop the
                            // value silently; announce it once per script+column.
                            if (attrMap.MetricOnly
                                && (attrMap.MetricTypeId <= 0 || !metricParsed)
                                && _warnedSilentMetricDropKeys.TryAdd($"{script.ScriptId}|{colName}", 0))
                            {
                                _logger.LogWarning(
                                    "Script '{Script}' column '{Column}' is metricOnly but emitted no metric ({Reason}) — the value is dropped every cycle. Fix the catalogue mapping (metricTypeId) or the column's type.",
                                    script.ScriptId, colName, attrMap.MetricTypeId <= 0 ? "no metricTypeId resolved" : "value not numeric");
                            }

                            // The metric takes the row's timestamp, and both its name and type
                            // name are the attribute path.
                            if (attrMap.MetricTypeId > 0 && metricParsed)
                            {
                                lock (payloadLock)
                                {
                                    payload.Metrics.Add(new Metric
                                    {
                                        ResourceExternalId = resourceExternalId,
                                        Name = attrMap.AttributePath,
                                        Value = attrMetricVal,
                                        TimestampUtc = rowTs,
                                        MetricTypeId = attrMap.MetricTypeId,
                                        MetricTypeName = attrMap.AttributePath,
                                    });
                                }
                            }

                            if (!attrMap.MetricOnly)
                            {
                                lock (payloadLock)
                                {
                                    // The raw reader value is passed to PayloadBuilder
                                    // unconverted, with the script ID attached.
                                    PayloadBuilder.AddAttribute(payload, resourceExternalId,
                                        attrMap.AttributePath, attrValue, attrMap.AttributeTypeId,
                                        attributeTypeName: attrMap.AttributePath, scriptId: script.ScriptId);
                                }
                            }
                        }
                    }
                }
            }
        }
        // rowCount includes rows later skipped for a missing leaf identifier or suppressed by
        // ownership, since it is incremented before those checks.
        return (rowCount, maxSourceTs);
    }

    /// <summary>
    /// Empty inputs never match, and a type matches only as a whole segment between two slashes, so
    /// a type appearing only as the final segment, with no slash after it, is not found.
    /// </summary>
    internal static bool PathContainsResourceType(string externalId, string resourceType)
    {
        // Segment match: `/server/` must not match `/server_groups/`.
        if (string.IsNullOrEmpty(externalId) || string.IsNullOrEmpty(resourceType)) return false;
        return externalId.Contains($"/{resourceType}/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Emits one log row for the current result-set row, reading each mapped column off the
    /// row. Timestamp falls back to the wall clock; severity falls back to the mapping's
    /// default. The log is attributed to the row's resolved resource.
    /// </summary>
    private static void EmitLog(
        DbDataReader reader,
        Dictionary<string, int> columnIndex,
        string resourceExternalId,
        ResultMappingParser.ParsedLogMapping map,
        CollectionPayload payload,
        object payloadLock)
    {
        // A declared column's value, or null when the column is absent from the
        // result set or null on this row.
        object? Read(string? col) =>
            !string.IsNullOrEmpty(col) && columnIndex.TryGetValue(col, out var i) && !reader.IsDBNull(i)
                ? reader.GetValue(i)
                : null;

        // A missing or NULL timestamp column passes null to ToUtc together with the current time
        // as fallback.
        var ts = Contracts.LogFieldUtil.ToUtc(Read(map.TimestampColumn), DateTime.UtcNow);

        var severity = map.DefaultSeverityNumber;
        var sevValue = Read(map.SeverityColumn);
        // A severity value is truncated to int before the scheme maps it, so 9.7 becomes 9; a
        // value TryToDouble cannot convert keeps the mapping's default.
        if (sevValue is not null && TryToDouble(sevValue, out var sevDouble))
            severity = Contracts.LogFieldUtil.ResolveOtelSeverity((int)sevDouble, map.SeverityScheme);

        // Body and scope are the value's ToString, or null when the column is missing or NULL.
        var body = Read(map.BodyColumn)?.ToString();
        var scopeName = Read(map.ScopeColumn)?.ToString();

        string? attributesJson = null;
        // Only non-NULL attribute columns are serialised, keyed by the column name as the mapping
        // spells it; with none present AttributesJson stays null rather than an empty object.
        if (map.AttributeColumns.Count > 0)
        {
            var attrs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in map.AttributeColumns)
            {
                var v = Read(col);
                if (v is not null) attrs[col] = v;
            }
            if (attrs.Count > 0) attributesJson = System.Text.Json.JsonSerializer.Serialize(attrs);
        }

        lock (payloadLock)
        {
            payload.Logs.Add(new LogEntry
            {
                ResourceExternalId = resourceExternalId,
                TimestampUtc = ts,
                SeverityNumber = severity,
                Body = body,
                Source = map.Source,
                ScopeName = scopeName,
                AttributesJson = attributesJson,
            });
        }
    }

    /// <summary>
    /// Row metrics and log severities share this one conversion through NumericCoercion.
    /// </summary>
    private static bool TryToDouble(object value, out double result) =>
        NumericCoercion.TryToDouble(value, out result);

    /// <summary>True when the script body or any of its variants references the {since_last_run} placeholder.</summary>
    internal static bool UsesSinceLastRun(ConnectorScript script)
    {
        // The main body is checked first; any variant whose query contains the placeholder also
        // counts, and null variants or queries are passed over.
        if (IsSinceLastRunText(script.Script)) return true;
        var variants = script.QueryVariants;
        if (variants is not null)
        {
            foreach (var variant in variants)
            {
                if (IsSinceLastRunText(variant?.Query)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matches the opening brace and name without the closing brace, so any placeholder beginning
    /// with {since_last_run counts, case-insensitively.
    /// </summary>
    internal static bool IsSinceLastRunText(string? sql)
        => !string.IsNullOrEmpty(sql) && sql.Contains("{since_last_run", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Human-readable name for a script's denied grant, for the permission-gap summary
    /// — "read access to the &lt;db&gt; database" when any required privilege carries a
    /// database, otherwise a script-id fallback.
    /// </summary>
    private static string DeniedGrantDisplayName(ConnectorScript script)
    {
        // Only the first privilege naming a non-blank database is used, so a script needing
        // several databases names just one in the summary.
        var anyDb = script.RequiredPrivileges?.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Database))?.Database;
        if (!string.IsNullOrWhiteSpace(anyDb))
        {
            return $"read access to the {anyDb} database";
        }
        return $"read access for {script.ScriptId}";
    }
}
