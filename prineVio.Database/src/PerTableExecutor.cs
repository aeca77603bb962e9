/*
 * Runs one caller-supplied SQL statement once for each user table of each SQL Server database, and
 * passes every result reader to a callback. RunAsync lists databases through PerContainerExecutor
 * and can filter both databases and tables by name. It then runs one task per database under a
 * semaphore that caps concurrency. Each task lists its tables with ListUserTablesAsync and queries
 * them one after another on a single session. Per-table and per-database errors go to
 * onTableFailed, while cancellation and recognised open failures end the run.
 */
using System.Data;
using System.Data.Common;
using System.Linq;

namespace prineVio.Database;

public static class PerTableExecutor
{
    /// <summary>
    /// Other engines get an empty list with no connection opened. Names come back schema-qualified,
    /// such as "dbo.Orders", and is_ms_shipped = 0 leaves out tables shipped with the server; the
    /// command gets a 10-second timeout and a 200 ms lock timeout.
    /// </summary>
    public static async Task<IReadOnlyList<(string Name, int TableId)>> ListUserTablesAsync(string dbType, string dbScopedConnectionString, CancellationToken ct = default)
    {
        var normalized = DatabaseConnectionFactory.Normalize(dbType);
        if (normalized != "mssql")
            return Array.Empty<(string, int)>();

        await using var session = await MonitoredSqlSession.OpenAsync(normalized, dbScopedConnectionString, ct);
        await using var cmd = session.CreateCommand(
            "SELECT s.name + '.' + t.name AS table_name,\r\n" +
            "       t.object_id            AS object_id\r\n" +
            "FROM   sys.tables t\r\n" +
            "INNER  JOIN sys.schemas s ON t.schema_id = s.schema_id\r\n" +
            "WHERE  t.is_ms_shipped = 0",
            10,
            200);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var tables = new List<(string, int)>();

        while (await reader.ReadAsync(ct))
        {
            // Rows with a NULL name or id are skipped.
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
            {
                tables.Add((reader.GetString(0), reader.GetInt32(1)));
            }
        }

        return tables;
    }

    /// <summary>
    /// Accepts null because RunAsync calls it from a finally that also runs when opening the
    /// session failed.
    /// </summary>
    internal static async ValueTask DisposeQuietlyAsync(MonitoredSqlSession? session)
    {
        if (session is null) return;
        try
        {
            await session.DisposeAsync();
        }
        catch
        {
            // Best-effort; do not replace the original failure being surfaced.
        }
    }

    public static async Task RunAsync(
        string dbType,
        string connectionString,
        string sql,
        Func<string, string, DbDataReader, CancellationToken, Task> perTableHandler,
        int parallelism = 4,
        int timeoutSeconds = 30,
        Func<string, string, Exception, Task>? onTableFailed = null,
        Func<string, IReadOnlyList<(string Name, int TableId)>, Task>? onDatabaseEnumerated = null,
        IReadOnlyCollection<string>? onlyDatabases = null,
        IReadOnlyCollection<string>? onlyTables = null,
        int? lockTimeoutMs = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(perTableHandler);
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // Parallelism below 1 becomes 1, and a timeout below 1 second becomes 30.
        if (parallelism < 1) parallelism = 1;
        if (timeoutSeconds < 1) timeoutSeconds = 30;

        // A null or empty filter means no filtering; matching ignores case.
        var wantedDatabases = onlyDatabases is { Count: > 0 }
            ? new HashSet<string>(onlyDatabases, StringComparer.OrdinalIgnoreCase)
            : null;
        // Table filter entries are compared with the schema-qualified name, so "DBO.ORDERS"
        // matches "dbo.Orders" but "Orders" matches nothing.
        var wantedTables = onlyTables is { Count: > 0 }
            ? new HashSet<string>(onlyTables, StringComparer.OrdinalIgnoreCase)
            : null;

        var databases = await PerContainerExecutor.ListContainersAsync(dbType, connectionString, ct);
        if (wantedDatabases is not null)
            databases = databases.Where(wantedDatabases.Contains).ToList();

        if (databases.Count == 0) return;

        using var gate = new SemaphoreSlim(parallelism);
        var tasks = new List<Task>(databases.Count);
        foreach (var db in databases)
        {
            var capturedDb = db;
            ct.ThrowIfCancellationRequested();
            tasks.Add(Task.Run(async () =>
            {
                // The slot is taken before the try whose finally releases it, so a cancelled wait
                // never releases a slot it did not acquire.
                await gate.WaitAsync(ct);
                try
                {
                    try
                    {
                        var dbScopedCs = ConnectionStringHelper.WithDatabase(dbType, connectionString, capturedDb);
                        var tables = await ListUserTablesAsync(dbType, dbScopedCs, ct);

                        if (wantedTables is not null)
                            tables = tables.Where(t => wantedTables.Contains(t.Name)).ToList();

                        // Receives the filtered table list before any table is queried, even when
                        // that list is empty.
                        if (onDatabaseEnumerated is not null)
                            await onDatabaseEnumerated(capturedDb, tables);

                        // Declared outside the try so the finally can dispose it; it stays null if
                        // OpenAsync throws.
                        MonitoredSqlSession? session = null;
                        try
                        {
                            session = await MonitoredSqlSession.OpenAsync(dbType, dbScopedCs, ct);

                            foreach (var table in tables)
                            {
                                try
                                {
                                    // A fresh command per table binds @database_name, @table_name
                                    // (schema-qualified) and @table_id, with string sizes equal to
                                    // the value length.
                                    await using var tableCommand = session.CreateCommand(sql, timeoutSeconds, lockTimeoutMs);
                                    {
                                        var param = tableCommand.CreateParameter();
                                        param.ParameterName = "@database_name";
                                        param.DbType = DbType.String;
                                        param.Size = capturedDb.Length;
                                        param.Value = capturedDb;
                                        tableCommand.Parameters.Add(param);
                                    }

                                    {
                                        var param = tableCommand.CreateParameter();
                                        param.ParameterName = "@table_name";
                                        param.DbType = DbType.String;
                                        param.Size = table.Name.Length;
                                        param.Value = table.Name;
                                        tableCommand.Parameters.Add(param);
                                    }

                                    {
                                        var param = tableCommand.CreateParameter();
                                        param.ParameterName = "@table_id";
                                        param.DbType = DbType.Int32;
                                        param.Value = table.TableId;
                                        tableCommand.Parameters.Add(param);
                                    }

                                    await using var tableReader = await tableCommand.ExecuteReaderAsync(ct);
                                    await perTableHandler(capturedDb, table.Name, tableReader, ct);
                                }
                                catch (Exception ex)
                                {
                                    // One table's failure is reported, or silently dropped without
                                    // a callback, and the next table still runs on the same
                                    // session.
                                    if (onTableFailed is not null)
                                        await onTableFailed(capturedDb, table.Name, ex);
                                }
                            }
                        }
                        finally
                        {
                            // Dispose errors are swallowed so they cannot replace an exception
                            // already leaving the try.
                            await DisposeQuietlyAsync(session);
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Run cancellation propagates rather than being reported.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A recognised connection-open failure is thrown as the built exception,
                        // faulting this task so it surfaces from Task.WhenAll.
                        if (DatabaseConnectionOpenErrors.TryBuildOpenFailure(ex, connectionString, databaseName: capturedDb, out var openFailure))
                            throw openFailure;

                        // Other database-level errors, such as a failed table listing, are
                        // reported with the literal "database" in the table argument.
                        if (onTableFailed is not null)
                            await onTableFailed(capturedDb, "database", ex);
                    }
                }
                finally
                {
                    // Releases the slot on every path once it was acquired, letting a waiting
                    // database start.
                    gate.Release();
                }
            }, ct));
        }

        // Waits for all databases; if any task faulted, the first exception is rethrown after
        // every task completes.
        await Task.WhenAll(tasks);
    }
}
