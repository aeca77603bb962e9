using System.Data.Common;

using Microsoft.Data.SqlClient;

using MySqlConnector;

using Npgsql;

using Oracle.ManagedDataAccess.Client;

namespace prineVio.Database;

/// <summary>
/// Every connection this library opens goes through Create, so the application-name stamp and the
/// type normalisation apply uniformly.
/// </summary>
public static class DatabaseConnectionFactory
{
    /// <summary>
    /// The canonical loopback host; <see cref="NormalizeDataSource"/> maps
    /// <c>.</c>/<c>(local)</c>/<c>127.0.0.1</c>/<c>::1</c> onto it.
    /// </summary>
    public const string CanonicalLoopbackHost = "localhost";

    /// <summary>
    /// The application name stamped onto every monitoring connection, so an ops
    /// team running <c>SELECT program_name FROM sys.dm_exec_sessions</c> can
    /// distinguish our connections from application traffic.
    /// </summary>
    public static string? ApplicationName { get; set; }

    /// <summary>
    /// The type is normalised before the switch, so an unknown spelling reaches the default arm in
    /// lower case and throws ArgumentException naming dbType.
    /// </summary>
    public static DbConnection Create(string dbType, string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        var engine = Normalize(dbType);
        // Stamping happens before construction because the provider parses the string in its
        // constructor.
        connectionString = WithApplicationName(engine, connectionString);

        DbConnection conn = engine switch
        {
            "mssql"    => new SqlConnection(connectionString),
            "oracle"   => new OracleConnection(connectionString),
            "postgres" => new NpgsqlConnection(connectionString),
            "mysql"    => new MySqlConnection(connectionString),
            _          => throw new ArgumentException($"Unsupported database type: '{dbType}'", nameof(dbType)),
        };

        return conn;
    }

    /// <summary>
    /// Stamps the configured <see cref="ApplicationName"/> onto a connection
    /// string that does not already carry one, preserving every other keyword
    /// verbatim. A no-op when no application name is configured, the engine is
    /// neither SQL Server nor PostgreSQL, the string carries one already, or the
    /// string does not parse as keyword/value pairs — such strings are returned
    /// untouched rather than mangled.
    /// </summary>
    internal static string WithApplicationName(string normalizedDbType, string connectionString)
    {
        var appName = ApplicationName;
        if (string.IsNullOrWhiteSpace(appName)) return connectionString;
        // Only SQL Server and PostgreSQL get the name; Oracle and MySQL strings pass through
        // unchanged.
        if (normalizedDbType is not ("mssql" or "postgres")) return connectionString;

        try
        {
            // The generic builder only checks for keywords; the provider-specific builders below
            // do the rewrite, and they may reorder or re-spell keywords.
            var raw = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // A string without any keywords is not a keyword set and must not be rewritten.
            if (raw.Count == 0) return connectionString;
            // An existing name under any of the three accepted spellings wins over the configured
            // one.
            if (HasApplicationName(raw)) return connectionString;

            return normalizedDbType == "mssql"
                ? new SqlConnectionStringBuilder(connectionString) { ApplicationName = appName }.ConnectionString
                : new NpgsqlConnectionStringBuilder(connectionString) { ApplicationName = appName }.ConnectionString;
        }
        catch (ArgumentException)
        {
            // Not a valid keyword/value connection string; use it as-is and let the
            // provider decide.
            return connectionString;
        }
    }

    /// <summary>
    /// ContainsKey on DbConnectionStringBuilder is case-insensitive, so "application name" also
    /// matches.
    /// </summary>
    private static bool HasApplicationName(DbConnectionStringBuilder raw)
        => raw.ContainsKey("Application Name") || raw.ContainsKey("ApplicationName") || raw.ContainsKey("app");

    public static async Task<DbConnection> CreateAndOpenAsync(string dbType, string connectionString, CancellationToken ct = default)
    {
        // The connection is disposed if opening fails, so a caller never receives an unopened
        // connection it must clean up.
        var conn = Create(dbType, connectionString);
        try
        {
            await conn.OpenAsync(ct);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
    }

    public static async Task<bool> TestConnectionAsync(string dbType, string connectionString, CancellationToken ct = default)
    {
        var result = await ProbeAsync(dbType, connectionString, ct);
        return result.Ok;
    }

    /// <summary>
    /// Opens a connection, runs a trivial <c>SELECT 1</c>, and reports whether the
    /// path works along with how long it took. Never throws for an ordinary
    /// failure — that outcome is reported through
    /// <see cref="ConnectionProbeResult"/>. Cancellation still propagates.
    /// </summary>
    public static async Task<ConnectionProbeResult> ProbeAsync(string dbType, string connectionString, CancellationToken ct = default)
    {
        // Latency covers open plus query, so a slow login counts toward it, not just the round
        // trip.
        var started = DateTime.UtcNow;
        try
        {
            var conn = await CreateAndOpenAsync(dbType, connectionString, ct);
            try
            {
                await using var cmd = conn.CreateCommand();
                // Oracle requires a FROM clause; the other engines accept a bare SELECT.
                cmd.CommandText = Normalize(dbType) == "oracle" ? "SELECT 1 FROM DUAL" : "SELECT 1";
                // Ten seconds bounds only the query; the open is bounded by the connection
                // string's own timeout.
                cmd.CommandTimeout = 10;
                await cmd.ExecuteScalarAsync(ct);

                var latency = DateTime.UtcNow - started;
                return ConnectionProbeResult.Success(latency, conn.ServerVersion);
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported, so a cancelled probe is never
            // recorded as a failed connection.
            throw;
        }
        catch (Exception ex)
        {
            var latency = DateTime.UtcNow - started;
            return ConnectionProbeResult.Failed(ex.Message, latency);
        }
    }

    public static async Task<System.Data.DataTable> ExecuteQueryAsync(string dbType, string connectionString, string sql, int timeoutSeconds = 30, CancellationToken ct = default)
    {
        // Disposal runs in reverse order: reader, then command, then connection, after the table
        // has fully loaded.
        await using var conn = await CreateAndOpenAsync(dbType, connectionString, ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText    = sql;
        cmd.CommandTimeout = timeoutSeconds;

        System.Data.DataTable dataTable = new();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Load drains the reader, so the whole result set is held in memory.
        dataTable.Load(reader);

        return dataTable;
    }

    /// <summary>
    /// Normalises the many spellings a caller might use for a database type down
    /// to the canonical key the rest of the code switches and compares on:
    /// <c>sqlserver</c>/<c>mssql</c>/<c>sql</c>,
    /// <c>postgresql</c>/<c>postgres</c>/<c>pg</c>, <c>mariadb</c>/<c>mysql</c>.
    /// </summary>
    public static string Normalize(string? dbType) => (dbType ?? "sqlserver").ToLowerInvariant() switch
    {
        "sqlserver" or "mssql" or "sql" => "mssql",
        "oracle"                        => "oracle",
        "postgresql" or "postgres" or "pg" => "postgres",
        "mysql" or "mariadb"            => "mysql",
        _ => dbType?.ToLowerInvariant() ?? "mssql"
    };

    /// <summary>
    /// True when a <see cref="NormalizeDataSource"/> result is the canonical
    /// loopback host — exactly <c>localhost</c> optionally carrying a port or an
    /// instance component. Any other host, including container service hosts and
    /// cloud endpoints, is an ordinary remote identity.
    /// </summary>
    public static bool IsCanonicalLoopback(string? normalizedDataSource)
    {
        // Null or empty input is never loopback, which covers the empty string NormalizeDataSource
        // returns for blank input.
        if (string.IsNullOrEmpty(normalizedDataSource))
            return false;

        // Only the part before the first comma is the host, so "localhost,1444" counts as
        // loopback.
        var commaIndex = normalizedDataSource.IndexOf(',');
        var hostPart = commaIndex >= 0
            ? normalizedDataSource[..commaIndex]
            : normalizedDataSource;

        return hostPart.Equals(CanonicalLoopbackHost, StringComparison.OrdinalIgnoreCase)
            || hostPart.StartsWith($"{CanonicalLoopbackHost}\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalises an entered dataSource so loopback spellings hash to one identity.
    /// Strips protocol prefixes, canonicalises loopback hosts to <c>localhost</c>
    /// (uppercasing their named instances), preserves other hosts, and drops the
    /// default port 1433.
    /// </summary>
    public static string NormalizeDataSource(string? dataSource)
    {
        if (string.IsNullOrWhiteSpace(dataSource))
            return string.Empty;

        var normalized = dataSource.Trim();
        // At most one prefix is stripped; "tcp:np:host" keeps "np:".
        foreach (var prefix in new[] { "tcp:", "np:", "lpc:", "admin:" })
        {
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[prefix.Length..].Trim();
                break;
            }
        }

        // Port is split off before instance because the comma follows the instance:
        // "host\\INST,1444".
        var port = "";
        var commaIndex = normalized.IndexOf(',');
        if (commaIndex >= 0)
        {
            port = normalized[(commaIndex + 1)..].Trim();
            normalized = normalized[..commaIndex];
        }

        var instance = "";
        var backslashIndex = normalized.IndexOf('\\');
        if (backslashIndex >= 0)
        {
            instance = normalized[(backslashIndex + 1)..].Trim();
            normalized = normalized[..backslashIndex];
        }

        var host = normalized.Trim();
        var isLoopback = host == "."
            || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || host.Equals(CanonicalLoopbackHost, StringComparison.OrdinalIgnoreCase)
            || host == "127.0.0.1"
            || host == "::1"
            || host == "[::1]";

        // Only loopback instance names are uppercased, so "(local)\\sqlexpress" and
        // ".\\SQLEXPRESS" both become "localhost\\SQLEXPRESS"; remote instance names keep their
        // case.
        if (isLoopback)
        {
            host = CanonicalLoopbackHost;
            if (instance.Length > 0)
                instance = instance.ToUpperInvariant();
        }

        var result = host;
        if (instance.Length > 0)
            result += "\\" + instance;
        if (port.Length > 0 && port != "1433")
            result += "," + port;
        return result;
    }
}
