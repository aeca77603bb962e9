using System.Text;
using Alvavan.Shared.Logging;
using prineVio.Database;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// Creates, starts and removes the collector's own <c>SQL Server</c> extended-events
/// session — the change-feed event source.
/// </summary>
/// <remarks>
/// <para>
/// Only the session under <see cref="OwnedSessionName"/> is ever created, started,
/// recreated or dropped. A session under any other name, or one carrying events this
/// collector does not author, is read as it stands and never altered.
/// </para>
/// <para>
/// Every live read is wrapped: a failure is logged and reported as an outcome rather than
/// thrown, so the caller can fall back to scheduled polling. Cancellation still propagates.
/// </para>
/// </remarks>
public class ChangeSessionInstaller
{
    private readonly IAfLogger<ChangeSessionInstaller> _logger;

    /// <summary>
    /// Azure SQL <c>EngineEdition</c> for a single Azure SQL database.
    /// </summary>
    private const int AzureSqlDatabaseEngineEdition = 5;

    /// <summary>
    /// Azure SQL <c>EngineEdition</c> for a managed instance.
    /// </summary>
    private const int AzureSqlManagedInstanceEngineEdition = 8;

    /// <summary>
    /// The conventional name of the session this app creates and removes.
    /// </summary>
    public const string OwnedSessionName = "Alvavan_Change";

    public ChangeSessionInstaller(IAfLogger<ChangeSessionInstaller> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// Installs the collector's own session when there is not one, and reports what the
    /// server holds.
    /// </summary>
    /// <param name="connectionString">The collector's own (destination) connection string.</param>
    /// <param name="sessionName">The configured session name (normally <see cref="OwnedSessionName"/>).</param>
    /// <param name="capabilities">What the server was shown to permit.</param>
    /// <param name="collectorAppName">The collector's application name, passed to the session definition.</param>
    /// <returns>
    /// <see cref="SessionInstallOutcome.Installed"/> when it created and started it,
    /// <see cref="SessionInstallOutcome.AlreadyCurrent"/> when the server already holds
    /// the collector's own session, <see cref="SessionInstallOutcome.NotPossible"/> when
    /// the server cannot own one (Azure SQL), <see cref="SessionInstallOutcome.Held"/>
    /// when a session is held that the collector will not alter, and
    /// <see cref="SessionInstallOutcome.Failed"/> when the attempt failed.
    /// </returns>
    public virtual async Task<SessionInstallOutcome> EnsureAsync(
        string connectionString,
        string sessionName,
        ChangeSourceCapabilities capabilities,
        string collectorAppName,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);
        ArgumentNullException.ThrowIfNull(capabilities);

        // Neither Azure SQL Database nor Managed Instance can hold a session this collector owns.
        if (capabilities.EngineEdition is AzureSqlDatabaseEngineEdition or AzureSqlManagedInstanceEngineEdition)
            return SessionInstallOutcome.NotPossible;

        if (!capabilities.CanAlterEventSession)
            return SessionInstallOutcome.NotPossible;

        // Only the session this collector authors may be created or started. A session found
        // under any other name is read as it stands.
        if (!string.Equals(sessionName, OwnedSessionName, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("Change-feed session name '{Session}' is not the one this collector authors, so no session is created or modified; whatever exists under that name is read as it stands.", sessionName);
            return SessionInstallOutcome.AlreadyCurrent;
        }

        // A null definition means the capabilities cannot support the session, and it is reported
        // as not possible before any connection is opened.
        string? createSql = ChangeSessionDefinition.BuildCreateSessionSql(sessionName, capabilities, collectorAppName);
        if (createSql is null)
            return SessionInstallOutcome.NotPossible;

        IReadOnlySet<string> desiredEvents = ChangeSessionDefinition.DesiredEvents(capabilities);

        try
        {
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("mssql", connectionString, ct);

            var live = await ReadLiveStateAsync(conn, sessionName, ct);

            // The event sets compare case-insensitively, since the live set is built with an
            // ordinal ignore-case comparer; order and duplicates never matter.
            if (live.Exists && live.Events.SetEquals(desiredEvents))
            {
                // Already this definition. Starting it when it is stopped picks up an
                // operator who stopped a session this collector owns; beginning a session
                // that is already running is not re-run.
                if (!live.Running)
                    await ExecuteAsync(conn, ChangeSessionDefinition.BuildStartSessionSql(sessionName), ct);

                return SessionInstallOutcome.AlreadyCurrent;
            }

            // Reached only when the live event set differs from the desired one, so an owned
            // definition here is a stale version of the collector's own session.
            if (live.Exists && !IsOwnedDefinition(sessionName, live.Events))
            {
                // A session held under this name that this collector did not author, or one
                // that carries no events at all. It is left as it stands.
                _logger.LogInformation("Change-feed session '{Session}' was not authored by this collector (live events: {Live}), so it is read as it stands rather than recreated. Add the events this collector reads to that session if you want them collected.", sessionName, live.Events.Count == 0 ? "none" : string.Join(", ", live.Events.Order(StringComparer.Ordinal)));
                // A running foreign session still feeds events, so it counts as current; a stopped
                // one is reported as held because the collector will not start it.
                return live.Running ? SessionInstallOutcome.AlreadyCurrent : SessionInstallOutcome.Held;
            }

            if (live.Exists)
            {
                // The collector's own session carrying a different event set is recreated
                // exactly rather than tolerated.
                _logger.LogInformation("Change-feed session '{Session}' carries a different event set to the one this collector wants (live: {Live}; wanted: {Desired}); recreating it.", sessionName, live.Events.Count == 0 ? "none" : string.Join(", ", live.Events.Order(StringComparer.Ordinal)), string.Join(", ", desiredEvents.Order(StringComparer.Ordinal)));
                // The drop must come before the create, because a create under a name already in
                // use fails.
                await ExecuteAsync(conn, ChangeSessionDefinition.BuildDropSessionSql(sessionName), ct);
            }

            // Create and start run as separate statements with no transaction, so a failure after
            // the create leaves a stopped session that the next call starts or recreates.
            await ExecuteAsync(conn, createSql, ct);
            await ExecuteAsync(conn, ChangeSessionDefinition.BuildStartSessionSql(sessionName), ct);

            _logger.LogInformation("Installed change-feed session '{Session}' carrying {Count} event(s).", sessionName, desiredEvents.Count);
            return SessionInstallOutcome.Installed;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not install the change-feed session '{Session}'; the server stays on scheduled polling.", sessionName);
            return SessionInstallOutcome.Failed;
        }
    }

    /// <summary>
    /// Drops the collector's own session, when it is present and carries the
    /// collector's own definition.
    /// </summary>
    /// <remarks>
    /// A session that is absent, or one that is not this collector's own definition, is
    /// left untouched. Best-effort: a failure is logged and swallowed.
    /// </remarks>
    /// <returns><c>true</c> when the session was removed; <c>false</c> when there was nothing to remove or it could not.</returns>
    public virtual async Task<bool> RemoveAsync(string connectionString, string sessionName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);

        try
        {
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("mssql", connectionString, ct);

            // The same ownership test as install guards the drop, so a session under the owned
            // name carrying foreign events is never removed.
            var live = await ReadLiveStateAsync(conn, sessionName, ct);

            if (!live.Exists)
                return false;

            if (!IsOwnedDefinition(sessionName, live.Events))
            {
                // Not ours — drop nothing.
                _logger.LogInformation("Leaving change-feed session '{Session}' in place — this collector did not author it.", sessionName);
                return false;
            }

            // Dropping removes the definition whether or not the session is running, and a
            // DROP is the whole of the cleanup — there is no need to stop it first.
            await ExecuteAsync(conn, ChangeSessionDefinition.BuildDropSessionSql(sessionName), ct);
            _logger.LogInformation("Removed change-feed session '{Session}'.", sessionName);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove the change-feed session '{Session}'; it may need dropping by hand.", sessionName);
            return false;
        }
    }

    /// <summary>
    /// Whether a live session is the collector's own definition: held under the owned
    /// name and carrying only events the collector authors.
    /// </summary>
    public static bool IsOwnedDefinition(string sessionName, IReadOnlySet<string> liveEvents)
    {
        ArgumentNullException.ThrowIfNull(liveEvents);

        // Only the owned name can qualify, whatever events a session under another name carries.
        if (!string.Equals(sessionName, OwnedSessionName, StringComparison.OrdinalIgnoreCase))
            return false;

        // At least one event, and none that this collector does not author.
        return liveEvents.Count > 0 && liveEvents.IsSubsetOf(ChangeSessionDefinition.AllAuthoredEvents);
    }

    private sealed record LiveState(bool Exists, bool Running, IReadOnlySet<string> Events);

    /// <summary>
    /// Reads existence, running state and event names in one round trip over two result sets.
    /// </summary>
    private static async Task<LiveState> ReadLiveStateAsync(System.Data.Common.DbConnection conn, string sessionName, CancellationToken ct)
    {
        const string sql = """
            SELECT CAST(CASE WHEN s.name IS NULL THEN 0 ELSE 1 END AS INT) AS session_exists,
                   CAST(CASE WHEN r.name IS NULL THEN 0 ELSE 1 END AS INT) AS is_running
            FROM (SELECT @name AS name) AS q
            LEFT JOIN sys.server_event_sessions AS s ON s.name = q.name
            LEFT JOIN sys.dm_xe_sessions        AS r ON r.name = q.name;

            SELECT e.name
            FROM sys.server_event_sessions AS s
            JOIN sys.server_event_session_events AS e ON e.event_session_id = s.event_session_id
            WHERE s.name = @name;
            """;

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        AddParam(cmd, "@name", sessionName);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        bool exists = false;
        bool running = false;
        if (await reader.ReadAsync(ct))
        {
            // With no first row, both flags stay false and the session is treated as absent.
            exists = reader.GetInt32(0) == 1;
            running = reader.GetInt32(1) == 1;
        }

        // Ignore-case matching keeps events that differ only in casing from counting as a
        // different set.
        var events = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An absent session yields an empty second result set, so the event set stays empty.
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                if (!reader.IsDBNull(0))
                    events.Add(reader.GetString(0));
            }
        }

        return new LiveState(exists, running, events);
    }

    private static async Task ExecuteAsync(System.Data.Common.DbConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Session DDL is given a 60-second timeout instead of the provider default.
        cmd.CommandTimeout = 60;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static void AddParam(System.Data.Common.DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
