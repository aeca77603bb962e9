using System.Data.Common;

namespace prineVio.Database;

/// <summary>
/// A connection dedicated to bounded collection metadata reads, with a lock timeout
/// prepended to commands on request and reset on dispose — a connection returned to
/// the pool must never carry <c>LOCK_TIMEOUT</c>.
/// </summary>
/// <remarks>
/// <para>
/// The default metadata timeout is <b>200 ms</b>: a lock taking longer than
/// <see cref="MetadataLockTimeoutMs"/> means contention worth skipping, not waiting on.
/// </para>
/// </remarks>
public sealed class MonitoredSqlSession : IAsyncDisposable
{
    /// <summary>
    /// Milliseconds, fed into SET LOCK_TIMEOUT; the catalogue command timeout is in seconds.
    /// </summary>
    public const int MetadataLockTimeoutMs = 200;
    public const int CatalogueCommandTimeoutSeconds = 10;

    private readonly DbConnection _connection;
    private readonly bool _supportsLockTimeout;
    /// <summary>
    /// Set once any command received a lock timeout, so dispose knows a reset is needed.
    /// </summary>
    private bool _lockTimeoutApplied;

    private MonitoredSqlSession(DbConnection connection, bool supportsLockTimeout)
    {
        _connection = connection;
        _supportsLockTimeout = supportsLockTimeout;
    }

    /// <summary>The underlying connection, for callers that own command execution themselves.</summary>
    public DbConnection Connection => _connection;

    /// <summary>
    /// Opens a session; lock timeouts are supported on SQL Server only.
    /// </summary>
    public static async Task<MonitoredSqlSession> OpenAsync(string dbType, string connectionString, CancellationToken ct = default)
    {
        var normalized = DatabaseConnectionFactory.Normalize(dbType);
        var connection = await DatabaseConnectionFactory.CreateAndOpenAsync(normalized, connectionString, ct);
        // The normalised type decides lock-timeout support, so only SQL Server sessions get the
        // prefix.
        return new MonitoredSqlSession(connection, normalized == "mssql");
    }

    /// <summary>
    /// Builds a bounded command. When <paramref name="lockTimeoutMs"/> is non-negative the
    /// command's batch declares <c>SET LOCK_TIMEOUT {ms};</c> first, so the two statements
    /// travel in one round trip.
    /// </summary>
    public DbCommand CreateCommand(string sql, int timeoutSeconds, int? lockTimeoutMs = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        var command = _connection.CreateCommand();
        command.CommandText = ApplyLockTimeout(sql, lockTimeoutMs);
        // Zero or negative timeouts fall back to 30 seconds instead of meaning unlimited.
        command.CommandTimeout = timeoutSeconds > 0 ? timeoutSeconds : 30;
        return command;
    }

    private string ApplyLockTimeout(string sql, int? lockTimeoutMs)
    {
        var prepared = WithLockTimeout(sql, lockTimeoutMs, _supportsLockTimeout);
        // A reference check suffices because WithLockTimeout returns the same instance whenever it
        // adds nothing.
        if (!ReferenceEquals(prepared, sql))
            _lockTimeoutApplied = true;
        return prepared;
    }

    /// <summary>
    /// <c>LOCK_TIMEOUT</c> is T-SQL-only; non-SQL-Server sessions pass through untouched.
    /// </summary>
    internal static string WithLockTimeout(string sql, int? lockTimeoutMs, bool supportsLockTimeout)
    {
        // A negative or missing value adds nothing; zero is kept and makes a blocked lock fail at
        // once.
        if (!supportsLockTimeout || lockTimeoutMs is null or < 0)
            return sql;
        // SQL that already sets a lock timeout is left alone so the caller's value is not
        // overridden.
        if (sql.Contains("SET LOCK_TIMEOUT", StringComparison.OrdinalIgnoreCase))
            return sql;

        return $"SET LOCK_TIMEOUT {lockTimeoutMs.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)};\n{sql}";
    }

    public async ValueTask DisposeAsync()
    {
        // The reset runs before dispose so the pooled connection does not keep the session
        // setting; -1 means wait indefinitely.
        if (_lockTimeoutApplied)
        {
            try
            {
                if (_connection.State == System.Data.ConnectionState.Open)
                {
                    await using var reset = _connection.CreateCommand();
                    reset.CommandText = "SET LOCK_TIMEOUT -1;";
                    reset.CommandTimeout = 5;
                    // No token is passed, so the reset cannot be cancelled; its 5-second timeout
                    // is the only bound.
                    await reset.ExecuteNonQueryAsync();
                }
            }
            catch
            {
                // Resetting a faulted connection is not worth an error; the connection is
                // disposed right after.
            }

            _lockTimeoutApplied = false;
        }

        await _connection.DisposeAsync();
    }
}
