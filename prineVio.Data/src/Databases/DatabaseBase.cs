using System.Data.Common;
using System.Diagnostics;
using Alvavan.Shared.Logging;
using prineVio.Data.Models;
using prineVio.Data.Resilience;

namespace prineVio.Data.Databases;

/// <summary>
/// Base class for database implementations with common logging and error handling.
/// </summary>
public abstract class DatabaseBase : IDatabase
{
    protected readonly string ConnectionString;
    protected readonly int TimeoutSeconds;
    protected readonly int MaxRetryAttempts;
    protected readonly int RetryDelayMilliseconds;
    protected readonly IAfLogger? Logger;

    /// <summary>
    /// Gets the database type name for logging purposes.
    /// </summary>
    protected abstract string DatabaseTypeName { get; }

    /// <summary>
    /// Gets the SQL query to retrieve configuration settings.
    /// </summary>
    protected abstract string ConfigurationQuery { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseBase"/> class.
    /// </summary>
    /// <param name="connectionString">The database connection string.</param>
    /// <param name="timeoutSeconds">The command timeout in seconds (default: 30).</param>
    /// <param name="maxRetries">Maximum number of retry attempts for transient errors (default: 3).</param>
    /// <param name="retryDelayMs">Base delay in milliseconds between retries (default: 1000ms).</param>
    /// <param name="logger">Optional logger instance.</param>
    protected DatabaseBase(
        string connectionString,
        int timeoutSeconds = 30,
        int maxRetries = 3,
        int retryDelayMs = 1000,
        IAfLogger? logger = null)
    {
        // Pooling settings are merged in once here, so every connection created later shares one
        // normalized string and therefore one pool.
        ConnectionString = EnsureConnectionPooling(connectionString);
        TimeoutSeconds = timeoutSeconds;
        // Passed through unchanged to RetryHelper, along with the delay, so range rules for these
        // values are whatever it applies.
        MaxRetryAttempts = maxRetries;
        RetryDelayMilliseconds = retryDelayMs;
        Logger = logger;
    }

    /// <summary>
    /// Tests the database connection.
    /// </summary>
    public virtual async Task<bool> TestConnectionAsync()
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            Logger?.LogInformation("Testing connection to {DatabaseType}", DatabaseTypeName);

            // Each attempt opens a fresh connection inside the lambda, so a failed attempt leaves
            // no half-open connection for the next one to reuse.
            await RetryHelper.ExecuteWithRetryAsync(
                async () =>
                {
                    using var connection = CreateConnection();
                    await connection.OpenAsync();
                },
                MaxRetryAttempts,
                RetryDelayMilliseconds,
                IsTransientError,
                Logger);

            stopwatch.Stop();
            Logger?.LogInformation(
                "Successfully connected to {DatabaseType} in {ElapsedMs}ms",
                DatabaseTypeName,
                stopwatch.ElapsedMilliseconds);

            return true;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Attempts reports the configured maximum, not the number actually made; a
            // non-transient error may stop after one.
            Logger?.LogError(
                ex,
                "Failed to connect to {DatabaseType} after {Attempts} attempts in {ElapsedMs}ms",
                DatabaseTypeName,
                MaxRetryAttempts,
                stopwatch.ElapsedMilliseconds);

            // Connection failures are reported as false rather than thrown, in contrast with
            // GetConfigurationAsync, which rethrows.
            return false;
        }
    }

    /// <summary>
    /// Gets configuration settings from the database.
    /// </summary>
    public virtual async Task<IEnumerable<ConfigurationResult>> GetConfigurationAsync()
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            Logger?.LogInformation("Fetching configuration from {DatabaseType}", DatabaseTypeName);

            var result = await RetryHelper.ExecuteWithRetryAsync<IEnumerable<ConfigurationResult>>(
                async () =>
                {
                    // The list is created inside the lambda so a retried attempt starts empty and
                    // never keeps rows from a failed attempt.
                    var configResults = new List<ConfigurationResult>();
                    using var connection = CreateConnection();
                    await connection.OpenAsync();

                    using var command = CreateCommand(connection, ConfigurationQuery);
                    command.CommandTimeout = TimeoutSeconds;

                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        configResults.Add(MapConfigurationResult(reader));
                    }

                    return configResults;
                },
                MaxRetryAttempts,
                RetryDelayMilliseconds,
                IsTransientError,
                Logger);

            stopwatch.Stop();
            Logger?.LogInformation(
                "Retrieved {Count} configurations from {DatabaseType} in {ElapsedMs}ms",
                result.Count(),
                DatabaseTypeName,
                stopwatch.ElapsedMilliseconds);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Logger?.LogError(
                ex,
                "Failed to fetch configuration from {DatabaseType} after {ElapsedMs}ms",
                DatabaseTypeName,
                stopwatch.ElapsedMilliseconds);

            // Rethrows after logging so callers see the original exception and stack trace.
            throw;
        }
    }

    /// <summary>
    /// Creates a database connection.
    /// </summary>
    protected abstract DbConnection CreateConnection();

    /// <summary>
    /// Creates a database command.
    /// </summary>
    protected abstract DbCommand CreateCommand(DbConnection connection, string query);

    /// <summary>
    /// Determines if an exception represents a transient error that should be retried.
    /// </summary>
    protected abstract bool IsTransientError(Exception ex);

    /// <summary>
    /// Maps a database reader row to a ConfigurationResult.
    /// </summary>
    protected virtual ConfigurationResult MapConfigurationResult(DbDataReader reader)
    {
        // Reads by ordinal, so a ConfigurationQuery must return Name, Value, Description and
        // DataType in that column order. Null Name or Value becomes an empty string; null
        // Description or DataType stays null.
        return new ConfigurationResult
        {
            Name = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
            Value = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            Description = reader.IsDBNull(2) ? null : reader.GetString(2),
            DataType = reader.IsDBNull(3) ? null : reader.GetString(3)
        };
    }

    /// <summary>
    /// Ensures connection pooling is enabled and properly configured in the connection string.
    /// </summary>
    protected abstract string EnsureConnectionPooling(string connectionString);
}
