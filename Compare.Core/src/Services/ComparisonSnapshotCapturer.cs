/*
 * Captures a comparison snapshot by running every comparison query of a job against each of the
 * job's servers in parallel. RunQueries seeds the snapshot with one entry per server, deals the
 * servers round-robin into Queue objects and runs each queue on its own thread, polling until all
 * threads end. Each queue works through its servers one at a time: it opens a connection, runs
 * each comparison either once or once per database, and reports progress through the caller's
 * delegate. ExecuteComparisonSnapshotQuery writes results and errors into ComparisonSnapshotQuery
 * entries, and a server's collected data is handed to the shared snapshot's ReplaceServer only
 * when no step signalled a stop.
 */
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Logging;
using Alvavan.Shared.Sql;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;
using Compare.Core.Enums;
using Compare.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Compare.Core.Services;

public class ComparisonSnapshotCapturer
{
    /// <summary>
    /// Invoked from the worker threads rather than the thread that called RunQueries, so a handler
    /// can be called from several threads at once.
    /// </summary>
    public delegate void LogServerFeedbackDelegate(string serverName, string serverAddress, ComparisonProgressState state, string message);

    /// <summary>
    /// Blocks the caller until every queue thread has finished, then returns the snapshot created
    /// here. threadCount is used as a modulus, so it must be positive whenever there are servers;
    /// zero throws DivideByZeroException. With no servers, no threads start and the snapshot is
    /// returned at once.
    /// </summary>
    public static ComparisonSnapshot? RunQueries(ComparisonJob job, int threadCount, LogServerFeedbackDelegate callback)
    {
        ComparisonSnapshot result = new ComparisonSnapshot(job);

        foreach (ComparisonJobServer server in job.Servers)
        {
            string serverName = server.Name;
            string serverHost = server.HostName;
            // One placeholder entry per configured server is added before any thread starts, so
            // the snapshot lists every server even when its connection or queries fail.
            result.AddServer(new ComparisonSnapshotServer(serverName, string.Empty, serverHost, true));
        }

        List<Thread> threads = [];
        // At most threadCount queues are built, or fewer when there are fewer servers, and each
        // queue becomes one thread.
        List<Queue> queues = SplitIntoQueues(job.Servers, result, callback, threadCount);

        foreach (Queue queue in queues)
        {
            Thread thread = new Thread(queue.RunQueries);
            threads.Add(thread);
            thread.Start();
        }

        // Polls every 30 ms instead of joining; the loop ends once IsAlive is false for every
        // thread.
        while (StillGoing(threads))
        {
            Thread.Sleep(30);
        }

        return result;
    }

    private static bool StillGoing(List<Thread> threads)
    {
        foreach (var thread in threads)
        {
            if (thread.IsAlive)
                return true;
        }
        return false;
    }

    static List<Queue> SplitIntoQueues(
        List<ComparisonJobServer> servers,
        ComparisonSnapshot comparisonData,
        LogServerFeedbackDelegate callback,
        int threads)
    {
        List<Queue> queues = [];

        for (int i = 0; i < servers.Count; i++)
        {
            ComparisonJobServer server = servers[i];

            // Round-robin assignment: with 5 servers and 2 threads, indices 0, 2 and 4 go to queue
            // 0, and indices 1 and 3 go to queue 1.
            int queueNum = i % threads;
            Queue? queue;
            // Because i rises by one each step, queueNum equals queues.Count exactly when a queue
            // is first needed, so queues are created in index order.
            if (queueNum >= queues.Count)
            {
                queue = new Queue(comparisonData, callback);
                queues.Add(queue);
            }
            else
            {
                queue = queues[queueNum];
            }
            queue.Add(server);
        }
        return queues;
    }

    /// <summary>
    /// Holds one thread's share of servers; every queue writes into the same snapshot and calls the
    /// same delegate.
    /// </summary>
    class Queue
    {
        private readonly List<ComparisonJobServer> serversInQueue = [];
        private ComparisonSnapshot comparisonData;
        private LogServerFeedbackDelegate callback;

        public Queue(ComparisonSnapshot comparisonData, LogServerFeedbackDelegate callback)
        {
            this.comparisonData = comparisonData;
            this.callback = callback;
        }

        public void Add(ComparisonJobServer server)
        {
            serversInQueue.Add(server);
        }

        /// <summary>
        /// Thread entry point. Servers are handled one after another. An exception escaping any
        /// step is logged by the outer catch and ends this queue, so the queue's remaining servers
        /// are not processed and get no callback.
        /// </summary>
        public void RunQueries()
        {
            try
            {
                //Do queries for servers
                foreach (var server in serversInQueue)
                {
                    string serverName = server.Name;
                    string serverHost = server.HostName;
                    string? connectionString = server.ConnectionString;

                    ServerType? serverType = server.ServerType;

                    // A server missing its type or connection string is reported as failed and
                    // skipped, and the rest of the queue continues.
                    if (serverType == null || connectionString == null)
                    {
                        callback(serverName, serverHost, ComparisonProgressState.Failed,
                            "Server type or connection string missing");
                        continue;
                    }

                    //Open connection to server
                    callback(serverName, serverHost, ComparisonProgressState.InProgress, "Opening connection");
                    ConnectionState connection = SqlUtil.CreateConnection("Running Comparison", connectionString);

                    if (!connection.IsConnected())
                    {
                        callback(serverName, serverHost, ComparisonProgressState.Failed, "Connection failed");
                        continue;
                    }

                    try
                    {
                        //Create result data structure
                        string machineName = connection.MachineName ?? string.Empty;
                        int spid = connection.Spid;
                        // Built apart from the placeholder and handed to the snapshot only at the
                        // end, so the partial results of a server that stopped early are dropped.
                        ComparisonSnapshotServer resultData = new(serverName, machineName, serverHost, false);

                        //Run all different comparison queries in plan
                        bool someSuccess = true;
                        foreach (Comparison comp in comparisonData.Job.Comparisons)
                        {
                            callback(serverName, serverHost, ComparisonProgressState.InProgress,
                                $"Running comparison {comp.Name} on SPID {spid}");

                            someSuccess = RunComparisonQueries(comp, connection, serverName, serverHost, connectionString,
                                serverType, resultData, callback);

                            // RunComparisonQueries returns false only when the connection was lost
                            // or a per-database setup step failed. An ordinary query error returns
                            // true, so the remaining comparisons still run.
                            if (!someSuccess)
                            {
                                break;
                            }
                        }

                        //If every query was successful, add result data
                        if (someSuccess)
                        {
                            // This point is reached, and Complete is reported, even when some
                            // queries failed on a live connection; those failures stay recorded in
                            // the Error of their query entries.
                            comparisonData.ReplaceServer(resultData);
                            callback(serverName, serverHost, ComparisonProgressState.Complete, "Completed");
                        }
                    }
                    finally
                    {
                        //Close SQL connection
                        connection.CloseConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception is only logged; no Failed callback is sent for the server being
                // processed.
                SharedLogger.LogException(exc);
            }
        }

        private static bool RunComparisonQueries(Comparison comp, ConnectionState connection, string serverName,
            string serverHost, string? connectionString, ServerType serverType, ComparisonSnapshotServer resultData, LogServerFeedbackDelegate callback)
        {
            string? query = comp.GetQueryForServerType(serverType);

            // When there is no query for this server type, the comparison is skipped without
            // adding a query entry, and the skip does not count as a failure.
            if (query == null)
            {
                return true;
            }

            //If requires sequential execution on a per-database basis for this platform
            bool someSuccess = true;
            // A named database forces the per-database path even when PerDatabase is false.
            if (comp.PerDatabase || !string.IsNullOrEmpty(comp.NamedDatabase))
            {
                someSuccess = RunPerDatabaseComparisonQuery(query, resultData, comp, connection, serverName, serverHost,
                    connectionString, serverType, callback);
            }
                //Else, run globally
            else
            {
                someSuccess = RunGlobalComparisonQuery(query, resultData, comp, connection, serverName, serverHost, callback);
            }

            return someSuccess;
        }

        private static bool RunGlobalComparisonQuery(string query, ComparisonSnapshotServer resultData, Comparison comp,
            ConnectionState connection, string serverName, string serverHost, LogServerFeedbackDelegate callback)
        {
            //Create query result data structure
            ComparisonSnapshotQuery queryResult = new(comp.Name, comp.Guid);
            // The entry is added before execution, so a failed query still appears in the server's
            // data with its Error set.
            resultData.AddQuery(queryResult);

            //Run query, store results
            bool resultFeedback = ExecuteComparisonSnapshotQuery(query, queryResult, connection);

            //If comparison fails to execute, report it; stop only when the connection is lost
            if (!resultFeedback)
            {
                string? error = queryResult.Error;
                callback(serverName, serverHost, ComparisonProgressState.Failed,
                    $"Error executing query: {error}");
                // A query error on a still-open connection is reported but returns true, so the
                // next comparison can run.
                if (!connection.IsConnected())
                    return false;
            }

            return true;
        }

        private static bool RunPerDatabaseComparisonQuery(string query, ComparisonSnapshotServer resultData,
            Comparison comp, ConnectionState connection, string serverName, string serverHost,
            string? connectionString, ServerType serverType, LogServerFeedbackDelegate callback)
        {
            List<string> databasesToQuery;

            string err = null;

            //If a database is defined use it
            string? namedDb = comp.NamedDatabase;
            // A named database is queried alone, and the server's databases are not enumerated.
            if (!string.IsNullOrEmpty(namedDb))
            {
                databasesToQuery = ["" + namedDb];
            }
            //No database is named, iterate over all databases to run query on each
            else
            {
                //Capture databases on current connection
                databasesToQuery = SqlUtil.SelectListOfDatabases(connection, true, ref err);

                // A failed enumeration fails the whole server, because the caller stops on false.
                if (!string.IsNullOrEmpty(err))
                {
                    callback(serverName, serverHost, ComparisonProgressState.Failed,
                        $"Failed to enumerate databases: {err}");
                    return false;
                }
            }

            //Run query on each database
            foreach (string db in databasesToQuery)
            {
                //Create query result data structure
                ComparisonSnapshotQuery queryResult = new(comp.Name, comp.Guid, db);
                // Each database gets its own query entry, tagged with the database name and added
                // before execution.
                resultData.AddQuery(queryResult);

                //If current platform is Azure DB, need to create new connection to the actual DB we're querying vs using 'USE [X];' prefix
                if (serverType == ServerType.AzureDb)
                {
                    // For AzureDb, each database is reached through a separate connection opened
                    // with the database name, and that connection is closed in the finally block
                    // below.
                    ConnectionState tempConnection = SqlUtil.CreateConnection("Running Per-database Comparison",
                        connectionString, db);
                    if (!tempConnection.IsConnected())
                    {
                        callback(serverName, serverHost, ComparisonProgressState.Failed,
                            $"Failed to connect to {db}: {tempConnection.Error}");
                        // Failing to connect to one database stops the remaining databases and,
                        // through the caller, the rest of this server's comparisons.
                        return false;
                    }

                    try
                    {
                        //Run query, store results
                        if (!ExecuteComparisonSnapshotQuery(query, queryResult, tempConnection))
                        {
                            err = queryResult.Error ?? string.Empty;
                            callback(serverName, serverHost, ComparisonProgressState.Failed,
                                $"Error executing query on {db}: {err}");
                            if (!tempConnection.IsConnected())
                                return false;
                        }
                    }
                    finally
                    {
                        tempConnection.CloseConnection();
                    }
                }
                else
                {
                    // Closing brackets in the name are doubled so the name stays inside the
                    // bracketed identifier; for example, database a]b gives "USE [a]]b]; "
                    // followed by the query.
                    string dbQuery = $"USE [{db.Replace("]", "]]")}]; " + query;

                    //Run query, store results
                    if (!ExecuteComparisonSnapshotQuery(dbQuery, queryResult, connection))
                    {
                        err = queryResult.Error ?? string.Empty;
                        callback(serverName, serverHost, ComparisonProgressState.Failed,
                            $"Error executing query on {db}: {err}");
                        // Same rule as the global path: stop only when the shared connection is
                        // gone.
                        if (!connection.IsConnected())
                            return false;
                    }
                }
            }

            return true;

        }
    }


    /// <summary>
    /// Convenience overload that passes logErrors as true.
    /// </summary>
    public static bool ExecuteComparisonSnapshotQuery(
        string query,
        ComparisonSnapshotQuery queryResult,
        ConnectionState connection
    )
    {
        return ExecuteComparisonSnapshotQuery(query, queryResult, connection, true);
    }

    public static bool ExecuteComparisonSnapshotQuery(
        string query,
        ComparisonSnapshotQuery queryResult,
        ConnectionState connection, bool logErrors
    )
    {
        try
        {
            DataSet? results = SqlUtil.ExecuteQuery(query, connection);

            // A null DataSet counts as success with nothing populated; otherwise every returned
            // table is fed into the same query entry in order.
            if (results != null)
            {
                foreach (DataTable dataset in results.Tables)
                {
                    queryResult.PopulateFromDataTable(dataset);
                }
            }
            return true;

        }
        catch (Exception e)
        {
            string message = e.Message;

            // Non-readable availability group replicas are not logged as query errors.
            if (logErrors && !SqlUtil.IsAvailabilityGroupNonReadableError(message))
            {
                // Permission errors are logged as a warning with guidance, instead of as an
                // exception carrying the query text.
                if (SqlUtil.IsPermissionDeniedError(message))
                {
                    SharedLogger.LogWarning(
                        "The login used for comparison lacks a permission required by this query. " +
                        "Grant the missing permission (commonly VIEW SERVER STATE or VIEW SERVER " +
                        "PERFORMANCE STATE) to the login, or remove the affected comparison. " +
                        $"SQL Server reported: {message}");
                }
                else
                {
                    SharedLogger.LogException("Error with SQL [" + query + "]", e);
                }
            }
            // Error is set whether or not anything was logged, so callers that pass logErrors
            // false still see the message.
            queryResult.Error = message;
            return false;
        }
    }
}
