namespace prineVio.Collector.Core.Change;

/// <summary>
/// The T-SQL for the change capture session, generated from the DISCOVERED capabilities
/// rather than hard-coded per version, plus the name of the session SQL Server
/// pre-creates (`AlwaysOn_health`).
/// </summary>
public static class ChangeSessionDefinition
{
    public const string BuiltinAlwaysOnHealthSession = "AlwaysOn_health";

    /// <summary>
    /// The `ddl_phase` value that keeps only committed DDL.
    /// </summary>
    public const int CommittedDdlPhase = 1;

    private static readonly string[] DdlEvents = ["object_created", "object_altered", "object_deleted"];
    private static readonly string[] OptionalEvents = ["database_file_size_change", "errorlog_written"];

    private const string DdlActions =
        "sqlserver.client_app_name, sqlserver.client_hostname, sqlserver.server_principal_name, " +
        "sqlserver.database_name, sqlserver.session_id, sqlserver.transaction_id";

    /// <summary>
    /// The <c>CREATE EVENT SESSION</c> statement, or <c>null</c> when none of the DDL
    /// events is available on this instance — a real configuration, not a fault.
    /// </summary>
    public static string? BuildCreateSessionSql(
        string sessionName,
        ChangeSourceCapabilities capabilities,
        string collectorAppName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentException.ThrowIfNullOrWhiteSpace(collectorAppName);

        // Only DDL events decide whether a session exists; optional events are never created
        // alone.
        var ddl = DdlEvents.Where(capabilities.AvailableEvents.Contains).ToList();
        if (ddl.Count == 0)
        {
            return null;
        }

        var clauses = new List<string>();

        foreach (var name in ddl)
        {
            clauses.Add(
                $"ADD EVENT sqlserver.{name} (\r\n" +
                $"    ACTION ({DdlActions})\r\n" +
                $"    WHERE ([ddl_phase] = {CommittedDdlPhase}\r\n" +
                $"       AND [sqlserver].[is_system] = 0\r\n" +
                $"       AND [sqlserver].[client_app_name] <> {Literal(collectorAppName)}))");
        }

        if (capabilities.AvailableEvents.Contains("database_file_size_change"))
        {
            clauses.Add(
                "ADD EVENT sqlserver.database_file_size_change (\r\n" +
                "    ACTION (sqlserver.client_app_name, sqlserver.server_principal_name,\r\n" +
                "            sqlserver.database_name, sqlserver.session_id))");
        }

        if (capabilities.AvailableEvents.Contains("errorlog_written"))
        {
            clauses.Add(
                "ADD EVENT sqlserver.errorlog_written (\r\n" +
                "    ACTION (sqlserver.server_principal_name))");
        }

        // Clauses are joined by a comma and LF while the clause bodies use CRLF, so the statement
        // mixes line endings.
        var clausesSql = string.Join(",\n", clauses);

        return $"""
            CREATE EVENT SESSION [{Escape(sessionName)}] ON SERVER
            {clausesSql}
            ADD TARGET package0.event_file (
                SET filename            = N'{Escape(sessionName)}.xel',
                    max_file_size       = 64,
                    max_rollover_files  = 8)
            WITH (
                MAX_MEMORY                  = 8192 KB,
                EVENT_RETENTION_MODE        = ALLOW_SINGLE_EVENT_LOSS,
                MAX_DISPATCH_LATENCY        = 5 SECONDS,
                MAX_EVENT_SIZE              = 0 KB,
                MEMORY_PARTITION_MODE       = NONE,
                TRACK_CAUSALITY             = OFF,
                STARTUP_STATE               = ON);
            """;
    }

    /// <summary>
    /// Every event NAME the builder above authors, regardless of what is available on a
    /// given instance.
    /// </summary>
    public static IReadOnlySet<string> AllAuthoredEvents { get; } = new HashSet<string>(
        [.. DdlEvents, .. OptionalEvents],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every event name the builder would author NOW, given the capabilities it can see.
    /// Derived from the builder's own lists, never restated.
    /// </summary>
    public static IReadOnlySet<string> DesiredEvents(ChangeSourceCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Uses the same two lists as the builder, so adding an event to either list changes both
        // outputs together.
        foreach (var name in DdlEvents.Concat(OptionalEvents))
        {
            if (capabilities.AvailableEvents.Contains(name))
            {
                desired.Add(name);
            }
        }

        return desired;
    }

    public static string BuildDropSessionSql(string sessionName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);

        return $"""
            IF EXISTS (SELECT 1 FROM sys.server_event_sessions WHERE name = N'{Escape(sessionName)}')
                DROP EVENT SESSION [{Escape(sessionName)}] ON SERVER;
            """;
    }

    /// <summary>
    /// `STARTUP_STATE = ON` is set at create, so the engine brings the session up on every
    /// restart by itself.
    /// </summary>
    public static string BuildStartSessionSql(string sessionName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);

        return $"ALTER EVENT SESSION [{Escape(sessionName)}] ON SERVER STATE = START;";
    }

    /// <summary>
    /// Doubling ] keeps the bracketed identifier closed, and doubling ' keeps the N'' literal forms
    /// closed, since the same result is used in both.
    /// </summary>
    private static string Escape(string identifier) => identifier.Replace("]", "]]").Replace("'", "''");

    private static string Literal(string value) => "N'" + value.Replace("'", "''") + "'";
}
