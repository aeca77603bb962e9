using System.Data.Common;

namespace prineVio.Database;

/// <summary>
/// Runs one query per container of a database server, with a bounded number of containers in flight
/// at once.
/// </summary>
public static class PerContainerExecutor
{
    public static Task<IReadOnlyList<string>> ListContainersAsync(string dbType, string connectionString, CancellationToken ct = default)
    {
        // An unsupported engine yields an empty list rather than an exception, so callers simply
        // see nothing to do.
        var engine = DatabaseEngine.For(dbType);
        return engine is null
            ? Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>())
            : engine.ListContainersAsync(connectionString, ct);
    }

    /// <summary>
    /// Runs the SAME query against every container of any supported engine in parallel,
    /// with at most <paramref name="parallelism"/> containers in flight. A failing container
    /// is reported via <paramref name="onDatabaseFailed"/> and skipped; cancellation aborts
    /// the whole run.
    /// <para>
    /// <paramref name="scopedTableName"/>: when set, the query for each container is built by
    /// <see cref="DriverSql.BuildTableSelect"/> instead of using <paramref name="sql"/>.
    /// </para>
    /// </summary>
    public static async Task RunAsync(
        string dbType,
        string connectionString,
        string sql,
        Func<string, DbDataReader, CancellationToken, Task> perDbHandler,
        int parallelism = 4,
        int timeoutSeconds = 30,
        Func<string, Exception, Task>? onDatabaseFailed = null,
        IReadOnlyCollection<string>? onlyContainers = null,
        string? scopedTableName = null,
        int? lockTimeoutMs = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(perDbHandler);
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // Out-of-range settings are clamped instead of rejected: parallelism 0 or negative becomes
        // 1, and a timeout below one second falls back to 30.
        if (parallelism < 1) parallelism = 1;
        if (timeoutSeconds < 1) timeoutSeconds = 30;

        var engine = DatabaseEngine.For(dbType);
        if (engine is null) return;

        IReadOnlyList<string> containers = await engine.ListContainersAsync(connectionString, ct);
        // A null or empty filter means every container; matching ignores case, and names not found
        // on the server are dropped without notice.
        if (onlyContainers is { Count: > 0 })
        {
            var wanted = new HashSet<string>(onlyContainers, StringComparer.OrdinalIgnoreCase);
            containers = containers.Where(wanted.Contains).ToList();
        }

        if (containers.Count == 0) return;

        using var gate = new SemaphoreSlim(parallelism);
        var tasks = new List<Task>(containers.Count);
        foreach (var db in containers)
        {
            // Each task works on its own copy of the container name.
            var captured = db;
            // Cancellation is checked before each task is queued, so a cancelled run stops
            // scheduling new containers.
            ct.ThrowIfCancellationRequested();
            tasks.Add(Task.Run(async () =>
            {
                // The semaphore is taken inside the task, so every task is created at once but at
                // most parallelism of them touch the server.
                await gate.WaitAsync(ct);
                try
                {
                    try
                    {
                        // Each open is scoped to its container by the engine: Initial Catalog for
                        // MSSQL, the pluggable database's service for Oracle.
                        var scopedCs = ConnectionStringHelper.WithDatabase(dbType, connectionString, captured);

                        // A scoped table name replaces the caller's sql entirely for every
                        // container.
                        var commandText = string.IsNullOrEmpty(scopedTableName)
                            ? sql
                            : DriverSql.BuildTableSelect(dbType, scopedTableName, captured);

                        await using var session = await MonitoredSqlSession.OpenAsync(dbType, scopedCs, ct);
                        await using var cmd = session.CreateCommand(commandText, timeoutSeconds, lockTimeoutMs);
                        await using var reader = await cmd.ExecuteReaderAsync(ct);
                        await perDbHandler(captured, reader, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Connection-open failures are rethrown so they fault the whole run
                        // instead of being reported as one skipped container.
                        if (DatabaseConnectionOpenErrors.TryBuildOpenFailure(ex, connectionString, databaseName: captured, out var openFailure))
                            throw openFailure;

                        if (onDatabaseFailed is not null)
                            await onDatabaseFailed(captured, ex);
                    }
                }
                finally
                {
                    // Released in finally so a failed or cancelled container never leaks a slot
                    // and stalls the remaining tasks.
                    gate.Release();
                }
            }, ct));
        }

        // Any rethrown open failure or cancellation surfaces here after all tasks finish.
        await Task.WhenAll(tasks);
    }
}
