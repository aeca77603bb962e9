/*
 * Runs the database-level advisor checks for one named database and adds their results to a shared
 * report. PerformTask loads the instance and database data first. It then resolves the database by
 * name and walks the job's database steps in order, and RunCheck hands each step to a check
 * method. Each check builds one or more AdviseReportItemBuilder items with a severity, finding
 * text, an optional suggestion and optional SQL fix actions, and adds them to the report. Failures
 * travel back through a ref string err that every check shares: a check sets it and returns, and
 * PerformTask then aborts or turns the message into an error finding. Most checks read cached
 * Database properties and file lists, while the rest query the server through the connection they
 * are given.
 */
using Advisor.Core.Options;
using Advisor.Core.Reporting;
using Advisor.Core.SettingManager;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Logging;
using Alvavan.Shared.Sql;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;
using Alvavan.Shared.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AdvisorCheck = Advisor.Core.Check.AdvisorCheck;

namespace Advisor.Core.Runner;

/// <summary>
/// Implements one database's share of an advise run. The only state kept between calls is the
/// database name given at construction, and every value a check works with is local to that call.
/// </summary>
public class AdviseRunnerTaskDatabase : IAdviseRunnerTask
{
    /// <summary>
    /// Matched exactly, case-sensitively, against instance.Databases in FindDatabase. The text is
    /// also used in the progress description from GetNameDesc.
    /// </summary>
    private string dbName;

    /// <summary>
    /// The name is stored as given. It is only resolved to a Database object later, when
    /// PerformTask calls FindDatabase, so a bad name does not fail here.
    /// </summary>
    public AdviseRunnerTaskDatabase(string dbName)
    {
        this.dbName = dbName;
    }

    /// <summary>
    /// Returns the raw name passed to the constructor, not the resolved Database.
    /// </summary>
    public string GetDatabaseName() => dbName;

    /// <summary>
    /// Prefixes the name for display. A task built with "Orders" describes itself as "Database:
    /// Orders".
    /// </summary>
    public string GetNameDesc() => "Database: " + dbName;

    /// <summary>
    /// Runs every database-level step of the job in order and adds findings to the report. It
    /// returns an error text only when loading instance or database data fails, or when a check
    /// fails and the job aborts on error. Otherwise it returns null.
    /// </summary>
    public string? PerformTask(ConnectionState connection, BackgroundWorker worker, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager)
    {
        // Both the job and the instance come from the report, so the report must already carry
        // them before the task runs.
        AdviseJob job = report.Job;
        Instance instance = report.Instance;
        // FindDatabase runs before any data is loaded and outside the per-check try block. A name
        // that is not in instance.Databases therefore leaves PerformTask as an exception rather
        // than as a returned error string.
        Database database = FindDatabase(instance);
        // Serves as the error channel for the two loaders and for every check. A non-null value
        // after a call means that call failed, and the text is what the caller eventually shows.
        string err = null;
        // Instance and database data must be loaded before the checks run, because most checks
        // read cached properties and files rather than querying.
        InstanceUtil.EnsureInstancePropertiesRetrieved(instance, connection, ref err);
        // Stops before loading database data if instance properties could not be loaded. The error
        // text is returned as the task's result.
        if (err != null)
            return err;
        // Many checks later dereference database.Files with the null-forgiving operator and read
        // database.Properties, so this load must succeed before the loop starts. On failure no
        // checks run at all.
        DatabaseUtil.EnsureAllDatabaseDataPopulated(instance.Server, connection, database, ref err);
        if (err != null)
            return err;
        // Only steps for the DATABASE subject are taken, in the order GetSteps yields them. Each
        // step sends a progress message before it runs, so the caller sees which check is in
        // progress even if it fails.
        foreach (AdvisorCheck step in job.GetSteps(AdvisorProperties.AdviseSubject.DATABASE))
        {
            // The percentage is always 0. The payload carries this task, the "Checking <name>..."
            // text and the Running state.
            worker.ReportProgress(0, new AdviseProgressResult(this, "Checking " + step.Name + "...", ExecutionState.Running));
            try
            {
                // err is passed by reference, so a check that sets it and returns early is seen at
                // the test below exactly like one that throws.
                RunCheck(step, job, connection, report, database, dialogManagerFactory, profileManager, ref err);
            }
            catch (Exception ex)
            {
                // The full exception goes to the shared log. Only its Message ends up in the
                // report.
                SharedLogger.LogException("Error running check ", ex);
                // A thrown exception is handled the same way as an error returned through err.
                err = ex.Message;
            }
            if (err != null)
            {
                // Aborting returns the first error text and skips every remaining step. Findings
                // added by earlier steps stay in the report.
                if (job.AbortOnError)
                    return err;
                // When the job continues after an error, the failure is recorded as an error
                // finding. Its subject and properties action use the database being checked.
                AdviseReportItemBuilder item = new AdviseReportItemBuilder().WithCheck(step).WithSubject(database)
                    .IsError().WithFinding("There was an error running this check:\r\n" + err)
                    .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
                report.AddFinding(item);
                // err is cleared so the next check starts without the previous failure. Otherwise
                // every later check would appear to fail.
                err = null;
            }
        }
        // Null means the task completed, even when some checks were recorded as error findings
        // along the way.
        return null;
    }

    /// <summary>
    /// Dispatches by comparing the step against each AdvisorCheck value in turn. Exactly one branch
    /// runs and returns. Some check methods receive the matched AdvisorCheck and label their
    /// findings with it, while the others label findings with their own constant.
    /// </summary>
    private void RunCheck(AdvisorCheck check, AdviseJob job, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
    {
        if (check == AdvisorCheck.DB_AUTO_CLOSE)
        {
            // The option checks from here to the owner check read only cached database.Properties.
            // The connection they receive is not used for a query, except in the
            // compatibility-level check.
            CheckDataOptionAutoClose(AdvisorCheck.DB_AUTO_CLOSE, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_AUTO_SHRINK)
        {
            CheckDataOptionAutoShrink(AdvisorCheck.DB_AUTO_SHRINK, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_AUTO_CREATE_STATS)
        {
            CheckDataOptionAutoCreateStats(AdvisorCheck.DB_AUTO_CREATE_STATS, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_AUTO_UPDATE_STATS)
        {
            CheckDataOptionAutoUpdateStats(AdvisorCheck.DB_AUTO_UPDATE_STATS, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_PAGE_VERIFY_OPTION)
        {
            CheckDataOptionPageVerification(AdvisorCheck.DB_PAGE_VERIFY_OPTION, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_COMPATIBILITY_LEVEL)
        {
            CheckDataOptionCompatibilityLevel(AdvisorCheck.DB_COMPATIBILITY_LEVEL, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_DELAYED_DURABILITY)
        {
            CheckDataOptionDelayedDurability(AdvisorCheck.DB_DELAYED_DURABILITY, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_OWNER_INVALID)
        {
            CheckDatabaseOwnerInvalid(AdvisorCheck.DB_OWNER_INVALID, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_VLF_COUNT_HIGH)
        {
            // The VLF, bad-page, orphaned-user and data-file-count checks query or read files
            // without receiving the check value, because each names its own AdvisorCheck when
            // building findings.
            CheckForHighVlfs(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_BAD_PAGES)
        {
            CheckForBadPages(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_ORPHANED_USER)
        {
            CheckForOrphanedUsers(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_FILE_COUNT)
        {
            CheckDataFileCount(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_LOG_FILE_COUNT)
        {
            CheckLogFileCount(AdvisorCheck.DB_LOG_FILE_COUNT, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_FILE_AUTO_GROWTH)
        {
            CheckAutogrowth(AdvisorCheck.DB_FILE_AUTO_GROWTH, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_AUTO_GROWTH_HAPPENING)
        {
            // Only the autogrowth-occurrence, CHECKDB and log-backup checks receive
            // profileManager. Each reads a job parameter and falls back to the profile default
            // when the job leaves it null.
            CheckAutogrowthOccurrence(AdvisorCheck.DB_AUTO_GROWTH_HAPPENING, connection, report, database, dialogManagerFactory, profileManager, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_FILE_DIFFERENT_SIZES)
        {
            CheckDataFilesSameSize(AdvisorCheck.DB_FILE_DIFFERENT_SIZES, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_FILE_FREE_SPACE)
        {
            CheckDataFileFreeSpace(AdvisorCheck.DB_FILE_FREE_SPACE, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_DBCC_CHECKDB)
        {
            CheckWhenDBCCCHECKDBLastRun(connection, report, database, dialogManagerFactory, profileManager, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_DATA_PURITY)
        {
            CheckDBCCCHECKDBDataPurity(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_RECOVERY_MODEL)
        {
            CheckRecoveryModel(AdvisorCheck.DB_RECOVERY_MODEL, connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_EMPTY_FILE_GROUP)
        {
            CheckEmptyFileGroups(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_QUERY_STORE_CONFIG)
        {
            // Query Store is not checked on Express editions, and no finding at all is added for
            // this check there.
            if (!report.Instance.Edition.Contains("Express"))
                CheckQueryStoreSetting(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_FULL_MODE_NO_RECENT_LOG_BACKUP)
        {
            // This check needs no connection. It decides from the cached recovery model and the
            // cached last log backup date.
            CheckRecentTransactionLogBackup(report, database, dialogManagerFactory, profileManager, ref err);
            return;
        }
        if (check == AdvisorCheck.DB_DATA_AND_LOG_FILE_ON_SAME_VOLUME)
        {
            CheckForDataAndLogFilesOnSameVolume(connection, report, database, dialogManagerFactory, ref err);
            return;
        }
        // Every known check returns from its own branch above, so reaching this point means the
        // check is not handled here. PerformTask catches the exception and records it as an error
        // finding.
        throw new Exception("Unexpected database check " + check);
    }

    /// <summary>
    /// Compares the root volumes of data files with those of log files and adds exactly one
    /// finding. High severity means at least one root is shared, and anything else is a pass.
    /// </summary>
    private static void CheckForDataAndLogFilesOnSameVolume(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // The builder is created before the outcome is known, so the subject and the properties
        // action are the same for both results.
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_DATA_AND_LOG_FILE_ON_SAME_VOLUME)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

        HashSet<string> dataVolumes = new();
        HashSet<string> logVolumes = new();
        // Path.GetPathRoot gives the drive or share root, for example "D:\". Files in different
        // folders of one drive therefore count as the same volume. The sets ignore duplicates.
        foreach (DatabaseFile file in database.Files!)
        {
            // Files whose type is neither DATA nor LOG are read here but never added to either
            // set. For a path such as "E:\SQL\Logs\db.ldf" the root is "E:\".
            string volumeRoot = Path.GetPathRoot(file.Path);
            if (file.Type == DatabaseFile.FileType.DATA)
                dataVolumes.Add(volumeRoot);
            else if (file.Type == DatabaseFile.FileType.LOG)
                logVolumes.Add(volumeRoot);
        }
        // Stops at the first shared root. For example, data roots {"D:\", "E:\"} and log roots
        // {"E:\"} give true.
        bool sameVolume = false;
        foreach (string vol in dataVolumes)
        {
            if (logVolumes.Contains(vol))
            {
                sameVolume = true;
                break;
            }
        }
        if (sameVolume)
        {
            string finding = "The database log file is on the same volume as at least one data file.";
            string suggestion = "Consider moving the log file to a separate volume to improve performance by reducing I/O contention.";
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion);
        }
        else
        {
            string finding = "The database log file is on a separate volume to the data file(s).";
            item.IsPass()
                .WithFinding(finding);
        }
        // A database with no LOG files leaves logVolumes empty, so it reaches the pass branch and
        // is reported as having a separate log volume.
        report.AddFinding(item);
    }

    /// <summary>
    /// Decides the result by recovery model first and then by the age of the last log backup. It
    /// always adds exactly one finding.
    /// </summary>
    private static void CheckRecentTransactionLogBackup(AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
    {
        // The first parameter of this check holds the maximum age in minutes. Both the job value
        // and the profile default are unboxed as int.
        IAdviseOptionParameter parameter = AdvisorCheck.DB_FULL_MODE_NO_RECENT_LOG_BACKUP.Parameters[0];
        object parameterValue = report.Job.GetParameterValue(parameter);
        // The job's own parameter value takes precedence. The profile default is used only when
        // the job leaves it null.
        int maxAgeMinutes = parameterValue == null ? (int)profileManager.GetDefaultFromSettings(parameter) : (int)parameterValue;
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_FULL_MODE_NO_RECENT_LOG_BACKUP)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

        // The comparison is ordinal and case-sensitive. Only the exact text "FULL" leads to the
        // backup-age test.
        string recoveryModel = database.Properties.RecoveryModel;
        // Log backups are only expected under FULL recovery. Any other model is reported as not
        // checked rather than as a pass.
        if (!recoveryModel.Equals("FULL", StringComparison.Ordinal))
        {
            string finding = "Database recovery model is " + recoveryModel + " so transaction log backups are not expected.";
            string suggestion = "No action needed for current recovery model.";
            item.IsNotChecked()
                .WithFinding(finding)
                .WithSuggestion(suggestion);
        }
        else
        {
            // The date comes from the cached creation and backup data, not from a query made here.
            DateTime? lastBackup = database.CreationAndBackupInfo.LogBackupDate;
            // A missing log backup date is treated as never backed up and is high severity. A
            // backup at least maxAgeMinutes old is medium severity.
            if (lastBackup == null)
            {
                string finding = "Database recovery model is FULL but the transaction log has never been backed up.";
                string suggestion = "Perform a transaction log backup as soon as possible to avoid potential data loss and manage log file size.";
                item.IsHighSeverity()
                    .WithFinding(finding)
                    .WithSuggestion(suggestion);
            }
            else if ((DateTime.Now - lastBackup.Value).TotalMinutes >= maxAgeMinutes)
            {
                // Worked example with maxAgeMinutes = 60. A backup 90 minutes old gives 90 >= 60
                // and is medium severity, and one 30 minutes old passes. A backup exactly 60
                // minutes old is already stale because the test uses >=.
                string finding = "Database recovery model is FULL but the transaction log was last backed up " + DateTimeUtil.FormatDifferenceFromNow(lastBackup.Value) + " ago.";
                string suggestion = "Schedule regular transaction log backups to avoid potential data loss and manage log file size.";
                item.IsMediumSeverity()
                    .WithFinding(finding)
                    .WithSuggestion(suggestion);
            }
            else
            {
                string finding = "Database recovery model is FULL and the transaction log was last backed up " + DateTimeUtil.FormatDifferenceFromNow(lastBackup.Value) + " ago.";
                item.IsPass()
                    .WithFinding(finding);
            }
        }
        // One finding is added whichever of the four outcomes applied.
        report.AddFinding(item);
    }

    /// <summary>
    /// Reads the Query Store options row once and then tests seven independent conditions. Each
    /// condition that holds adds its own finding, with an info, medium or high severity or a pass
    /// for the read-only test. The final OK pass is added only when none of them held.
    /// </summary>
    private static void CheckQueryStoreSetting(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // Only the "not enabled" finding uses this builder. Every later condition replaces item
        // with a fresh builder.
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

        // The query runs in the connection's current database, and its columns are read by name
        // below.
        string sql = "SELECT * FROM sys.database_query_store_options;";
        DataTable? dt = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
        // On failure the method adds nothing. PerformTask turns err into the error finding.
        if (err != null)
            return;

        // Only the first row is read, since sys.database_query_store_options describes the current
        // database.
        DataRow row = dt.Rows[0];

        // These are direct unboxing casts, so each column must hold exactly the .NET type named. A
        // DBNull or a different numeric type throws, and PerformTask reports the exception message
        // as an error finding.
        string actualState = (string)row["actual_state_desc"];
        string desiredState = (string)row["desired_state_desc"];
        long currentStorageSizeMb = (long)row["current_storage_size_mb"];
        long maxStorageSizeMb = (long)row["max_storage_size_mb"];
        int readOnlyReason = (int)row["readonly_reason"];
        string queryCaptureMode = (string)row["query_capture_mode_desc"];
        long staleQueryThresholdDays = (long)row["stale_query_threshold_days"];

        long recommendedStaleQueryThresholdDays = 14;
        // This value is both the threshold in the size test and the size written into that test's
        // fix script.
        long recommendedMaxStorageSizeMB = (connection.ServerType == ServerType.AzureDb) ? 100 : 1000; // Different recommendations for Azure DB vs SQL Server
        // The new limit is the current maximum plus 20%, rounded up. For example, 500MB becomes
        // 500 + 100 = 600MB, and 333MB becomes 333 + 67 = 400MB.
        long newMaxSizeMB = maxStorageSizeMb + (long)Math.Ceiling(maxStorageSizeMb * 0.2m); // Increment by 20% of the current max size, rounded up
        // Usage is rounded to a whole percent before comparing with the 80% threshold. For
        // example, 450 of 500MB is 90% and is flagged.
        decimal percentUsed = ((decimal)currentStorageSizeMb / (decimal)maxStorageSizeMb) * 100;
        // decimal.Round uses banker's rounding. 80.5 becomes 80 and is not flagged, while 80.6
        // becomes 81 and is.
        percentUsed = decimal.Round(percentUsed);
        // The test below is strictly greater, so exactly 80% after rounding passes.
        int maxStorageUsagePercent = 80; // Threshold for maximum acceptable storage usage percentage

        bool findingWritten = false;

        // Each condition below adds its own finding, so one database can produce several.
        // findingWritten records whether any were added, so the single pass finding is only
        // written when none apply.
        if (actualState.Equals("OFF", StringComparison.Ordinal) || desiredState.Equals("READ_ONLY", StringComparison.Ordinal))
        {
            // A desired state of READ_ONLY is handled the same as an actual state of OFF. A store
            // set read-only on purpose is therefore also reported here as not enabled, at info
            // severity.
            string finding = "Query Store is not enabled.";
            string suggestion = "Consider enabling Query Store to capture and analyse query performance data.";
            // The database name is placed inside square brackets exactly as it is stored.
            string sql1 = $"ALTER DATABASE [{database.Name}] SET QUERY_STORE (OPERATION_MODE = READ_WRITE);";
            IAdviseReportAction action1 = new AdviseReportActionShowSql(database, "Fix", sql1, dialogManagerFactory.Create());
            item.IsInfo()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action1)
                .WithTitleParameter("Disabled");
            // Adding the first finding here is why later conditions build new items instead of
            // reusing this one.
            report.AddFinding(item);
            findingWritten = true;
        }

        // Strict less-than, so a maximum equal to the recommended value (1000MB, or 100MB on Azure
        // DB) is not flagged.
        if (maxStorageSizeMb < recommendedMaxStorageSizeMB)
        {
            string finding = $"Current maximum storage size is {maxStorageSizeMb:0.##} MB, which is below the recommended default of {recommendedMaxStorageSizeMB:0.##} MB.";
            string suggestion = "Consider increasing the Query Store storage size to improve performance.";
            // This fix raises the limit to the recommended value, not to the 20% step that the
            // usage test uses.
            string sql2 = $"ALTER DATABASE [{database.Name}] SET QUERY_STORE (MAX_STORAGE_SIZE_MB = {recommendedMaxStorageSizeMB});";
            IAdviseReportAction action2 = new AdviseReportActionShowSql(database, "Fix", sql2, dialogManagerFactory.Create());
            // A fresh builder is made for each extra finding, because the one created at the top
            // may already have been added to the report.
            item = new AdviseReportItemBuilder().WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
                .WithSubject(database)
                .IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()))
                .WithAction(action2)
                .WithTitleParameter("Misconfigured");
            report.AddFinding(item);
            findingWritten = true;
        }

        // Example: 850MB used of a 1000MB maximum rounds to 85%. That exceeds 80, and the fix
        // proposes 1000 + 200 = 1200MB.
        if (percentUsed > maxStorageUsagePercent)
        {
            string finding = $"Query Store is utilising {percentUsed:0.##}% of its capacity, nearing its maximum limit.";
            string suggestion = "Consider increasing the Query Store storage size to avoid reaching the limit.";
            string sql3 = $"ALTER DATABASE [{database.Name}] SET QUERY_STORE (MAX_STORAGE_SIZE_MB = {newMaxSizeMB});";
            IAdviseReportAction action3 = new AdviseReportActionShowSql(database, "Fix", sql3, dialogManagerFactory.Create());
            item = new AdviseReportItemBuilder().WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
                .WithSubject(database)
                .IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()))
                .WithAction(action3)
                .WithTitleParameter("Misconfigured");
            report.AddFinding(item);
            findingWritten = true;
        }

        // Any capture mode text other than exactly "AUTO" gets its own info finding with a script
        // that sets AUTO.
        if (!queryCaptureMode.Equals("AUTO", StringComparison.Ordinal))
        {
            string finding = $"Query Store capture mode is set to {queryCaptureMode}.";
            string suggestion = "It is recommended to use 'AUTO' for optimal performance.";
            string sql4 = $"ALTER DATABASE [{database.Name}] SET QUERY_STORE (QUERY_CAPTURE_MODE = AUTO);";
            IAdviseReportAction action4 = new AdviseReportActionShowSql(database, "Fix", sql4, dialogManagerFactory.Create());
            item = new AdviseReportItemBuilder().WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
                .WithSubject(database)
                .IsInfo()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()))
                .WithAction(action4)
                .WithTitleParameter("Misconfigured");
            report.AddFinding(item);
            findingWritten = true;
        }

        // The test is strictly greater. A threshold of 14 days passes and 15 is flagged, and the
        // script sets it to 14.
        if (staleQueryThresholdDays > recommendedStaleQueryThresholdDays)
        {
            string finding = $"Query Store's retention period for stale queries is {staleQueryThresholdDays} days.";
            string suggestion = $"Recommended to reduce the retention period to less than {recommendedStaleQueryThresholdDays} days.";
            string sql5 = $"ALTER DATABASE [{database.Name}] SET QUERY_STORE (CLEANUP_POLICY = (STALE_QUERY_THRESHOLD_DAYS = {recommendedStaleQueryThresholdDays}));";
            IAdviseReportAction action5 = new AdviseReportActionShowSql(database, "Fix", sql5, dialogManagerFactory.Create());
            item = new AdviseReportItemBuilder().WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
                .WithSubject(database)
                .IsInfo()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()))
                .WithAction(action5)
                .WithTitleParameter("Misconfigured");
            report.AddFinding(item);
            findingWritten = true;
        }

        // Only a store that should be READ_WRITE but actually is READ_ONLY reaches this block. The
        // first condition tested the desired state READ_ONLY, so a store matches at most one of
        // the two.
        if (desiredState.Equals("READ_WRITE", StringComparison.Ordinal) && actualState.Equals("READ_ONLY", StringComparison.Ordinal))
        {
            // The script both grows the limit by the 20% step and asks for READ_WRITE in one
            // statement.
            string sql6 = $"ALTER DATABASE [{database.Name}] SET QUERY_STORE (MAX_STORAGE_SIZE_MB = {newMaxSizeMB}, OPERATION_MODE = READ_WRITE);";
            IAdviseReportAction action6 = new AdviseReportActionShowSql(database, "Fix", sql6, dialogManagerFactory.Create());
            string finding = "Query Store is set to READ_ONLY mode for genuine reasons.";
            string suggestion = "Ensure sufficient storage capacity and address any issues preventing Query Store from being in READ_WRITE mode.";
            item = new AdviseReportItemBuilder().WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
                .WithSubject(database)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()))
                .WithAction(action6);
            // Reasons up to 8 are reported as a pass with the title "Failed". Larger values are
            // the specific codes matched below, and any unknown code falls through to the default
            // text.
            if (readOnlyReason <= 8)
            {
                item.IsPass()
                    .WithFinding(finding)
                    .WithTitleParameter("Failed");
            }
            else
            {
                // Every reason above 8 is high severity with the title "Failed", whichever of the
                // switch cases supplies the text.
                item.IsHighSeverity();
                item.WithTitleParameter("Failed");
                // Only these exact values have their own text. Each replaces the default "genuine
                // reasons" finding, and any other value above 8 falls to the default text that
                // includes the raw number.
                switch (readOnlyReason)
                {
                    case 65536:
                        finding = "Query Store is READ_ONLY due to exceeding the size limit.";
                        break;
                    case 131072:
                        finding = "Query Store has reached the internal memory limit. Consider increasing the Azure SQL Database tier or pruning queries.";
                        break;
                    case 262144:
                        finding = "In-memory items waiting to be persisted have reached the memory limit. This is a temporary state until the in-memory items are persisted to disk.";
                        break;
                    case 524288:
                        finding = "The database has reached its disk size limit. Further growth of the Query Store is not possible.";
                        break;
                    default:
                        finding = $"Query Store has transitioned to READ_ONLY for an unrecognised reason: {readOnlyReason}.";
                        break;
                }

                // The suggestion is attached only in this branch. The pass branch above carries a
                // finding and the fix action but no suggestion.
                item.WithFinding(finding)
                    .WithSuggestion(suggestion);
            }
            report.AddFinding(item);
            findingWritten = true;
        }

        // Tested independently of the earlier conditions, so an ERROR state can appear next to
        // size or capture-mode findings.
        if (desiredState.Equals("ERROR", StringComparison.Ordinal))
        {
            // The script uses GO, so it is meant for a client that splits on batch separators. USE
            // switches to the target database so the consistency check runs there.
            string sql7 = $"USE [{database.Name}];\r\nGO\r\nEXEC sys.sp_query_store_consistency_check;";
            IAdviseReportAction action7 = new AdviseReportActionShowSql(database, "Fix", sql7, dialogManagerFactory.Create());
            string finding = "Query Store has encountered internal errors and failed.";
            string suggestion = "Run the Query Store consistency check using the provided script.";
            item = new AdviseReportItemBuilder().WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
                .WithSubject(database)
                .IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()))
                .WithAction(action7);
            report.AddFinding(item);
            findingWritten = true;
        }

        // Reached as a pass only when every condition above was false, giving one OK finding
        // instead of several.
        if (!findingWritten)
        {
            item = new AdviseReportItemBuilder().WithCheck(AdvisorCheck.DB_QUERY_STORE_CONFIG)
                .WithSubject(database)
                .IsPass()
                .WithFinding("Query Store is enabled and operational.")
                .WithTitleParameter("OK")
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
            report.AddFinding(item);
        }
    }

    /// <summary>
    /// Finds filegroups with no user-table index by subtracting the in-use names from all filegroup
    /// names. It adds one finding: a pass, or an info finding with a removal script.
    /// </summary>
    private static void CheckEmptyFileGroups(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // Lists every filegroup of the connection's current database by name. Their order here is
        // the order used in the finding and in the script.
        string sql = "SELECT name FROM sys.filegroups;";
        DataTable dt = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
        if (err != null)
        {
            return;
        }
        List<string> allFileGroups = new();
        foreach (DataRow row in dt.Rows)
        {
            string name = (string)row["name"];
            // The names are kept in a list in query order. The later Remove calls preserve that
            // order for the text and the script.
            allFileGroups.Add(name);
        }

        // Only filegroups that hold an index on a user table (type 'U') count as in use. Every
        // filegroup from the first query that is not in this result is reported as empty.
        sql = "SELECT f.name, f.data_space_id, COUNT(1) AS ObjectCount FROM sys.indexes i INNER JOIN sys.filegroups f ON i.data_space_id = f.data_space_id INNER JOIN sys.all_objects o ON i.object_id = o.object_id WHERE i.data_space_id = f.data_space_id AND o.type = 'U' GROUP BY f.name, f.data_space_id;";
        // Reuses sql and dt. The first result has already been copied into allFileGroups, so
        // overwriting dt loses nothing.
        dt = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
        if (err != null)
        {
            return;
        }
        foreach (DataRow row in dt.Rows)
        {
            string name = (string)row["name"];
            // Remove compares ordinally and drops the first matching name. A name that appears
            // only in this second result is ignored.
            allFileGroups.Remove(name);
        }

        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_EMPTY_FILE_GROUP)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

        if (allFileGroups.Count == 0)
        {
            item.IsPass();
            item.WithFinding("All file groups are in use");
        }
        else
        {
            string finding = "";
            string suggestion = "";
            // One empty group gets a single-sentence finding. Two groups FG1 and FG2 give the
            // header followed by the lines " - FG1" and " - FG2".
            if (allFileGroups.Count == 1)
            {
                string fg = allFileGroups[0];
                finding = $"File group [{fg}] does not have any objects in it.";
                suggestion = "Consider removing the empty file group.";
            }
            else
            {
                finding = "Multiple file groups were found without any objects in them:";
                foreach (string fg in allFileGroups)
                {
                    finding += "\r\n";
                    finding += " - " + fg;
                }
                suggestion = "Consider removing the empty file groups.";
            }

            // The file map is built from the cached file list, not a query, and only when at least
            // one empty group is reported.
            Dictionary<string, List<DatabaseFile>> filesByFilegroup = new();
            foreach (DatabaseFile f in database.Files!)
            {
                string fgName = f.FileGroupName;
                // Files with no filegroup name are skipped when grouping files by filegroup.
                if (fgName == null)
                    continue;
                if (!filesByFilegroup.TryGetValue(fgName, out List<DatabaseFile>? list))
                {
                    list = new List<DatabaseFile>();
                    filesByFilegroup.Add(fgName, list);
                }
                list.Add(f);
            }

            // The script first switches to the target database, and every later statement is
            // followed by its own GO.
            string sqlFix = $"USE [{database.Name}];\r\n";
            sqlFix += "GO\r\n";
            // Each filegroup's files are removed before the filegroup itself, because SQL Server
            // only drops a filegroup once it has no files.
            foreach (string fg in allFileGroups)
            {
                // Example: FG2 holding file F2a gives "REMOVE FILE [F2a]" followed by "REMOVE
                // FILEGROUP [FG2]". A group with no files in the cache gets only the REMOVE
                // FILEGROUP line.
                if (filesByFilegroup.TryGetValue(fg, out List<DatabaseFile>? filesInFg))
                {
                    foreach (DatabaseFile f in filesInFg)
                    {
                        sqlFix += $"ALTER DATABASE [{database.Name}] REMOVE FILE [{f.Name}]\r\n";
                        sqlFix += "GO\r\n";
                    }
                }
                sqlFix += $"ALTER DATABASE [{database.Name}] REMOVE FILEGROUP [{fg}]\r\n";
                sqlFix += "GO\r\n";
            }
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            // Empty filegroups are info severity, whether there is one or several.
            item.IsInfo()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Compares the cached recovery model text ordinally. Exactly one finding is added, and the fix
    /// script differs for tempdb and for other databases.
    /// </summary>
    internal static void CheckRecoveryModel(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        string recoveryModel = database.Properties.RecoveryModel;
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        // tempdb must be SIMPLE. For other databases, SIMPLE is flagged and FULL or BULK_LOGGED
        // passes.
        if (database.IsTempDb)
        {
            if (!recoveryModel.Equals("SIMPLE", StringComparison.Ordinal))
            {
                string finding = "The recovery model for " + database.Name + " should be SIMPLE but is currently " + recoveryModel + ".";
                string suggestion = "Change the recovery model of tempdb to SIMPLE.";
                // The tempdb fix sets SIMPLE, using the database's own name in brackets.
                string sqlFix = "ALTER DATABASE [" + database.Name + "] SET RECOVERY SIMPLE;";
                IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
                item.IsHighSeverity()
                    .WithFinding(finding)
                    .WithSuggestion(suggestion)
                    .WithAction(action);
            }
            else
            {
                item.IsPass()
                    .WithFinding(database.Name + " recovery model is set to SIMPLE.");
            }
        }
        else if (recoveryModel.Equals("SIMPLE", StringComparison.Ordinal))
        {
            // Only the exact text "SIMPLE" is flagged here. BULK_LOGGED, FULL and any other value
            // fall to the pass branch below.
            string finding = "The recovery model for " + database.Name + " is SIMPLE, but FULL or BULK-LOGGED are advised for production servers.";
            string suggestion = "Consider changing the recovery model to FULL or BULK-LOGGED for better data protection.";
            // The fix always proposes FULL, even though the finding names BULK-LOGGED as an
            // alternative.
            string sqlFix = "ALTER DATABASE [" + database.Name + "] SET RECOVERY FULL;";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            // The pass text repeats whatever model string was read, so an unexpected value is
            // shown as it is.
            item.IsPass()
                .WithFinding(database.Name + " recovery model is set to " + recoveryModel + ".");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Lists orphaned users and adds one info finding per user, each with a relink or drop script.
    /// A single pass finding is added only when there are none.
    /// </summary>
    private static void CheckForOrphanedUsers(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // sp_change_users_login 'Report' lists database users whose SID does not match a server
        // login. Each one gets its own finding.
        string sql = "EXEC sp_change_users_login 'Report';";
        // Runs in the connection's current database, so the report covers that database's users.
        DataTable dt = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
        if (err != null)
        {
            return;
        }

        bool doWritePass = false;
        foreach (DataRow row in dt.Rows)
        {
            // UserName is unboxed as string, so a DBNull there would throw and be reported by
            // PerformTask.
            string user = (string)row["UserName"];
            // The name is looked up in master to choose the fix: relink the user when a login of
            // the same name exists, otherwise drop the user. Single quotes are doubled in the
            // lookup.
            string sql1 = $"SELECT TOP (1) 1 FROM master.sys.sql_logins WHERE name = '{user.Replace("'", "''")}';";
            // This is one extra query per orphan. If any lookup fails, the method returns at once:
            // findings for earlier users stay, and no pass finding is added.
            DataTable dt1 = SqlUtil.executeQuerySingleResultSet(connection, sql1, ref err);
            if (err != null)
            {
                return;
            }
            // Any returned row means a login of that name exists. TOP (1) keeps the result to at
            // most one row.
            bool loginExists = dt1.Rows.Count > 0;
            // The USE prefix is shared by both scripts, so either fix runs in the checked
            // database.
            string sqlFix = $"USE [{database.Name}];\r\nGO\r\n";
            IAdviseReportAction action = null;
            string sugg = "";
            if (loginExists)
            {
                // The relink script is chosen only when the login lookup found a matching name.
                string sql2 = sqlFix + $"EXEC sp_change_users_login 'Auto_Fix', '{user}';\r\nGO";
                action = new AdviseReportActionShowSql(database, "Fix", sql2, dialogManagerFactory.Create());
                sugg = "Consider linking the orphaned user to the existing login using the provided script.";
            }
            else
            {
                // The drop script is chosen when no login of that name was found.
                string sql2 = sqlFix + $"DROP USER [{user}];\r\nGO";
                action = new AdviseReportActionShowSql(database, "Fix", sql2, dialogManagerFactory.Create());
                sugg = "Consider dropping the orphaned user using the provided script.";
            }
            string finding = $"Database user [{user}] doesn't link to an instance login.";
            // Every orphan gets its own item with a properties action followed by its fix action.
            AdviseReportItemBuilder item = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.DB_ORPHANED_USER)
                .WithSubject(database)
                .IsInfo()
                .WithFinding(finding)
                .WithSuggestion(sugg)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()))
                .WithAction(action);
            report.AddFinding(item);
            // Despite its name, this flag records that at least one orphan was reported. The pass
            // finding is only added when it stays false.
            doWritePass = true;
        }

        if (!doWritePass)
        {
            AdviseReportItemBuilder item = new AdviseReportItemBuilder()
                .WithCheck(AdvisorCheck.DB_ORPHANED_USER)
                .WithSubject(database)
                .IsPass()
                .WithFinding("All database users link to an instance login.")
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
            report.AddFinding(item);
        }
    }

    /// <summary>
    /// Compares the number of data files with one per four CPU cores and adds one finding. Too few
    /// gives a script that adds a file, too many gives a script that removes one, and an equal
    /// count passes.
    /// </summary>
    private static void CheckDataFileCount(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // The core count comes from the instance, so every database on one instance gets the same
        // target.
        int cpuCount = report.Instance.CpuCores;
        // The recommendation is one data file per four cores, truncated, with a minimum of one.
        // For example, 16 cores give 4, 6 cores give 1, and 2 cores give 0, which is raised to 1.
        int recommendedNumDataFiles = Math.Max(1, (int)(cpuCount / (float)4)); // Advised to have 1 data file per 4 cpu cores
        int actualNumDataFiles = 0;
        List<DatabaseFile> dataFiles = new List<DatabaseFile>();
        // Only DATA files are counted and kept. dataFiles keeps the order of database.Files, which
        // decides First and Last below.
        foreach (DatabaseFile file in database.Files!)
        {
            if (file.Type == DatabaseFile.FileType.DATA)
            {
                actualNumDataFiles++;
                dataFiles.Add(file);
            }
        }

        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_FILE_COUNT)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

        // The next file name is worked out even when no script ends up needing it.
        string newFileName = GetNextFileName(dataFiles);
        // The new file's size and growth copy the first data file's size, or 5MB when the database
        // has no data files.
        long newFileSize = dataFiles.Any() ? (long)dataFiles.First().SizeMb : 5; // Default to 5MB if no existing files
        // Example: 16 cores give a target of 4. A database with files "Data" and "Data_2" is too
        // few, and the script adds "Data_3". One run adds a single file, so reaching the target
        // can take several runs.
        if (actualNumDataFiles < recommendedNumDataFiles)
        {
            string finding = "The number of data files (" + actualNumDataFiles + ") is less than the expected number (" + recommendedNumDataFiles + ") for the number of CPU cores (" + cpuCount + ").";
            string suggestion = "Consider increasing the number of data files to have one per four CPU cores.";
            // The physical FILENAME is just "<name>.ndf" with no directory.
            string sql1 = $"ALTER DATABASE [{database.Name}] ADD FILE (NAME = '{newFileName}', FILENAME = '{newFileName}.ndf', SIZE = {newFileSize}MB, MAXSIZE = UNLIMITED, FILEGROWTH = {newFileSize}MB);\r\nGO";
            // The file is added to the database's default filegroup, since the statement names no
            // filegroup.
            IAdviseReportAction action1 = new AdviseReportActionShowSql(database, "Fix", sql1, dialogManagerFactory.Create());
            item.IsLowSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action1)
                .WithTitleParameter("(Too Few)");
        }
        else if (actualNumDataFiles > recommendedNumDataFiles)
        {
            string finding = "The number of data files (" + actualNumDataFiles + ") exceeds the expected number (" + recommendedNumDataFiles + ") for the number of CPU cores (" + cpuCount + ").";
            string suggestion = "Consider decreasing the number of data files to have one per four CPU cores.";
            // Only the last data file in the list is proposed for removal, so one run of the
            // script reduces the count by one.
            string sql1 = $"ALTER DATABASE [{database.Name}] REMOVE FILE [{dataFiles.Last().Name}];\r\nGO";
            IAdviseReportAction action1 = new AdviseReportActionShowSql(database, "Fix", sql1, dialogManagerFactory.Create());
            // Too few and too many are both low severity. The title parameter tells them apart.
            item.IsLowSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action1)
                .WithTitleParameter("(Too Many)");
        }
        else
        {
            // Equality passes, for example 8 cores with 2 data files.
            item.IsPass()
                .WithFinding($"The number of data files ({actualNumDataFiles}) is appropriate for the number of CPU cores ({cpuCount}).");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Counts virtual log files by capturing DBCC LOGINFO into a table variable and counting its
    /// rows. It adds one finding banded by that count.
    /// </summary>
    private static void CheckForHighVlfs(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // DBCC LOGINFO returns a leading RecoveryUnitId column on newer servers. INSERT ... EXEC
        // needs the table variable's columns to match the result set exactly, so the older server
        // types below get a declaration without that column.
        string sql = "DECLARE @dbccloginfo TABLE(RecoveryUnitId INT NOT NULL, fileid SMALLINT NOT NULL, file_size BIGINT NOT NULL, start_offset BIGINT NOT NULL, fseqno INT NOT NULL, [status] TINYINT NOT NULL, parity TINYINT NOT NULL, create_lsn NUMERIC(25, 0) NOT NULL); INSERT INTO @dbccloginfo EXEC sp_executesql @stmt = N'DBCC LogInfo';SELECT COUNT(1) AS [VLFCount] FROM @dbccloginfo;";
        // GetServerType is called once per comparison. Only these four server types switch to the
        // declaration without RecoveryUnitId.
        if (report.Instance.GetServerType() == ServerType.SqlServer2005 ||
            report.Instance.GetServerType() == ServerType.SqlServer2008 ||
            report.Instance.GetServerType() == ServerType.SqlServer2008R2 ||
            report.Instance.GetServerType() == ServerType.SqlServerPre2005)
        {
            sql = "DECLARE @dbccloginfo TABLE(fileid SMALLINT NOT NULL, file_size BIGINT NOT NULL, start_offset BIGINT NOT NULL, fseqno INT NOT NULL, [status] TINYINT NOT NULL, parity TINYINT NOT NULL, create_lsn NUMERIC(25, 0) NOT NULL); INSERT INTO @dbccloginfo EXEC sp_executesql @stmt = N'DBCC LogInfo';SELECT COUNT(1) AS [VLFCount] FROM @dbccloginfo;";
        }

        // The single integer cell is the VLFCount from the final SELECT.
        int vlfCount = SqlUtil.executeQuerySingleCellResultInt(connection, sql, ref err);
        if (err != null)
        {
            return;
        }
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_VLF_COUNT_HIGH)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        // Bands are 10000 or more for high severity, 1000 to 9999 for medium, and anything lower
        // passes.
        if (vlfCount >= 10000)
        {
            string finding = vlfCount + " Virtual Log Files (VLFs) found, which may be causing performance problems.";
            string suggestion = "Consider shrinking the transaction log and then regrowing it in larger chunks to reduce the number of VLFs.";
            // The script assumes the logical log file is named "<database>_log". It shrinks the
            // log, then regrows it to a fixed 500MB.
            string sql1 = $"DBCC SHRINKFILE ('{database.Name}_log', 1);\r\nALTER DATABASE [{database.Name}]\r\nMODIFY FILE (NAME = '{database.Name}_log', SIZE = 500MB);\r\nGO";
            // The fix is shown for review, not run here. Its target log name follows the
            // "<database>_log" pattern.
            IAdviseReportAction action1 = new AdviseReportActionShowSql(database, "Fix", sql1, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action1)
                .WithTitleParameter("Very High");
        }
        else if (vlfCount >= 1000 && vlfCount < 10000)
        {
            string finding = vlfCount + " Virtual Log Files (VLFs) found, which may be causing performance problems.";
            string suggestion = "Consider shrinking the transaction log and then regrowing it in larger chunks to reduce the number of VLFs.";
            // The medium band uses the same script as the high band. Only the severity and the
            // title "High" or "Very High" differ.
            string sql1 = $"DBCC SHRINKFILE ('{database.Name}_log', 1);\r\nALTER DATABASE [{database.Name}]\r\nMODIFY FILE (NAME = '{database.Name}_log', SIZE = 500MB);\r\nGO";
            IAdviseReportAction action1 = new AdviseReportActionShowSql(database, "Fix", sql1, dialogManagerFactory.Create());
            item.IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action1)
                .WithTitleParameter("High");
        }
        else
        {
            // Fewer than 1000 VLFs pass.
            item.IsPass()
                .WithFinding("Virtual Log File (VLF) count is " + vlfCount + ", which is within acceptable limits.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Counts suspect-page records for the current database. Any record at all is high severity
    /// with a CHECKDB script, and zero passes.
    /// </summary>
    private static void CheckForBadPages(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // DB_ID() ties the count to the connection's current database. Only event types 1, 2 and 3
        // are counted.
        string sql = "SELECT COUNT(1) FROM msdb.dbo.suspect_pages WHERE database_id = DB_ID() AND event_type IN (1,2,3);";
        int badPagesCount = SqlUtil.executeQuerySingleCellResultInt(connection, sql, ref err);
        if (err != null)
            return;
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_BAD_PAGES)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        // A single recorded page is enough to be flagged. The count is quoted in the finding.
        if (badPagesCount > 0)
        {
            string finding = "SQL Server has recorded " + badPagesCount + " potentially dangerous data inconsistency and corruption errors, which could lead to data loss and significant downtime.";
            string suggestion = "Run DBCC CHECKDB to check the physical and logical integrity of the database and repair any corruption.";
            // The script runs CHECKDB on the named database with NO_INFOMSGS and ALL_ERRORMSGS.
            string sql1 = $"DBCC CHECKDB([{database.Name}]) WITH NO_INFOMSGS, ALL_ERRORMSGS;";
            IAdviseReportAction action1 = new AdviseReportActionShowSql(database, "Fix", sql1, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action1);
        }
        else
        {
            item.IsPass()
                .WithFinding("No suspect database pages were found.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Counts LOG files from the cached file list. Despite its name, actualNumDataFiles holds that
    /// log count, and the list keeps file order for the removal script.
    /// </summary>
    internal static void CheckLogFileCount(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        int actualNumDataFiles = 0;
        List<DatabaseFile> logFiles = new List<DatabaseFile>();
        foreach (DatabaseFile file in database.Files!)
        {
            if (file.Type == DatabaseFile.FileType.LOG)
            {
                actualNumDataFiles++;
                logFiles.Add(file);
            }
        }

        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

        // Only more than one log file is flagged. A database with no LOG entries in Files also
        // reaches the pass branch and its "just one log file" text.
        if (actualNumDataFiles > 1)
        {
            string finding = database.Name + " has multiple log files. Log files are written to sequentially, so having multiple files will not increase performance.";
            string suggestion = "Consider removing the additional log files to maintain a single log file for optimal performance.";
            // As with data files, only the last log file is proposed for removal.
            string sql = "ALTER DATABASE [" + database.Name + "]\r\nREMOVE FILE [" + logFiles.Last().Name + "];\r\nGO";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sql, dialogManagerFactory.Create());
            // Several log files are reported at info severity, with a script that removes one file
            // per run.
            item.IsInfo()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            item.IsPass()
                .WithFinding("The database has just one log file.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Reads auto-grow events for the current database from the default trace over a look-back
    /// window. It adds one pass finding, or one medium finding with counts and average durations
    /// per file type.
    /// </summary>
    internal static void CheckAutogrowthOccurrence(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
    {
        IAdviseOptionParameter parameter = AdvisorCheck.DB_AUTO_GROWTH_HAPPENING.Parameters[0];
        object parameterValue = report.Job.GetParameterValue(parameter);
        // The job value overrides the profile default. This number is also the day count written
        // into the query and the finding text.
        int lookBackDaysParam = parameterValue == null ? (int)profileManager.GetDefaultFromSettings(parameter) : (int)parameterValue;

        // The default trace (traceid 1, property 2) reports its current file, which may carry a
        // rollover suffix such as "_123". The reversals cut the text between the last "_" and the
        // extension, so fn_trace_gettable starts from the base file name and reads across the
        // rollover files. Event classes 92 and 93 are the data-file and log-file auto-grow events.
        // The look-back day count is appended to the query as an integer, so GETDATE() - n means n
        // days ago.
        string sql = "DECLARE @filename NVARCHAR(1000);DECLARE @bc INT;DECLARE @ec INT;DECLARE @bfn VARCHAR(1000);DECLARE @efn VARCHAR(10);SELECT @filename = CAST(value AS NVARCHAR(1000)) FROM ::fn_trace_getinfo(DEFAULT) WHERE traceid = 1 AND property = 2;SET @filename = REVERSE(@filename);SET @bc = CHARINDEX('.', @filename);SET @ec = CHARINDEX('_', @filename) + 1;SET @efn = REVERSE(SUBSTRING(@filename, 1, @bc));SET @bfn = REVERSE(SUBSTRING(@filename, @ec, LEN(@filename)));SET @filename = @bfn + @efn;SELECT DB_NAME(ftg.databaseid) AS DatabaseName,ftg.StartTime, te.name AS EventName, ftg.Filename, (ftg.IntegerData * 8) / 1024.0 AS GrowthMB, (ftg.duration / 1000) AS DurMS FROM ::fn_trace_gettable(@filename, DEFAULT) AS ftg INNER JOIN sys.trace_events AS te ON ftg.EventClass = te.trace_event_id WHERE ((ftg.EventClass = 92) OR (ftg.EventClass = 93)) AND DB_NAME(ftg.databaseid) = DB_NAME() AND StartTime > GETDATE() - " + lookBackDaysParam + ";";
        // Both DECLARE blocks and the final SELECT run in one batch. The returned set holds the
        // grow events within the window.
        DataTable dt = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
        if (err != null)
        {
            return;
        }
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        // No rows means no growth in the window, reported as a pass that names the day count.
        if (dt.Rows.Count == 0)
        {
            item.IsPass()
                .WithFinding("No autogrowth was found over the last " + lookBackDaysParam + " days.");
        }
        else
        {
            int dataFileCount = 0;
            long dataTotalDuration = 0;
            int logFileCount = 0;
            long logTotalDuration = 0;
            foreach (DataRow row in dt.Rows)
            {
                string eventName = (string)row["EventName"];
                // DurMS is unboxed as long, so the column must arrive as a 64-bit integer. A
                // DBNull or another type throws, and PerformTask reports it.
                long durMs = (long)row["DurMS"];
                // Event names are compared ordinally with the names joined from sys.trace_events.
                if (eventName.Equals("Data File Auto Grow", StringComparison.Ordinal))
                {
                    dataFileCount++;
                    dataTotalDuration += durMs;
                }
                else if (eventName.Equals("Log File Auto Grow", StringComparison.Ordinal))
                {
                    logFileCount++;
                    logTotalDuration += durMs;
                }
                else
                {
                    // Only the two auto-grow event names are expected, because the query filters
                    // on classes 92 and 93. Any other name throws, and PerformTask reports the
                    // exception as an error finding for this check.
                    throw new Exception("Unexpected event name " + eventName);
                }
            }
            string finding = "";
            string suggestion = "Consider increasing the initial size and autogrowth increment of your data and log files to reduce the frequency of autogrowth events.";
            string titleParam = "";
            // The final else covers data-only growth. Every row adds to exactly one counter or
            // throws, so reaching it means dataFileCount is above zero.
            if (logFileCount > 0 && dataFileCount > 0)
            {
                finding = "Autogrowth of both data and log files was found within the last " + lookBackDaysParam + " days.\r\n\r\n";
            }
            else if (logFileCount > 0)
            {
                finding = "Autogrowth of log files was found within the last " + lookBackDaysParam + " days.\r\n\r\n";
            }
            else
            {
                finding = "Autogrowth of data files was found within the last " + lookBackDaysParam + " days.\r\n\r\n";
            }
            if (dataFileCount > 0)
            {
                // This is integer division, so the average is truncated. For example, 3 growths
                // taking 100, 100 and 101 ms total 301 ms and give an average of 100 ms.
                long avg = dataTotalDuration / dataFileCount;
                finding += "Data file growth happened " + dataFileCount + " time(s), taking an average of " + avg + "ms.\r\n";
            }
            if (logFileCount > 0)
            {
                long avg = logTotalDuration / logFileCount;
                finding += "Log file growth happened " + logFileCount + " time(s), taking an average of " + avg + "ms.\r\n";
            }
            // Any growth in the window is medium severity. The title parameter is the empty
            // titleParam.
            item.IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithTitleParameter(titleParam);
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Adds one finding per DATA or LOG file. Files with growth disabled get an info finding and
    /// files with too small a step get a low finding, each with a fix script, and the rest pass.
    /// </summary>
    internal static void CheckAutogrowth(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        foreach (DatabaseFile file in database.Files!)
        {
            // Other file types are skipped and get no finding.
            if (file.Type != DatabaseFile.FileType.DATA && file.Type != DatabaseFile.FileType.LOG)
                continue;

            string fileName = file.Name;
            decimal fileSizeMB = file.SizeMb;
            AdviseReportItemBuilder item = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(database)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

            // The suggested growth is 10% of the file size, floored to whole MB, with a minimum of
            // 64MB. For example, a 1500MB file gives 150MB, while a 300MB file gives 30MB and is
            // raised to 64MB.
            int percentage = 10;
            // The division is decimal, so a 1239.9MB file gives 123.99 before Floor makes it 123.
            decimal percentageOfCurrentSize = Math.Floor(fileSizeMB / percentage);
            // The floor above already yields a whole number, so Ceiling leaves the value
            // unchanged.
            percentageOfCurrentSize = Math.Ceiling(percentageOfCurrentSize);
            if (percentageOfCurrentSize < 64)
                percentageOfCurrentSize = 64;

            if (!file.IsAutoGrowthEnabled)
            {
                // The script runs from master and sets a fixed MB step computed above.
                string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] \r\nMODIFY FILE ( NAME = N'" + fileName + "', FILEGROWTH = " + percentageOfCurrentSize + "MB);\r\nGO";
                // The SQL action here is attached to report.Instance, while the properties action
                // stays on the database.
                IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sqlFix, dialogManagerFactory.Create());
                string finding = file.GetFileTypeDesc() + " file [" + fileName + "] has autogrowth disabled.\r\n"
                            + "Based on the file size of " + fileSizeMB.ToString("0") + "MB, it is recommended to set autogrowth to " + percentageOfCurrentSize + "MB.";
                item.IsInfo()
                    .WithFinding(finding)
                    .WithSuggestion("Enable autogrowth and set it to " + percentageOfCurrentSize + "MB.")
                    .WithAction(action)
                    .WithTitleParameter("Disabled");
            }
            else
            {
                decimal growthInMb;
                string growthPars;
                decimal growthRel;
                // Growth is expressed both in MB and as a percentage of the file size, whichever
                // way it is configured. For example, 10% of 500MB is 50MB, and a fixed 100MB on a
                // 2000MB file is 5%.
                if (file.IsGrowthPercent)
                {
                    // Percentage growth is turned into MB from the current size. For example, 10%
                    // on a 2000MB file gives 200MB.
                    growthRel = file.GrowthPercent;
                    growthPars = growthRel.ToString() + "%";
                    growthInMb = (fileSizeMB * growthRel) / 100;
                }
                else
                {
                    growthInMb = file.GrowthMb;
                    growthPars = growthInMb.ToString() + "MB";
                    // Fixed-MB growth is turned into a percentage of the current size. For
                    // example, 128MB on a 6400MB file gives 2%.
                    growthRel = (growthInMb * 100) / fileSizeMB;
                }

                // Any growth step under 64MB is flagged before the relative test. For example, 10%
                // on a 500MB file gives 50MB and is reported as too low.
                if (growthInMb < 64)
                {
                    // The too-low fix uses the same MB figure as the disabled case, at least 64MB.
                    string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] \r\nMODIFY FILE ( NAME = N'" + fileName + "', FILEGROWTH = " + percentageOfCurrentSize + "MB);\r\nGO";
                    IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sqlFix, dialogManagerFactory.Create());
                    string finding = file.GetFileTypeDesc() + " file [" + fileName + "] has an autogrowth setting of " + growthPars + ".\r\n"
                                + "Based on the file size of " + fileSizeMB.ToString("0") + "MB, it is recommended to set autogrowth to " + percentageOfCurrentSize + "MB.";
                    item.IsLowSeverity()
                        .WithFinding(finding)
                        .WithSuggestion("Increase autogrowth to " + percentageOfCurrentSize + "MB.")
                        .WithAction(action)
                        .WithTitleParameter("Too Low");
                }
                else if (fileSizeMB > 256 && fileSizeMB < 25000 && growthRel < 2 ||
                          growthRel < 1 && growthInMb < 999)
                {
                    // && binds tighter than ||. A 20000MB file growing 300MB (1.5%) is flagged by
                    // the first clause, and a 50000MB file growing 400MB (0.8%) by the second. A
                    // 50000MB file growing 1000MB (2%) passes. This fix proposes 10% rather than a
                    // fixed size.
                    string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] \r\nMODIFY FILE ( NAME = N'" + fileName + "', FILEGROWTH = " + percentage + "%);\r\nGO";
                    IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sqlFix, dialogManagerFactory.Create());
                    string finding = file.GetFileTypeDesc() + " file [" + fileName + "] has an autogrowth setting of " + growthPars + ", which is " + growthRel.ToString("0.##") + "% of the total size.\r\n"
                                + "Based on the file size of " + fileSizeMB.ToString("0") + "MB, it is recommended to set autogrowth to " + percentage + "%.";
                    item.IsLowSeverity()
                        .WithFinding(finding)
                        .WithSuggestion("Increase autogrowth to " + percentage + "%.")
                        .WithAction(action)
                        .WithTitleParameter("Too Low");
                }
                else
                {
                    // Reached only with growth of at least 64MB that fails both relative tests.
                    item.IsPass()
                        .WithFinding("Autogrowth on [" + fileName + "] is enabled and set to a suitable value.");
                }
            }
            // This runs for every outcome, so each file's finding carries its file name in
            // addition to any status title set above.
            item.WithTitleParameter("(" + fileName + ")");
            // The file name is added as a title parameter for every outcome, and each file's
            // finding is added separately.
            report.AddFinding(item);
        }
    }

    /// <summary>
    /// Adds one free-space finding per DATA or LOG file. Low free space gets a grow script, a
    /// large, mostly empty data file outside tempdb gets a shrink script, and every other file
    /// passes.
    /// </summary>
    internal static void CheckDataFileFreeSpace(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        foreach (DatabaseFile file in database.Files!)
        {
            if (file.Type != DatabaseFile.FileType.DATA && file.Type != DatabaseFile.FileType.LOG)
                continue;

            string fileName = file.Name;
            decimal sizeMb = file.SizeMb;
            decimal freeSpaceMb = file.FreeSpaceMb;
            decimal spaceUsedMb = file.SpaceUsedMb;

            // About one ninth of the current size is allowed as headroom. The int casts truncate,
            // so a 900MB file with 850MB used passes 850 + 100 = 950 to RoundIdealTotalSpace.
            int dataGrowthEstimationMultiplier = (int)sizeMb / 9; // Allow 1/9 of the current size as growth space
            // The used space plus headroom is passed to DatabaseUtil.RoundIdealTotalSpace, and the
            // result is truncated to int again. The value then serves as the target size in both
            // scripts.
            int idealTotalSpaceForDataDb = (int)DatabaseUtil.RoundIdealTotalSpace((int)spaceUsedMb + dataGrowthEstimationMultiplier);
            // The percentage is taken from the unrounded values. The rounding that follows only
            // affects the numbers shown in the text, not which band is chosen.
            decimal freeSpacePercent = (freeSpaceMb / sizeMb) * 100;
            // The limit is compared with the unrounded size, so a 100.4MB file is shown to two
            // decimal places.
            int roundToDpsLimit = 100;
            // Files over 100MB are shown in whole MB, and smaller files are shown to two decimal
            // places.
            if (sizeMb > roundToDpsLimit)
            {
                sizeMb = decimal.Round(file.SizeMb);
                freeSpaceMb = decimal.Round(file.FreeSpaceMb);
                spaceUsedMb = decimal.Round(file.SpaceUsedMb);
            }
            else
            {
                sizeMb = decimal.Round(file.SizeMb, 2);
                freeSpaceMb = decimal.Round(file.FreeSpaceMb, 2);
                spaceUsedMb = decimal.Round(file.SpaceUsedMb, 2);
            }
            // Applied after rounding, so both scripts never propose less than 64MB.
            if (idealTotalSpaceForDataDb < 64)
                idealTotalSpaceForDataDb = 64;

            // The "Data File" title parameter is set for log files too.
            AdviseReportItemBuilder item = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(database)
                .WithTitleParameter("Data File")
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

            // Bands are under 1% free for high severity, under 5% for medium, and under 10% for
            // low. The fix script grows the file to the ideal total, which is never below 64MB.
            if (freeSpacePercent < 10)
            {
                // Example: a 900MB file with 50MB free has about 5.56% free, which is the
                // low-severity band. The script sizes it to the ideal total worked out from 950.
                string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] \r\nMODIFY FILE ( NAME = N'" + fileName + "', SIZE = " + idealTotalSpaceForDataDb + "MB);\r\nGO";
                IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sqlFix, dialogManagerFactory.Create());
                // At the boundaries, exactly 1% free is medium severity and exactly 5% is low.
                if (freeSpacePercent < 1)
                    item.IsHighSeverity().WithTitleParameter("Very Low");
                else if (freeSpacePercent < 5)
                    item.IsMediumSeverity().WithTitleParameter("Low");
                else
                    item.IsLowSeverity().WithTitleParameter("Low");
                string finding = file.GetFileTypeDesc() + " file [" + fileName + "] has " + freeSpacePercent.ToString("0.##") + "% free space.\r\n"
                            + "Current Size:\t\t" + sizeMb.ToString() + "MB (" + freeSpaceMb.ToString() + "MB Free)";
                item.WithFinding(finding)
                    .WithSuggestion("Consider increasing the file size to " + idealTotalSpaceForDataDb + "MB.")
                    .WithAction(action);
            }
            else if (freeSpacePercent > 90 && sizeMb > 1024 && file.Type == DatabaseFile.FileType.DATA && !database.IsTempDb)
            {
                // This test uses the rounded sizeMb, so a 1024.4MB file rounds to 1024 and does
                // not qualify. The shrink runs inside the database itself, targeting the ideal
                // total.
                string sqlFix = "USE [" + database.Name + "]\r\nGO\r\nDBCC SHRINKFILE (N'" + fileName + "', " + idealTotalSpaceForDataDb + ");\r\nGO";
                IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sqlFix, dialogManagerFactory.Create());
                string finding = file.GetFileTypeDesc() + " file [" + fileName + "] is " + freeSpacePercent.ToString("0.##") + "% unused.\r\n"
                            + "Current Size:\t\t" + sizeMb.ToString() + "MB (" + spaceUsedMb.ToString() + "MB Used)";
                item.IsLowSeverity()
                    .WithTitleParameter("Too High")
                    .WithFinding(finding)
                    .WithSuggestion("Consider shrinking the file to " + idealTotalSpaceForDataDb + "MB to reclaim unused space.")
                    .WithAction(action);
            }
            else
            {
                // Files with 10% to 90% free, and large-free-space files that fail the other
                // conditions, pass here.
                item.IsPass()
                    .WithFinding(file.GetFileTypeDesc() + " file [" + fileName + "] has a suitable amount of free space.");
            }
            report.AddFinding(item);
        }
    }


    internal static void CheckDataFilesSameSize(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        // Only distinct sizes are kept per filegroup, so more than one entry means at least two
        // files differ in size.
        Dictionary<string, HashSet<decimal>> filesByFilegroup = new();
        // Only DATA files take part. Other types are skipped before their filegroup is read.
        foreach (DatabaseFile f in database.Files!)
        {
            if (f.Type != DatabaseFile.FileType.DATA)
                continue;
            decimal size = f.SizeMb;
            string fg = f.FileGroupName;
            if (!filesByFilegroup.TryGetValue(fg, out HashSet<decimal>? hs))
            {
                hs = new HashSet<decimal>();
                filesByFilegroup.Add(fg, hs);
            }
            // Decimal equality is used, so 100 and 100.00 count as the same size.
            hs.Add(size);
        }
        // Adds one finding per filegroup that holds data files, each titled with the group name.
        foreach (KeyValuePair<string, HashSet<decimal>> kvp in filesByFilegroup)
        {
            string fg = kvp.Key;
            HashSet<decimal> hs = kvp.Value;

            AdviseReportItemBuilder item = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(database)
                .WithTitleParameter(fg)
                .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
            if (hs.Count > 1)
            {
                string finding = "Data files in filegroup [" + fg + "] have different sizes.\r\n" +
                                 "Making each data file the same size will allow for optimal proportional-fill performance.";
                string suggestion = "Consider resizing data files in filegroup [" + fg + "] to be the same size for optimal performance.";
                // The script grows every smaller file in the group to the largest size found.
                string sql = GenerateResizeSql(database, fg, hs);
                // As with the other file checks, the fix action is attached to the instance.
                IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sql, dialogManagerFactory.Create());
                item.IsMediumSeverity()
                    .WithFinding(finding)
                    .WithSuggestion(suggestion)
                    .WithAction(action);
            }
            else
            {
                item.IsPass()
                    .WithFinding("All data files in filegroup [" + fg + "] are the same size.");
            }

            report.AddFinding(item);
        }
    }

    /// <summary>
    /// Reads the cached AutoClose flag. Enabled is high severity with a script that turns it off,
    /// and disabled passes.
    /// </summary>
    internal static void CheckDataOptionAutoClose(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        if (database.Properties.AutoClose)
        {
            string finding = "Auto Close is enabled on [" + database.Name + "].";
            // The fixes for the database options switch to master before ALTER DATABASE, and they
            // use GO batch separators.
            string suggestion = "Set AUTO_CLOSE to OFF, unless the database is used infrequently AND the instance is suffering from severe resource contention.";
            // NO_WAIT makes the ALTER fail at once, rather than wait, if it cannot take effect
            // immediately.
            string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] SET AUTO_CLOSE OFF WITH NO_WAIT;\r\nGO\r\n";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            item.IsPass()
                .WithFinding("Auto Close setting is turned off.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Mirrors the auto-close check, using the cached AutoShrink flag and its own OFF script.
    /// </summary>
    internal static void CheckDataOptionAutoShrink(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        if (database.Properties.AutoShrink)
        {
            string finding = "Auto Shrink is enabled on [" + database.Name + "].";
            string suggestion = "Set AUTO_SHRINK to OFF to prevent unnecessary shrinking of the database files, which can lead to fragmentation and performance issues.";
            string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] SET AUTO_SHRINK OFF WITH NO_WAIT;\r\nGO\r\n";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            item.IsPass()
                .WithFinding("Auto Shrink setting is turned off.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Inverted compared with the auto-close check: the finding fires when the cached flag is
    /// false, and the script turns the option ON.
    /// </summary>
    internal static void CheckDataOptionAutoCreateStats(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        if (!database.Properties.AutoCreateStats)
        {
            string finding = "Auto Create Statistics is disabled on [" + database.Name + "].";
            string suggestion = "Enable AUTO_CREATE_STATISTICS to ensure that the query optimizer has up-to-date statistics, which can improve query performance.";
            string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] SET AUTO_CREATE_STATISTICS ON WITH NO_WAIT;\r\nGO\r\n";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            item.IsPass()
                .WithFinding("Auto Create Statistics setting is turned on.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Same shape as the create-statistics check, for the cached AutoUpdateStats flag.
    /// </summary>
    internal static void CheckDataOptionAutoUpdateStats(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        if (!database.Properties.AutoUpdateStats)
        {
            string finding = "Auto Update Statistics is disabled on [" + database.Name + "].";
            string suggestion = "Enable AUTO_UPDATE_STATISTICS to ensure that the query optimizer has up-to-date statistics, which can improve query performance.";
            string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] SET AUTO_UPDATE_STATISTICS ON WITH NO_WAIT;\r\nGO\r\n";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            item.IsPass()
                .WithFinding("Auto Update Statistics setting is turned on.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Compares the cached page-verify text ordinally. NONE is high severity and
    /// TORN_PAGE_DETECTION medium, both with the CHECKSUM script, while CHECKSUM passes.
    /// </summary>
    internal static void CheckDataOptionPageVerification(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        string pageVerifyOption = database.Properties.PageVerifyDesc;
        // Built once and shared by the two branches that offer a fix.
        string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] SET PAGE_VERIFY CHECKSUM WITH NO_WAIT;\r\nGO\r\n";
        // Values other than NONE, TORN_PAGE_DETECTION and CHECKSUM produce an error finding with
        // no fix script.
        if (pageVerifyOption.Equals("NONE", StringComparison.Ordinal))
        {
            string finding = "Page Verification Option is set to NONE on [" + database.Name + "] and should be set to CHECKSUM.";
            string suggestion = "Set PAGE_VERIFY to CHECKSUM to ensure data integrity by detecting corruption in the I/O path.";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else if (pageVerifyOption.Equals("TORN_PAGE_DETECTION", StringComparison.Ordinal))
        {
            string finding = "Page Verification Option is set to TORN_PAGE_DETECTION on [" + database.Name + "] and should be set to CHECKSUM.";
            string suggestion = "Set PAGE_VERIFY to CHECKSUM to ensure data integrity by detecting corruption in the I/O path.";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsMediumSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else if (pageVerifyOption.Equals("CHECKSUM", StringComparison.Ordinal))
        {
            item.IsPass()
                .WithFinding("Page Verification option is CHECKSUM.");
        }
        else
        {
            string finding = "Page Verification Option is set to " + pageVerifyOption + " on [" + database.Name + "], which is unexpected.";
            string suggestion = "Set PAGE_VERIFY to CHECKSUM to ensure data integrity by detecting corruption in the I/O path.";
            item.IsError()
                .WithFinding(finding)
                .WithSuggestion(suggestion);
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Compares the database's cached level with the highest level worked out from the server
    /// version. This is the one option check that queries the server.
    /// </summary>
    internal static void CheckDataOptionCompatibilityLevel(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));

        int compatibilityLevel = database.Properties.CompatibilityLevel;
        string sql = "SELECT SERVERPROPERTY('ProductVersion');";
        // A text such as "15.0.2000.5" is parsed by System.Version below. A value it cannot parse
        // throws, and PerformTask reports it.
        string productVersion = SqlUtil.executeQuerySingleCellResultString(connection, sql, ref err);
        if (err != null)
        {
            return;
        }
        // The highest supported level is derived from the server's product version. A null result
        // is reported as an error finding.
        byte? highestCompLevel = SqlServerVersionUtil.GetHighestCompatibilityLevel(new Version(productVersion));
        if (highestCompLevel != null)
        {
            // byte? is compared with int through lifted comparison. For example, a highest of 160
            // against a current 150 is medium severity, and the script sets 160.
            if (highestCompLevel > compatibilityLevel)
            {
                string finding = "Database Compatibility Level is set to " + compatibilityLevel + ", which is lower than the highest supported value of " + highestCompLevel + ".";
                string suggestion = "Set the database COMPATIBILITY_LEVEL to " + highestCompLevel + " to leverage the latest features and improvements.";
                string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] SET COMPATIBILITY_LEVEL = " + highestCompLevel + "\r\nGO";
                IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
                item.IsMediumSeverity()
                    .WithFinding(finding)
                    .WithSuggestion(suggestion)
                    .WithAction(action);
            }
            else if (highestCompLevel <= compatibilityLevel)
            {
                // A database already at the highest level, or above it, passes.
                item.IsPass()
                    .WithFinding("Database Compatibility Level is set to the highest supported (" + highestCompLevel + ").");
            }
            else
            {
                item.IsError()
                    .WithFinding("Unable to check compatibility level " + compatibilityLevel + " with " + highestCompLevel + ")");
            }
        }
        else
        {
            item.IsError()
                .WithFinding("Failed to retrieve highest compatibility level from version.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Reads the cached delayed-durability text. Only exact "FORCED" becomes an info finding with a
    /// script that sets DISABLED.
    /// </summary>
    internal static void CheckDataOptionDelayedDurability(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        string delayedDurabilityDesc = database.Properties.DelayedDurabilityDesc;
        // Only FORCED is flagged. A null description passes and is shown as empty text.
        if (delayedDurabilityDesc != null && delayedDurabilityDesc.Equals("FORCED", StringComparison.Ordinal))
        {
            string finding = "Delayed Durability is set to FORCED on [" + database.Name + "].";
            string suggestion = "Revert Delayed Durability to its default setting unless the data loss risks are fully understood.";
            string sqlFix = "USE [master]\r\nGO\r\nALTER DATABASE [" + database.Name + "] SET DELAYED_DURABILITY = DISABLED;\r\nGO\r\n";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsInfo()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            item.IsPass()
                .WithFinding("Delayed Durability is " + delayedDurabilityDesc + ".");
        }

        report.AddFinding(item);
    }

    /// <summary>
    /// Compares the cached owner name ordinally with the marker text. Only an exact match is
    /// flagged, as low severity.
    /// </summary>
    internal static void CheckDatabaseOwnerInvalid(AdvisorCheck check, ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(check)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        // "USER_NOT_FOUND" in the owner name marks an owner account that no longer exists. The fix
        // reassigns ownership to sa.
        if (database.Properties.DBOwnerName.Equals("USER_NOT_FOUND", StringComparison.Ordinal))
        {
            string finding = "Database owner is set to an account that doesn't exist.";
            string suggestion = "Set the database owner to a valid account, such as 'sa'.";
            string sqlFix = "USE [master]\r\nGO\r\nALTER AUTHORIZATION ON DATABASE::[" + database.Name + "] TO [sa];\r\nGO\r\n";
            IAdviseReportAction action = new AdviseReportActionShowSql(database, "Fix", sqlFix, dialogManagerFactory.Create());
            item.IsLowSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action);
        }
        else
        {
            item.IsPass()
                .WithFinding("Database owner is a valid user account.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Reads dbi_dbccLastKnownGood from DBCC DBINFO for the connection's current database. Never
    /// run is high severity, older than the look-back window is low, and anything newer passes.
    /// </summary>
    private static void CheckWhenDBCCCHECKDBLastRun(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager, ref string err)
    {
        // TABLERESULTS returns the information as rows, and the loop below reads their Field and
        // VALUE columns.
        string sql = "DBCC DBINFO With TABLERESULTS, NO_INFOMSGS;";
        DataTable dt = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
        if (err != null)
        {
            return;
        }

        IAdviseOptionParameter parameter = AdvisorCheck.DB_DBCC_CHECKDB.Parameters[0];
        object parameterValue = report.Job.GetParameterValue(parameter);
        // As in the other parameter checks, the job value wins and the profile default applies
        // only when it is null.
        int lookBackDaysParam = parameterValue == null ? (int)profileManager.GetDefaultFromSettings(parameter) : (int)parameterValue;

        DateTime? dtCheckOk = null;
        // dbi_dbccLastKnownGood is read from the DBCC DBINFO rows and parsed in a fixed invariant
        // format. If the field is absent, the check is treated as never run.
        foreach (DataRow row in dt.Rows)
        {
            string field = (string)row["Field"];
            string value = (string)row["VALUE"];
            if (field.Equals("dbi_dbccLastKnownGood", StringComparison.Ordinal))
            {
                // The first matching row wins. Text in any other format makes ParseExact throw a
                // FormatException, which PerformTask reports.
                dtCheckOk = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                break;
            }
        }

        string sqlFix = "USE [" + database.Name + "];\r\nGO\r\nDBCC CHECKDB WITH ALL_ERRORMSGS;";
        // The script is built before the outcome is known, but it is attached only to the two
        // failing branches.
        IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sqlFix, dialogManagerFactory.Create());
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_DBCC_CHECKDB)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        if (!dtCheckOk.HasValue)
        {
            string finding = "DBCC CHECKDB has never been run on [" + database.Name + "].";
            string suggestion = "Run DBCC CHECKDB to ensure the integrity of the database.";
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action)
                .WithTitleParameter("Never Run");
        }
        else if ((DateTime.Now - dtCheckOk.Value).TotalDays > lookBackDaysParam)
        {
            // The test is strictly greater. With a 7-day window, 8 days is out of date, and
            // exactly 7.0 days still passes.
            string finding = "DBCC CHECKDB was last run " + DateTimeUtil.FormatDifferenceFromNow(dtCheckOk.Value) + " ago on [" + database.Name + "], and should be re-run.";
            string suggestion = "Run DBCC CHECKDB regularly to ensure the integrity of the database.";
            item.IsLowSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action)
                .WithTitleParameter("Out Of Date");
        }
        else
        {
            item.IsPass()
                .WithFinding("DBCC CHECKDB was run within the last " + lookBackDaysParam + " days on [" + database.Name + "].");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Reads dbi_dbccFlags from the same DBCC DBINFO output. Exactly 2 passes, and any other value
    /// is high severity with a DATA_PURITY script.
    /// </summary>
    private static void CheckDBCCCHECKDBDataPurity(ConnectionState connection, AdviseReport report, Database database, IDialogManagerFactory dialogManagerFactory, ref string err)
    {
        string sql = "DBCC DBINFO With TABLERESULTS, NO_INFOMSGS;";
        DataTable dt = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
        if (err != null)
        {
            return;
        }

        // -1 stays when the dbi_dbccFlags field is absent. Only the value 2 counts as data purity
        // being enabled, and any other value, including -1, is reported in the finding.
        int flagVValue = -1;
        foreach (DataRow row in dt.Rows)
        {
            string field = (string)row["Field"];
            string value = (string)row["VALUE"];
            if (field.Equals("dbi_dbccFlags", StringComparison.Ordinal))
            {
                // Convert.ToInt32 parses the text value. A non-numeric value throws, and
                // PerformTask reports it.
                flagVValue = Convert.ToInt32(value);
                break;
            }
        }

        // The script runs in the named database with DATA_PURITY.
        string sqlFix = "USE [" + database.Name + "];\r\nGO\r\nDBCC CHECKDB WITH DATA_PURITY;";
        IAdviseReportAction action = new AdviseReportActionShowSql(report.Instance, "Fix", sqlFix, dialogManagerFactory.Create());
        AdviseReportItemBuilder item = new AdviseReportItemBuilder()
            .WithCheck(AdvisorCheck.DB_DATA_PURITY)
            .WithSubject(database)
            .WithAction(new AdviseReportActionShowProperties(database, dialogManagerFactory.Create()));
        if (flagVValue != 2)
        {
            string finding = "Data Purity Checks are not enabled (dbi_dbccFlags = " + flagVValue + ").";
            string suggestion = "Enable Data Purity Checks to ensure data integrity.";
            item.IsHighSeverity()
                .WithFinding(finding)
                .WithSuggestion(suggestion)
                .WithAction(action)
                .WithTitleParameter("Not Enabled");
        }
        else
        {
            item.IsPass()
                .WithFinding("Data Purity Checks are enabled.");
        }
        report.AddFinding(item);
    }

    /// <summary>
    /// Looks up this task's database by exact, case-sensitive name. It throws rather than returning
    /// null, so every check below can assume a non-null Database.
    /// </summary>
    private Database FindDatabase(Instance instance)
    {
        foreach (Database db in instance.Databases)
        {
            if (db.Name.Equals(dbName, StringComparison.Ordinal))
            {
                return db;
            }
        }
        // The message carries the requested name, so the error shows which task failed.
        throw new Exception("Failed to find database " + dbName);
    }

    /// <summary>
    /// Builds a name one past the highest numeric "_N" suffix among the files. For example, "Data",
    /// "Data_2" and "Data_3" give "Data_4". When every file has a suffix, the base is taken from
    /// the first file with its suffix stripped. An empty list yields "_1", because a null base
    /// concatenates as empty.
    /// </summary>
    private static string GetNextFileName(List<DatabaseFile> existingFiles)
    {
        int maxSuffix = 0;
        string? baseName = null;

        foreach (DatabaseFile file in existingFiles)
        {
            string name = file.Name;
            // The pattern is anchored to the end, so "Data_2_old" has no numeric suffix while
            // "Data_2" does.
            Match match = Regex.Match(name, @"_(\d+)$");
            // When the pattern does not match, the group value is empty and TryParse fails. Such a
            // file is treated as unsuffixed and supplies the base name.
            if (int.TryParse(match.Groups[1].Value, out int num))
            {
                if (num > maxSuffix)
                    maxSuffix = num;
            }
            else
            {
                // Only the first unsuffixed file sets the base. A suffix too large for int, such
                // as "Data_99999999999", fails TryParse and has it stripped here, giving "Data".
                if (baseName == null)
                    baseName = Regex.Replace(name, @"_\d+$", "");
            }
        }

        // Example: files "Data_1" and "Data_2" set no base in the loop, so the base comes from
        // "Data_1" and the result is "Data_3".
        if (baseName == null && existingFiles.Count > 0)
            baseName = Regex.Replace(existingFiles[0].Name, @"_\d+$", "");

        return baseName + "_" + (maxSuffix + 1);
    }

    private static string GenerateResizeSql(Database database, string filegroup, HashSet<decimal> hs)
    {
        // Every smaller file is raised to the largest size in the filegroup, so the script never
        // shrinks a file. Files already at that size are left out.
        decimal maxSize = hs.Max();
        StringBuilder sb = new StringBuilder();
        // Files are matched by filegroup name with ordinal string equality, in cache order.
        foreach (DatabaseFile f in database.Files!)
        {
            if (f.FileGroupName == filegroup && f.SizeMb != maxSize)
            {
                // Example: sizes {100, 250} give one statement per 100MB file setting SIZE =
                // 250MB.
                sb.AppendLine($"ALTER DATABASE [{database.Name}] MODIFY FILE ( NAME = N'{f.Name}', SIZE = {maxSize}MB );");
                sb.AppendLine("GO");
            }
        }
        // Each statement and its GO sit on their own lines, joined with the platform's line ending
        // from AppendLine.
        return sb.ToString();
    }
}
