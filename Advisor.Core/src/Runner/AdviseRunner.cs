/*
 * Runs the checks in an AdviseJob against one instance on four BackgroundWorkers that share a
 * single task list. That list is built lazily by whichever worker first asks for a task. Run
 * starts the workers and returns at once. RunAsync blocks until all four have completed, then
 * returns the accumulated per-server results. Each worker claims tasks under a lock and keeps its
 * own connection, switching database when a task needs a different one. Progress goes to the
 * progress view and errors are added to serverResults. The completion handler waits until no
 * worker is busy, then either stays on the progress view or switches to the results view.
 */
using System.ComponentModel;
using Advisor.Core.Check;
using Advisor.Core.Reporting;
using Advisor.Core.SettingManager;
using Advisor.Core.Telemetry;
using Alvavan.Shared.Check;
using Alvavan.Shared.Cache;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Logging;
using Alvavan.Shared.Sql;
using Alvavan.Shared.UserInterfaceManager;
using Alvavan.Shared.Utility;

namespace Advisor.Core.Runner;

public class AdviseRunner
{
    private const bool V = false;
    /// <summary>
    /// Set by each Run or RunAsync and read by the workers. Retry reuses the most recent value.
    /// </summary>
    private Instance instance;
    private AdviseJob job;

    /// <summary>
    /// Null until a worker builds the list inside GetTaskForWorker. Every worker reads it, so it is
    /// only touched under the lock.
    /// </summary>
    private List<IAdviseRunnerTask> tasks;
    /// <summary>
    /// Set when CreateTasks throws, so workers that reach the lock later return null instead of
    /// building the list again.
    /// </summary>
    private bool failedToCreateTasks;
    /// <summary>
    /// Index of the next unclaimed task, so each task is handed to exactly one worker.
    /// </summary>
    private int nextTaskIndex;

    /// <summary>
    /// Workers of the current run; the completion handler checks their IsBusy, and Cancel signals
    /// them.
    /// </summary>
    private List<BackgroundWorker> workers;

    private readonly IAdviseResultsView adviseResultsView;
    /// <summary>
    /// Created once per runner and not cleared by ResetRunState, so results from earlier runs on
    /// the same runner remain in it.
    /// </summary>
    private readonly AdvisorCheckResultsForServer serverResults;

    /// <summary>
    /// Keeps the first exception that a non-cancelled worker passed back through e.Result.
    /// </summary>
    private Exception _exception;

    public IAdviseProgressView AdviseProgressView { get; set; }

    public AdviseReport Report { get; private set; }

    private IDialogManagerFactory DialogManagerFactory { get; }

    private ISettingManager ProfileManager { get; }

    private ITelemetryHelper TelemetryHelper { get; }

    private IUserInterfaceManager UserInterfaceManager { get; }

    public AdviseRunner(IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ITelemetryHelper telemetryHelper, IUserInterfaceManager userInterfaceManager, IAdviseResultsView resultsView, StoreCache storeCache)
    {
        DialogManagerFactory = dialogManagerFactory;
        ProfileManager = profileManager;
        TelemetryHelper = telemetryHelper;
        UserInterfaceManager = userInterfaceManager;

        adviseResultsView = resultsView;
        serverResults = new AdvisorCheckResultsForServer(storeCache, null);
    }

    /// <summary>
    /// Returns false when access is denied or the server version is unsupported; the version case
    /// also shows a dialog. Otherwise it returns true, even when starting the workers threw,
    /// because the catch below only logs and reports. Results arrive later through the worker event
    /// handlers.
    /// </summary>
    public bool Run(Instance instance, AdviseJob job, bool canAccessAdvisor)
    {
        if (!canAccessAdvisor)
        {
            return false;
        }
        
        // Check SQL Server Version
        ServerType serverType = instance.Server.ServerType;
        // A server counts as supported if its type appears in either the 2008-onwards set or the
        // Azure-only set.
        if (!ServerType.ONWARDS_FROM_2008.Contains(serverType) && !ServerType.AZURE_ONLY.Contains(serverType))
        {
            DialogManagerFactory.Create().ShowError("Alvavan Advisor doesn't support this SQL Server version.");

            return false;
        }

        TelemetryHelper.AdviseRun(job);

        this.instance = instance;
        this.job = job;
        // Must run before any worker starts, so the first GetTaskForWorker call builds a task list
        // for this job instead of reusing the previous run's list.
        ResetRunState();

        string nameNo = CreateName();
        Report = new AdviseReport(instance, job, nameNo);

        try
        {
            // The view is added before the workers start, because their ProgressChanged handler
            // writes straight to AdviseProgressView.
            _ = UserInterfaceManager.AddView(AdviseProgressView, "AdviseTabs", true);

            // All four workers pull from one queue; when there are fewer tasks than workers, the
            // extra workers find the index past the end and finish at once.
            const int threadsToUse = 4;

            workers = [];

            for (int count = 0; count < threadsToUse; count++)
            {
                BackgroundWorker worker = new();
                workers.Add(worker);

                worker.WorkerReportsProgress = true;
                worker.WorkerSupportsCancellation = true;
                // BackgroundWorker raises ProgressChanged and RunWorkerCompleted through the
                // synchronization context captured by RunWorkerAsync, so in a UI app these
                // handlers run on the UI thread.
                worker.ProgressChanged += BackgroundWorker_ReportProgress;
                worker.DoWork += BackgroundWorker_DoWork;
                worker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
                worker.RunWorkerAsync();
            }
        }
        catch (Exception ex)
        {
            SharedLogger.LogException(ex);
            // The error dialog is skipped only when the setting equals "Ask each time" exactly,
            // using an ordinal comparison.
            if (!ProfileManager.GetApplicationSetting("SendLogsAutomatically").Equals("Ask each time", StringComparison.Ordinal))
            {
                DialogManagerFactory.Create().ShowError("Analysis encountered an error:\n" + ex.Message + "\n\nFull stack trace written to the log file.");
            }
        }

        return true;
    }

    /// <summary>
    /// Follows the same steps as Run, but records each failure as an error result in serverResults
    /// instead of showing a dialog, and returns those results.
    /// </summary>
    public async Task<AdvisorCheckResultsForServer> RunAsync(Instance instance, AdviseJob job, bool canAccessAdvisor)
    {
        if (!canAccessAdvisor)
        {
            SharedLogger.LogError("Unauthorised: License does not cover access to advisor. Advisor checks not performed.");
            var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
            var result = new AdvisorCheckResult(null, mapping);
            result.AddError("Unauthorised: License does not cover access to advisor. Advisor checks not performed.", (int)Severity.ERROR);
            serverResults.AddResult(result);
            return serverResults;
        }

        // Check SQL Server Version
        ServerType serverType = instance.Server.ServerType;
        if (!ServerType.ONWARDS_FROM_2008.Contains(serverType) && !ServerType.AZURE_ONLY.Contains(serverType))
        {
            string msg = "Alvavan Advisor doesn't support this SQL Server version.";
            SharedLogger.LogError(msg);
            var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
            var result = new AdvisorCheckResult(null, mapping);
            result.AddError("Unsupported: " + msg, (int)Severity.ERROR);
            serverResults.AddResult(result);
            return serverResults;
        }

        TelemetryHelper.AdviseRun(job);

        this.instance = instance;
        this.job = job;
        ResetRunState();

        string resourceName = CreateName();
        Report = new AdviseReport(instance, job, resourceName);

        try
        {
            _ = UserInterfaceManager.AddView(AdviseProgressView, "AdviseTabs", true);

            // Coordinate parallel workers from https://stackoverflow.com/a/48096500/3634055
            using CountdownEvent countdownEvent = new(4);
            workers = [];
            for (int count = 0; count < 4; count++)
            {
                BackgroundWorker worker = new();
                workers.Add(worker);

                worker.WorkerReportsProgress = true;
                worker.WorkerSupportsCancellation = true;
                worker.ProgressChanged += BackgroundWorker_ReportProgress;
                worker.DoWork += BackgroundWorker_DoWork;
                // Signalling after the shared handler means the wait ends only after every
                // worker's completion logic has run.
                worker.RunWorkerCompleted += (sender, e) =>
                {
                    BackgroundWorker_RunWorkerCompleted(sender, e);
                    _ = countdownEvent.Signal();
                };
                worker.RunWorkerAsync();
            }

            // Blocks the calling thread until the count reaches zero.
            countdownEvent.Wait();
        }
        catch (Exception ex)
        {
            SharedLogger.LogException(ex);
            if (!ProfileManager.GetApplicationSetting("SendLogsAutomatically").Equals("Ask each time", StringComparison.Ordinal))
            {
                var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
                var result = new AdvisorCheckResult(null, mapping);
                result.AddError("Analysis encountered an error: " + ex.Message + "Full stack trace written to the log file.", (int)Severity.ERROR);
                serverResults.AddResult(result);
            }
        }

        // A run with no findings is recorded as an error result rather than left without an entry
        // for this resource.
        if(Report.FindingsList.Count > 0)
        {
            serverResults.AddResults(Report);
        }
        else
        {
            var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
            var result = new AdvisorCheckResult(null, mapping);
            result.AddError("No findings found after executing advisor checks against resource " + this.instance.Name, (int)Severity.ERROR);
            serverResults.AddResult(result);
        }

        return serverResults;
    }

    /// <summary>Each run builds its own task list and keeps only its own workers' exception.</summary>
    private void ResetRunState()
    {
        tasks = null;
        nextTaskIndex = 0;
        failedToCreateTasks = false;
        _exception = null;
    }

    private string CreateName()
    {
        string desc = instance.Server.Name;
        return UserInterfaceManager.GenerateUniqueName(desc, true);
    }

    /// <summary>
    /// Builds tasks in a fixed order: the instance task, then tempdb, then one task per selected
    /// database, then table tasks. When instance or database data cannot be loaded, it records an
    /// error result and then throws. The utilities report failure by setting the exception string
    /// passed by ref.
    /// </summary>
    private List<IAdviseRunnerTask> CreateTasks(AdviseJob job, Instance instance)
    {
        List<IAdviseRunnerTask> tasks = [];

        string exception = null;
        // Instance properties are loaded first because the database list used below comes from the
        // instance.
        InstanceUtil.EnsureInstancePropertiesRetrieved(instance, instance.Connection, ref exception);
        if (exception != null)
        {
            var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
            var result = new AdvisorCheckResult(null, mapping);
            result.AddError("There was an error retrieving the instance information:\n\n" + exception, (int)Severity.ERROR);
            serverResults.AddResult(result);

            throw new Exception("There was an error retrieving the instance information:\n\n" + exception);
        }

        if (job.IsAdviseInstance())
        {
            string? instanceStep = instance.Server.Name;
            tasks.Add(new AdviseRunnerTaskInstance(instanceStep));
        }

        if (job.IsAdviseTempdb())
        {
            tasks.Add(new AdviseRunnerTaskTempDB());
        }

        // Declared outside the database block so the table loop uses the same filter. It is only
        // assigned when the job has database checks. With table checks alone it stays null, so
        // every database's tables qualify.
        HashSet<string> specificDatabases = null;
        if (job.IsAdviseDatabases())
        {
            specificDatabases = job.SpecificDatabases;

            foreach (Database database in instance.Databases)
            {
                string databaseName = database.Name;
                if (specificDatabases == null || specificDatabases.Contains(databaseName))
                {
                    Server server = instance.Server;
                    ConnectionState connection = instance.Connection;
                    DatabaseUtil.EnsureAllDatabaseDataPopulated(server, connection, database, ref exception);
                    if (exception != null)
                    {
                        var mapping = new CheckResultResourceMapping(database.GetResourceName(), (int)database.ResourceType, null, null, null);
                        var result = new AdvisorCheckResult(null, mapping);
                        result.AddError("There was an error retrieving the information for " + database.Name + ":\n\n" + exception, (int)Severity.ERROR);
                        serverResults.AddResult(result);
                        throw new Exception("There was an error retrieving the information for " + database.Name + ":\n\n" + exception);
                    }
                    tasks.Add(new AdviseRunnerTaskDatabase(database.Name));
                }
            }
        }

        // Tables have to follow databases
        if (job.IsAdviseTables())
        {
            var specificTables = job.SpecificTables;
            foreach (Database database in instance.Databases)
            {
                string databaseName = database.Name;
                if (specificDatabases == null || specificDatabases.Contains(databaseName))
                {
                    HashSet<string> tables = null;
                    // For example, with SpecificTables set to {"Sales": {"dbo.Orders"}}, only
                    // Sales passes, tables becomes {"dbo.Orders"}, and one table task results.
                    if (specificTables == null || specificTables.TryGetValue(databaseName, out tables))
                    {
                        Server server = instance.Server;
                        ConnectionState connection = instance.Connection;
                        // Ensures the database data, including its table list, is present before
                        // Tables is read, since table tasks can be built without any database
                        // tasks.
                        DatabaseUtil.EnsureAllDatabaseDataPopulated(server, connection, database, ref exception);
                        if (exception != null)
                        {
                            var mapping = new CheckResultResourceMapping(database.GetResourceName(), (int)database.ResourceType, null, null, null);
                            var result = new AdvisorCheckResult(null, mapping);
                            result.AddError("There was an error retrieving the information for " + database.Name + ":\n\n" + exception, (int)Severity.ERROR);
                            serverResults.AddResult(result);
                            throw new Exception("There was an error retrieving the information for " + database.Name + ":\n\n" + exception);
                        }

                        if (database.Tables != null)
                        {
                            foreach (Table table in database.Tables)
                            {
                                // Filter entries must use the same schema-qualified form to match.
                                string tableName = table.QualifiedSchemaAndName;
                                if (tables == null || tables.Contains(tableName))
                                {
                                    tasks.Add(new AdviseRunnerTaskTable(databaseName, tableName));
                                }
                            }
                        }
                    }
                }
            }
        }

        return tasks;
    }

    private IAdviseRunnerTask GetTaskForWorker(BackgroundWorker worker)
    {
        // Running via mutex means many workers get to be created up front, they then pull jobs off as
        // they can - they don't end straight away if all the work is locked away, they don't end until
        // they've completed all the work they can hence:
        // If we have e.g. 3 tasks and 1 worker who reads off 2 tasks at the same time, the other workers
        // get no work done which would be unfortunate
        lock (this)
        {
            // First run - generate all the tasks up front and report progress
            if (tasks == null)
            {
                // After a failed build, tasks stays null, so this flag makes later callers finish
                // instead of calling CreateTasks again.
                if (failedToCreateTasks)
                {
                    return null;
                }

                try
                {
                    tasks = CreateTasks(job, instance);
                }
                catch (Exception)
                {
                    failedToCreateTasks = true;
                    // The rethrow reaches the outer catch in BackgroundWorker_DoWork, which stores
                    // the exception in e.Result for the completion handler.
                    throw;
                }

                // Every task is reported as Pending through the worker that built the list, so the
                // view shows the whole list before any task runs.
                foreach (IAdviseRunnerTask task in tasks)
                {
                    worker.ReportProgress(0, new AdviseProgressResult(task, "Pending", ExecutionState.PENDING));
                }
            }

            if (nextTaskIndex >= tasks.Count)
            {
                return null;
            }

            IAdviseRunnerTask nextTask = tasks[nextTaskIndex];
            nextTaskIndex++;
            return nextTask;
        }
    }

    /// <summary>
    /// Each worker reuses one connection across its tasks and changes database only when a task's
    /// database differs from the current one. The connection is closed in the finally block.
    /// </summary>
    private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
    {
        ConnectionState connection = null;
        try
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            Server server = instance.Server;

            string currentDatabase = null;
            string errorMessage = null;
            IAdviseRunnerTask task;
            while ((task = GetTaskForWorker(worker)) != null)
            {
                try
                {
                    string database = task.GetDatabaseName();
                    // On Azure SQL Database, USE cannot switch databases, so the connection is
                    // closed and a new one is opened on the task's database below.
                    if (connection != null && !(database.Equals(currentDatabase, StringComparison.Ordinal)))
                    {
                        if (server.ServerType == ServerType.AzureDb)
                        {
                            connection.CloseConnection();
                            connection = null;
                        }
                        else
                        {
                            // Switch to new database
                            _ = SqlUtil.ExecuteQueryNoResultSet(connection, "USE [" + database.Replace("]", "]]") + "];", ref errorMessage);
                            if (errorMessage != null)
                            {
                                worker.ReportProgress(0, new AdviseProgressResult(task, errorMessage, ExecutionState.FAILED));
                                // Setting e.Cancel makes the completion handler treat this worker
                                // as cancelled.
                                e.Cancel = true;
                                return;
                            }
                            currentDatabase = database;
                        }
                    }

                    // No connection or connect to new database
                    if (connection == null)
                    {
                        worker.ReportProgress(0, new AdviseProgressResult(task, "Opening connection...", ExecutionState.EXECUTING));

                        connection = SqlUtil.CreateConnection("Running Advise", instance.Connection.ConnectionString, database);
                        currentDatabase = database;

                        worker.ReportProgress(0, new AdviseProgressResult(task, "Created new connection with SPID " + connection.Spid, ExecutionState.INFORMATION));
                        if (!connection.IsConnected())
                        {
                            worker.ReportProgress(0, new AdviseProgressResult(task, "Failed to open database connection", ExecutionState.ERROR));
                            var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
                            var result = new AdvisorCheckResult(null, mapping);
                            result.AddError("Unauthorised: License does not cover access to advisor. Advisor checks not performed.", (int)Severity.ERROR);
                            serverResults.AddResult(result);
                            // Returning without setting e.Cancel means the completion handler does
                            // not treat this worker as cancelled.
                            return;
                        }

                        // Within this method, the cancellation requested by Cancel is only checked
                        // here, right after a new connection opens.
                        if (worker.CancellationPending)
                        {
                            return;
                        }
                    }

                    // PerformTask returns null on success and an error message otherwise; the
                    // check below acts on either outcome.
                    errorMessage = task.PerformTask(connection, worker, Report, DialogManagerFactory, ProfileManager);
                }
                catch (Exception ex)
                {
                    // Turning the exception into errorMessage lets the stop logic below handle it
                    // like a returned failure.
                    errorMessage = ex.Message;
                    var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
                    var result = new AdvisorCheckResult(null, mapping);
                    result.AddError("There was a task exception while running Advisor Service: " + errorMessage, (int)Severity.ERROR);
                    serverResults.AddResult(result);
                    SharedLogger.LogException(ex);
                }

                // Only this worker stops; the other workers keep claiming tasks.
                if (errorMessage != null)
                {
                    // Report within loop so we can stop all other processing
                    worker.ReportProgress(0, new AdviseProgressResult(task, errorMessage, ExecutionState.FAILED));
                    e.Cancel = true;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions raised outside a single task, such as a failed CreateTasks, land here.
            SharedLogger.LogError("Error performing Advise");
            SharedLogger.LogException(ex);
            e.Result = ex;
            var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
            var result = new AdvisorCheckResult(null, mapping);
            result.AddError("There was a task exception while running Advisor Service: " + ex.Message, (int)Severity.ERROR);
            serverResults.AddResult(result);
        }
        finally
        {
            connection?.CloseConnection();
        }
    }

    public void Retry(bool canAccessAdvisor)
    {
        // Run resets the task state, so the task list is rebuilt for the last instance and job.
        _ = Run(instance, job, canAccessAdvisor);
    }

    private void BackgroundWorker_ReportProgress(object sender, ProgressChangedEventArgs e)
    {
        // Every ReportProgress call in this class passes an AdviseProgressResult, so the cast
        // matches.
        AdviseProgressResult result = (AdviseProgressResult)e.UserState;
        AdviseProgressView.AddResult(result);
    }

    /// <summary>
    /// Runs once per worker. It returns early while any worker in the list is busy, so the view
    /// switch is normally made by the last worker to finish.
    /// </summary>
    private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        SharedLogger.LogDebug("Advisor worker completed");

        /*
         * Should only result in Advisor switching to Advisor Summary if:
         * Wasn't cancelled (would only be performed by Advisor if there were errors anyway) and
         * hadn't caught any errors eg creating tasks (would only be likely to work here if run more than once to allow for retrieval of steps)
         */
        if (!(e.Cancelled))
        {
            object o = e.Result;
            // Only the first exception is kept; later ones are ignored.
            if (o is Exception && _exception == null)
            {
                _exception = (Exception)o;
            }

            SharedLogger.LogDebug("Wasn't cancelled and had exception " + _exception);
        }

        // May be workers for different servers taking longer
        if (workers != null)
        {
            foreach (BackgroundWorker worker in workers)
            {
                if (worker.IsBusy)
                {
                    SharedLogger.LogDebug("Worker still busy so not fully finished yet");

                    return;
                }
            }
        }

        // When the last worker to finish was cancelled, nothing further happens, even if another
        // worker recorded an exception.
        if (e.Cancelled)
        {
            SharedLogger.LogDebug("Was cancelled so not doing anything");

            return;
        }

        if (_exception != null)
        {
            string errorMessage = "There was an error running Advisor: " + _exception.Message;
            AdviseProgressView.StopAnimationForError(errorMessage);
            var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
            var result = new AdvisorCheckResult(null, mapping);
            result.AddError("There was an error running Advisor: " + _exception.Message, (int)Severity.ERROR);
            serverResults.AddResult(result);

            SharedLogger.LogDebug("Had exception so will remain on progress view: " + _exception.Message);
            _ = UserInterfaceManager.ReplaceView(AdviseProgressView, AdviseProgressView, true); // Replaced by itself with new name to explicitly trigger timer to display message if out of view

            SharedLogger.LogDebug("Swapped to (same) progress view");
        }
        else
        {
            if (AdviseProgressView.HadAnyFailures())
            {
                SharedLogger.LogDebug("Had at least one failure so will remain on progress view");

                _ = UserInterfaceManager.ReplaceView(AdviseProgressView, AdviseProgressView, true); // Replaced by itself with new name to explicitly trigger timer to display message if out of view

                SharedLogger.LogDebug("Swapped to (same) progress view");
                var mapping = new CheckResultResourceMapping(instance.Server.GetResourceName(), (int)instance.Server.ResourceType, null, null, null);
                var result = new AdvisorCheckResult(null, mapping);
                result.AddError("Advisor Service had at least one failure for this resource.", (int)Severity.ERROR);
                serverResults.AddResult(result);
            }
            else
            {
                // The report is handed to the results view before that view replaces the progress
                // view.
                adviseResultsView.Report = Report;

                SharedLogger.LogDebug("Advisor ran successfully. Updated results");

                SharedLogger.LogDebug("Changing to results view");
                // Replace tabs to results
                _ = UserInterfaceManager.ReplaceView(AdviseProgressView, adviseResultsView, true);
                SharedLogger.LogDebug("Changed to results view");
            }
        }
    }

    /// <summary>
    /// Only requests cancellation. DoWork checks it after opening a new connection; tasks receive
    /// the worker and can also check it.
    /// </summary>
    public void Cancel()
    {
        if (workers != null)
        {
            foreach (var t in workers)
            {
                t.CancelAsync();
            }
        }
    }
}
