using System.Data.Common;
using Alvavan.Shared.Logging;
using Oracle.ManagedDataAccess.Client;

namespace prineVio.Data.Databases;

/// <summary>
/// Oracle database implementation using Oracle.ManagedDataAccess.Core.
/// </summary>
public class OracleDatabase : DatabaseBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OracleDatabase"/> class.
    /// </summary>
    /// <param name="connectionString">The Oracle connection string.</param>
    /// <param name="timeoutSeconds">The command timeout in seconds (default: 30).</param>
    /// <param name="maxRetries">Maximum number of retry attempts for transient errors (default: 3).</param>
    /// <param name="retryDelayMs">Base delay in milliseconds between retries (default: 1000ms).</param>
    /// <param name="logger">Optional logger instance.</param>
    public OracleDatabase(
        string connectionString,
        int timeoutSeconds = 30,
        int maxRetries = 3,
        int retryDelayMs = 1000,
        IAfLogger<OracleDatabase>? logger = null)
        : base(connectionString, timeoutSeconds, maxRetries, retryDelayMs, logger)
    {
    }

    /// <inheritdoc />
    protected override string DatabaseTypeName => "Oracle";

    /// <inheritdoc />
    protected override string ConfigurationQuery => "\r\n        SELECT\r\n            NAME as Name,\r\n            VALUE as Value,\r\n            DESCRIPTION as Description,\r\n            TYPE as DataType\r\n        FROM V$PARAMETER";

    /// <inheritdoc />
    protected override DbConnection CreateConnection()
    {
        return new OracleConnection(ConnectionString);
    }

    /// <inheritdoc />
    protected override DbCommand CreateCommand(DbConnection connection, string query)
    {
        // The cast requires connections from CreateConnection; any other DbConnection throws
        // InvalidCastException.
        return new OracleCommand(query, (OracleConnection)connection);
    }

    /// <inheritdoc />
    protected override bool IsTransientError(Exception ex)
    {
        // Only OracleException is examined; any other exception type fails immediately without
        // retry.
        if (ex is not OracleException oracleException)
        {
            return false;
        }

        // Oracle transient error numbers
        // ORA-01033: ORACLE initialization or shutdown in progress
        // ORA-01034: ORACLE not available
        // ORA-01089: immediate shutdown in progress
        // ORA-03113: end-of-file on communication channel
        // ORA-03114: not connected to ORACLE
        // ORA-12150: TNS:unable to send data
        // ORA-12154: TNS:could not resolve the connect identifier specified
        // ORA-12157: TNS:internal network communication error
        // ORA-12170: TNS:Connect timeout occurred
        // ORA-12541: TNS:no listener
        // ORA-12543: TNS:destination host unreachable
        // ORA-12545: Connect failed because target host or object does not exist
        // ORA-12571: TNS:packet writer failure

        var transientErrorNumbers = new[]
        {
            1033, 1034, 1089, 3113, 3114, 12150, 12154, 12157,
            12170, 12541, 12543, 12545, 12571
        };

        // Matches OracleException.Number against the listed ORA codes without their leading zeros,
        // e.g. ORA-03113 is 3113.
        return transientErrorNumbers.Contains(oracleException.Number);
    }

    /// <inheritdoc />
    protected override string EnsureConnectionPooling(string connectionString)
    {
        var builder = new OracleConnectionStringBuilder(connectionString);

        // Enable connection pooling if not explicitly disabled
        if (!connectionString.Contains("Pooling", StringComparison.OrdinalIgnoreCase))
        {
            builder.Pooling = true;
        }

        // Set reasonable pool size limits if not specified
        if (!connectionString.Contains("Max Pool Size", StringComparison.OrdinalIgnoreCase))
        {
            builder.MaxPoolSize = 100;
        }

        if (!connectionString.Contains("Min Pool Size", StringComparison.OrdinalIgnoreCase))
        {
            builder.MinPoolSize = 0;
        }

        // The builder re-emits the string in its own normalized form.
        return builder.ConnectionString;
    }
}
