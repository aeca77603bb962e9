using System.Data.Common;
using Alvavan.Shared.Logging;
using MySqlConnector;

namespace prineVio.Data.Databases;

/// <summary>
/// MySQL database implementation using MySqlConnector for both MySQL and MariaDB.
/// </summary>
public class MySqlDatabase : DatabaseBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MySqlDatabase"/> class.
    /// </summary>
    /// <param name="connectionString">The MySQL connection string.</param>
    /// <param name="timeoutSeconds">The command timeout in seconds (default: 30).</param>
    /// <param name="maxRetries">Maximum number of retry attempts for transient errors (default: 3).</param>
    /// <param name="retryDelayMs">Base delay in milliseconds between retries (default: 1000ms).</param>
    /// <param name="logger">Optional logger instance.</param>
    public MySqlDatabase(
        string connectionString,
        int timeoutSeconds = 30,
        int maxRetries = 3,
        int retryDelayMs = 1000,
        IAfLogger<MySqlDatabase>? logger = null)
        : base(connectionString, timeoutSeconds, maxRetries, retryDelayMs, logger)
    {
    }

    /// <inheritdoc />
    protected override string DatabaseTypeName => "MySQL";

    /// <inheritdoc />
    protected override string ConfigurationQuery => "\r\n        SELECT\r\n            VARIABLE_NAME AS Name,\r\n            VARIABLE_VALUE AS Value,\r\n            NULL AS Description,\r\n            'string' AS DataType\r\n        FROM performance_schema.global_variables";

    /// <inheritdoc />
    protected override DbConnection CreateConnection()
    {
        return new MySqlConnection(ConnectionString);
    }

    /// <inheritdoc />
    protected override DbCommand CreateCommand(DbConnection connection, string query)
    {
        // The cast requires connections from CreateConnection; any other DbConnection throws
        // InvalidCastException.
        return new MySqlCommand(query, (MySqlConnection)connection);
    }

    /// <inheritdoc />
    protected override bool IsTransientError(Exception ex)
    {
        // Only MySqlException is examined; timeouts or socket errors surfacing as other exception
        // types are never retried.
        if (ex is not MySqlException mySqlException)
        {
            return false;
        }

        // MySQL transient error codes
        // 1040: Too many connections
        // 1042: Can't get hostname for your address
        // 1043: Bad handshake
        // 1081: Can't create TCP/IP socket
        // 1152: Aborted connection
        // 1153: Got a packet bigger than 'max_allowed_packet'
        // 1203: User already has more than 'max_user_connections' active connections
        // 1205: Lock wait timeout exceeded
        // 1213: Deadlock found when trying to get lock
        // 2002: Can't connect to local server
        // 2003: Can't connect to MySQL server
        // 2006: Server has gone away
        // 2013: Lost connection to MySQL server during query
        // 2055: Lost connection to MySQL server

        var transientErrorNumbers = new[]
        {
            1040, 1042, 1043, 1081, 1152, 1153, 1154, 1155,
            1158, 1159, 1160, 1161, 1189, 1203, 1205, 1213,
            1836, 2002, 2003, 2006, 2013, 2055
        };

        // The list is rebuilt on each call; the codes are checked against MySqlException.Number,
        // and only this exact set is treated as transient.
        return transientErrorNumbers.Contains(mySqlException.Number);
    }

    /// <inheritdoc />
    protected override string EnsureConnectionPooling(string connectionString)
    {
        var builder = new MySqlConnectionStringBuilder(connectionString);

        // Enable connection pooling if not explicitly disabled
        if (!connectionString.Contains("Pooling", StringComparison.OrdinalIgnoreCase))
        {
            builder.Pooling = true;
        }

        // Set reasonable pool size limits if not specified
        if (!connectionString.Contains("Maximum Pool Size", StringComparison.OrdinalIgnoreCase) &&
            !connectionString.Contains("MaximumPoolSize", StringComparison.OrdinalIgnoreCase) &&
            !connectionString.Contains("Max Pool Size", StringComparison.OrdinalIgnoreCase) &&
            !connectionString.Contains("MaxPoolSize", StringComparison.OrdinalIgnoreCase))
        {
            builder.MaximumPoolSize = 100;
        }

        if (!connectionString.Contains("Minimum Pool Size", StringComparison.OrdinalIgnoreCase) &&
            !connectionString.Contains("MinimumPoolSize", StringComparison.OrdinalIgnoreCase) &&
            !connectionString.Contains("Min Pool Size", StringComparison.OrdinalIgnoreCase) &&
            !connectionString.Contains("MinPoolSize", StringComparison.OrdinalIgnoreCase))
        {
            builder.MinimumPoolSize = 0;
        }

        // The builder re-emits the string in its own normalized form, so the result may differ in
        // text from the input even when nothing was added.
        return builder.ConnectionString;
    }
}
