/*
 * Runs one caller-supplied SQL statement once for each named index of each user table in each SQL
 * Server container, and hands every result reader to a callback. RunAsync lists containers through
 * PerContainerExecutor and starts one task per container, with a semaphore capping how many run at
 * once. Each task lists its tables through PerTableExecutor, then walks tables and indexes one
 * after another on a single session. Per-index and per-container errors go to an optional
 * callback, while cancellation and recognised open failures end the run.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace prineVio.Database;

public static class PerIndexExecutor
{
    /// <summary>
    /// Returns an empty list without connecting for any engine that does not normalize to "mssql";
    /// otherwise opens a session on the database-scoped string, lists the indexes and disposes the
    /// session.
    /// </summary>
    public static async Task<IReadOnlyList<(string Name, int IndexId)>> ListUserIndexesAsync(string dbType, string dbScopedConnectionString, int objectId, CancellationToken ct = default)
    {
        var normalized = DatabaseConnectionFactory.Normalize(dbType);
        if (normalized != "mssql")
            return Array.Empty<(string, int)>();

        await using var session = await MonitoredSqlSession.OpenAsync(normalized, dbScopedConnectionString, ct);
        return await ListUserIndexesAsync(session, objectId, ct);
    }

    /// <summary>
    /// Takes the caller's open session so RunAsync can list indexes for many tables without
    /// reconnecting each time.
    /// </summary>
    private static async Task<IReadOnlyList<(string Name, int IndexId)>> ListUserIndexesAsync(
        MonitoredSqlSession session,
        int objectId,
        CancellationToken ct)
    {
        // index_id > 0 drops the heap row (index_id 0) of sys.indexes and unnamed rows are
        // filtered in SQL; the command gets a 10-second timeout and a 200 ms lock timeout.
        await using var cmd = session.CreateCommand(
            "SELECT name, index_id\r\n" +
            "FROM   sys.indexes\r\n" +
            "WHERE  object_id = @object_id\r\n" +
            "  AND  index_id > 0\r\n" +
            "  AND  name IS NOT NULL",
            10,
            200);

        var param = cmd.CreateParameter();
        param.ParameterName = "@object_id";
        param.DbType = DbType.Int32;
        param.Value = objectId;
        cmd.Parameters.Add(param);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var indexes = new List<(string, int)>();

        while (await reader.ReadAsync(ct))
        {
            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
            {
                indexes.Add((reader.GetString(0), reader.GetInt32(1)));
            }
        }

        return indexes;
    }

    public static async Task RunAsync(
        string dbType,
        string connectionString,
        string sql,
        Func<string, string, string, DbDataReader, CancellationToken, Task> perIndexHandler,
        int parallelism = 4,
        int timeoutSeconds = 30,
        Func<string, string, string, Exception, Task>? onIndexFailed = null,
        int? lockTimeoutMs = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(perIndexHandler);
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // Out-of-range settings are coerced rather than rejected: parallelism 0 becomes 1, and a
        // timeoutSeconds of 0 or -5 becomes 30.
        if (parallelism < 1) parallelism = 1;
        if (timeoutSeconds < 1) timeoutSeconds = 30;

        // There is no container filter here; an unknown engine yields no containers and the method
        // returns without work.
        var containers = await PerContainerExecutor.ListContainersAsync(dbType, connectionString, ct);
        if (containers.Count == 0) return;

        using var gate = new SemaphoreSlim(parallelism);
        var tasks = new List<Task>(containers.Count);
        foreach (var db in containers)
        {
            var capturedDb = db;
            ct.ThrowIfCancellationRequested();
            tasks.Add(Task.Run(async () =>
            {
                // The wait sits outside the try whose finally releases, so a wait cancelled before
                // getting a slot never releases one it did not take.
                await gate.WaitAsync(ct);
                try
                {
                    try
                    {
                        var dbScopedCs = ConnectionStringHelper.WithDatabase(dbType, connectionString, capturedDb);
                        // Table listing opens its own short-lived session and returns nothing for
                        // engines other than SQL Server, so no index query runs there, though a
                        // session is still opened below.
                        var tables = await PerTableExecutor.ListUserTablesAsync(dbType, dbScopedCs, ct);

                        // One session serves every table and index of this container in turn, so
                        // queries within a container never overlap.
                        await using var session = await MonitoredSqlSession.OpenAsync(dbType, dbScopedCs, ct);

                        foreach (var (tableName, tableId) in tables)
                        {
                            var indexes = await ListUserIndexesAsync(session, tableId, ct);

                            foreach (var index in indexes)
                            {
                                try
                                {
                                    // A fresh command per index binds four parameters,
                                    // @database_name, @object_id (the table id), @index_name and
                                    // @index_id; string sizes equal the value length, for example
                                    // 5 for "Sales".
                                    await using var command = session.CreateCommand(sql, timeoutSeconds, lockTimeoutMs);
                                    {
                                        var param = command.CreateParameter();
                                        param.ParameterName = "@database_name";
                                        param.DbType = DbType.String;
                                        param.Size = capturedDb.Length;
                                        param.Value = capturedDb;
                                        command.Parameters.Add(param);
                                    }

                                    {
                                        var param = command.CreateParameter();
                                        param.ParameterName = "@object_id";
                                        param.DbType = DbType.Int32;
                                        param.Value = tableId;
                                        command.Parameters.Add(param);
                                    }

                                    {
                                        var param = command.CreateParameter();
                                        param.ParameterName = "@index_name";
                                        param.DbType = DbType.String;
                                        param.Size = index.Name.Length;
                                        param.Value = index.Name;
                                        command.Parameters.Add(param);
                                    }

                                    {
                                        var param = command.CreateParameter();
                                        param.ParameterName = "@index_id";
                                        param.DbType = DbType.Int32;
                                        param.Value = index.IndexId;
                                        command.Parameters.Add(param);
                                    }

                                    await using var reader = await command.ExecuteReaderAsync(ct);
                                    await perIndexHandler(capturedDb, tableName, index.Name, reader, ct);
                                }
                                catch (Exception ex)
                                {
                                    // One index's failure is reported, or silently dropped when
                                    // there is no callback, and the loop moves on to the next
                                    // index.
                                    if (onIndexFailed is not null)
                                        await onIndexFailed(capturedDb, tableName, index.Name, ex);
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Run cancellation propagates and faults the task instead of being
                        // reported as a container failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A recognised connection-open failure is replaced by the built exception
                        // and thrown, faulting this task so it surfaces from Task.WhenAll.
                        if (DatabaseConnectionOpenErrors.TryBuildOpenFailure(ex, connectionString, databaseName: capturedDb, out var openFailure))
                            throw openFailure;
                        // Other container-level errors are reported with dbType in the table
                        // argument and the literal "database" in the index argument.
                        if (onIndexFailed is not null)
                            await onIndexFailed(capturedDb, dbType, "database", ex);
                    }
                }
                finally
                {
                    // Releases the slot on every path after acquisition, letting the next queued
                    // container start.
                    gate.Release();
                }
            }, ct));
        }

        // Waits for every container task; if any faulted, the first exception is rethrown after
        // all have finished.
        await Task.WhenAll(tasks);
    }
}
