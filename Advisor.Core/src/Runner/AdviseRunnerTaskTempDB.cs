/*
 * Runs the tempdb checks of an advisor job against one SQL Server instance and adds one report
 * finding per check. PerformTask first makes sure the instance and tempdb metadata are loaded,
 * then sends each check that the job lists for the tempdb subject through RunCheck to a handler.
 * Most handlers read values already held on report.Instance; the contention and shared-disk checks
 * query the connection. Errors travel through a shared ref string err rather than exceptions. A
 * failed check either aborts the whole task or becomes an error finding, depending on
 * job.AbortOnError.
 */
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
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
using System.IO;
using System.Linq;
using static Alvavan.Shared.Estate.Resources.DatabaseFile;

namespace Advisor.Core.Runner
{
    /// <summary>
    /// Advice task for tempdb
    /// </summary>
    public class AdviseRunnerTaskTempDB : IAdviseRunnerTask
    {

        public string GetDatabaseName()
        {
            return "tempdb";
        }

        public string GetNameDesc()
        {
            return "Database: tempdb";
        }

        /// <summary>
        /// Returns null when every check ran or was recorded as an error finding. It returns an
        /// error message when the setup lookups fail, or when a check fails and the job is set to
        /// abort on error.
        /// </summary>
        public string? PerformTask(ConnectionState connection, BackgroundWorker worker, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ISettingManager profileManager)
        {
            var job = report.Job;
            Instance instance = report.Instance;
            Database tempdb = instance.TempDB;
            string? err = null;

            // The following have no issues that would invalidate the tests run after if they fail.
            // If they do have an error it is to do with fundamental querying of the SQL Server
            InstanceUtil.EnsureInstancePropertiesRetrieved(instance, connection, ref err);
            // The Ensure helpers report failure only through err. Returning here stops the task
            // before any check runs and hands the message to the caller.
            if (err != null)
            {
                return err;
            }

            DatabaseUtil.EnsureAllDatabaseDataPopulated(instance.Server, connection, tempdb, ref err);
            if (err != null)
            {
                return err;
            }

            // Checks run in the order the job returns them for AdviseSubject.TEMPDB. Each one adds
            // its own finding to the report, so this method only handles failures.
            foreach (var check in job.GetSteps(AdviseSubject.TEMPDB))
            {
                // Progress is always reported with 0 percent; only the status text changes from
                // one check to the next.
                worker.ReportProgress(0, new AdviseProgressResult(this, "Checking " + check.Name + "...", ExecutionState.INPROGRESS));

                try
                {
                    // A check can fail in two ways: by setting err, or by throwing. The catch
                    // below turns an exception into the same err form, so both are handled by the
                    // block that follows.
                    RunCheck(check, job, connection, instance, report, dialogManagerFactory, ref err);
                }
                catch (Exception ex)
                {
                    SharedLogger.LogException("Error running check ", ex);
                    err = ex.Message;
                }

                if (err != null)
                {
                    // With AbortOnError set, the first failing check ends the task, and later
                    // checks never run.
                    if (job.AbortOnError)
                    {
                        return err;
                    }

                    // Otherwise the failure becomes an error finding on tempdb, which shows the
                    // message text after a line break.
                    AdviseReportItemBuilder error = new AdviseReportItemBuilder()
                        .WithCheck(check)
                        .WithSubject(report.Instance.TempDB)
                        .IsError()
                        .WithFinding("There was an error running this check:\r\n" + err)
                        .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));

                    report.AddFinding(error);
                    // err is cleared because every check and this loop test err after running. A
                    // stale message would make the next check return early and be reported as
                    // failed.
                    err = null;
                }
            }

            return null;
        }

        /// <summary>
        /// Dispatches on the check value. Checks that tempdb shares with ordinary databases go to
        /// AdviseRunnerTaskDatabase helpers, with instance.TempDB as the subject.
        /// </summary>
        private void RunCheck(AdvisorCheck check, AdviseJob job, ConnectionState connection, Instance instance, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            if (check == AdvisorCheck.TEMP_DB_CONTENTION)
            {
                CheckTempDbContention(check, connection, report, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_FILE_COUNT)
            {
                CheckTempdbFileCount(check, connection, report, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_ON_SHARED_DISK)
            {
                CheckTempdbOnSharedDisk(check, connection, report, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_OWNER)
            {
                CheckTempdbOwner(check, connection, report, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_COLLATION)
            {
                CheckTempDbCollation(check, connection, report, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_AUTO_CREATE_STATS)
            {
                AdviseRunnerTaskDatabase.CheckDataOptionAutoCreateStats(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_AUTO_UPDATE_STATS)
            {
                AdviseRunnerTaskDatabase.CheckDataOptionAutoUpdateStats(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_PAGE_VERIFY_OPTION)
            {
                AdviseRunnerTaskDatabase.CheckDataOptionPageVerification(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_COMPATIBILITY_LEVEL)
            {
                AdviseRunnerTaskDatabase.CheckDataOptionCompatibilityLevel(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_DELAYED_DURABILITY)
            {
                AdviseRunnerTaskDatabase.CheckDataOptionDelayedDurability(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_DATABASE_LOG_FILE_COUNT)
            {
                AdviseRunnerTaskDatabase.CheckLogFileCount(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_DATABASE_FILE_AUTO_GROWTH)
            {
                AdviseRunnerTaskDatabase.CheckAutogrowth(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_DATABASE_FILE_FREE_SPACE)
            {
                AdviseRunnerTaskDatabase.CheckDataFileFreeSpace(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_DATABASE_FILE_DIFFERENT_SIZES)
            {
                AdviseRunnerTaskDatabase.CheckDataFilesSameSize(check, connection, report, instance.TempDB, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_TRACEFLAG_1117)
            {
                CheckTraceFlag1117(check, connection, report, dialogManagerFactory, ref err);
            }
            else if (check == AdvisorCheck.TEMP_DB_TRACEFLAG_1118)
            {
                CheckTraceFlag1118(check, connection, report, dialogManagerFactory, ref err);
            }
            else
            {
                // A check listed for the tempdb subject but not handled here throws. PerformTask
                // catches this and treats it like any other check failure.
                throw new Exception("Unexpected check for temp DB " + check);
            }
        }

        /// <summary>
        /// Looks for sessions that are waiting on page latches right now and classifies the latched
        /// page. The result is a snapshot: contention that is not happening at the moment of the
        /// query reads as a pass.
        /// </summary>
        private void CheckTempDbContention(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            // The inner query keeps PAGE%LATCH_ waits whose resource_description begins with '2:'.
            // It takes the page number as the text after the second colon, since CHARINDEX starts
            // searching at position 3. For example, '2:1:8088' has its second colon at position 4,
            // so RIGHT keeps 4 characters, giving 8088. That page matches PageID % 8088 = 0 and is
            // labelled 'PFS'. The CASE tests run in order, and pages that match none of them get
            // ''.
            string sql = """
                SELECT
                    session_id,
                    wait_type,
                    wait_duration_ms,
                    blocking_session_id,
                    resource_description,
                    ResourceType = CASE
                        WHEN PageID = 1 OR PageID % 8088 = 0 THEN 'PFS'
                        WHEN PageID = 2 OR PageID % 511232 = 0 THEN 'GAM'
                        WHEN PageID = 3 OR (PageID - 1) % 511232 = 0 THEN 'SGAM'
                        ELSE ''
                    END
                FROM (
                    SELECT
                        session_id,
                        wait_type,
                        wait_duration_ms,
                        blocking_session_id,
                        resource_description,
                        CAST(RIGHT(resource_description, LEN(resource_description) - CHARINDEX(':', resource_description, 3)) AS INT) AS PageID
                    FROM sys.dm_os_waiting_tasks
                    WHERE wait_type LIKE 'PAGE%LATCH_%'
                      AND resource_description LIKE '2:%'
                ) AS tab;
                """;

            // A failed query leaves err set and returns without a finding, so PerformTask records
            // the error instead.
            DataTable queryResults = SqlUtil.executeQuerySingleResultSet(connection, sql, ref err);
            if (err != null)
            {
                return;
            }

            // The HashSet ensures that many sessions waiting on the same page type produce that
            // type only once in the message.
            HashSet<string> resourceTypesFound = [];

            foreach (var r in queryResults.Rows)
            {
                // The CASE always yields a string, so the cast does not meet DBNull. Empty values
                // mean the page was not a classified type and are skipped.
                string resourceType = (string)((DataRow)r)["ResourceType"];
                if (!string.IsNullOrEmpty(resourceType))
                {
                    resourceTypesFound.Add(resourceType);
                }
            }

            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(report.Instance.TempDB)
                .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));

            // Any classified wait gives a low-severity finding naming the types, for example "PFS,
            // GAM". Latch waits on other pages alone still count as a pass.
            if (resourceTypesFound.Count > 0)
            {
                var message = $"Possible tempdb contention detected on {string.Join(", ", resourceTypesFound)} page(s).";

                var suggestion = "Consider the following steps to address tempdb contention:\n" +
                    "1. Increase the number of tempdb data files to match the number of logical processors (up to 8).\n" +
                    "2. Ensure all tempdb data files are of equal size and have the same autogrowth settings.\n" +
                    "3. Place tempdb on fast storage to improve performance.\n" +
                    "4. Monitor and identify the queries causing high tempdb usage and optimize them.";

                builder.IsLowSeverity()
                       .WithFinding(message)
                       .WithSuggestion(suggestion);
            }
            else
            {
                builder.IsPass().WithFinding("No contention on tempdb detected.");
            }

            report.AddFinding(builder);
        }

        private void CheckTempdbFileCount(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            // The core count comes from instance properties that were already loaded, so this
            // check makes no query.
            int cpuCores = report.Instance.CpuCores;

            // Microsoft recommends 1 file per core, up to 8 cores
            int suggestedFileCount = Math.Min(cpuCores, 8);
            var fileNames = new HashSet<string>();
            decimal totalSizeMb = 0;
            DatabaseFile? sampleFile = null;

            // Read all tempdb files
            foreach (var file in report.Instance.TempDB.Files)
            {
                // Only ROWS (data) files are counted, so log files are left out. sampleFile is the
                // first data file in enumeration order, and the new files copy its directory and
                // growth setting. Counting goes by distinct name.
                if (file.Type == FileType.ROWS)
                {
                    if (sampleFile == null)
                    {
                        sampleFile = file;
                    }

                    string filename = file.Name;
                    fileNames.Add(filename);
                    totalSizeMb += file.SizeMb;
                }
            }

            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(report.Instance.TempDB)
                .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));

            int actualFileCount = fileNames.Count;

            // An instance with 12 cores gets a suggestion of 8 files, so 4 data files would give a
            // finding. With 4 cores, 4 or more files pass.
            if (actualFileCount < suggestedFileCount)
            {
                string path = sampleFile!.Path; // sampleFile MUST NOT be null if we are insufficient on file counts
                // The new file size spreads the total data size over the suggested count and
                // truncates it to whole KB. For two 1024 MB files and 8 suggested files, the size
                // is 2048 * 1024 / 8 = 262144 KB per new file. Existing files are not resized by
                // the script.
                var growthIsPercentage = sampleFile.IsGrowthPercent;

                // Spread the total allocated size over the suggested number of files
                var avgFileSizeKb = (int)(totalSizeMb * 1024) / suggestedFileCount;

                // Get the directory for the first file
                string? fileParentDirectory = Path.GetDirectoryName(path);
                string? autoGrowthSql = null;

                // A percent growth becomes, for example, "10%". A fixed growth is converted from
                // bytes to KB, so 65536 bytes becomes "64KB".
                if (growthIsPercentage)
                {
                    autoGrowthSql = sampleFile.GrowthPercent + "%";
                }
                else
                {
                    autoGrowthSql = (sampleFile.GrowthBytes / 1024L) + "KB";
                }

                // The script is only shown to the user through the View Script action. GO
                // separates each statement into its own batch.
                string script = "USE [master];\r\nGO\r\n";

                // For example, 8 suggested minus 2 existing gives 6 files to add.
                var fileAddCount = suggestedFileCount - fileNames.Count;

                // Add file counts to make the file count match the number of cores.
                for (int i = 0; i < fileAddCount; i++)
                {
                    // Ensure the target filenames are unique by checking against existing names
                    string? targetFileName = null;

                    // The search starts one past the current name count and skips names that are
                    // taken, ignoring case. With names tempdev and temp3, the first new file skips
                    // temp3 and becomes temp4.
                    for (int uniqueInt = fileNames.Count + 1; ; uniqueInt++)
                    {
                        targetFileName = "temp" + uniqueInt;
                        if (fileNames.Contains(targetFileName, StringComparer.CurrentCultureIgnoreCase))
                        {
                            continue;
                        }

                        break;
                    }

                    // Adding the new name makes the next search start higher, and it also stops
                    // later iterations from reusing this name.
                    fileNames.Add(targetFileName);

                    // The new file is placed in the first data file's directory, joined with a
                    // backslash, and given an .ndf extension.
                    string file = $"ALTER DATABASE tempdb ADD FILE(NAME = N'{targetFileName}', FILENAME = N'{fileParentDirectory}\\{targetFileName}.ndf', SIZE = {avgFileSizeKb.ToString()}KB, FILEGROWTH = {autoGrowthSql});\r\n";

                    script += file;
                    script += "GO\r\n";
                }

                IAdviseReportAction viewScriptAction = new AdviseReportActionShowSql(report.Instance, "View Script", script, dialogManagerFactory.Create());

                // actualFileCount was read before the loop added the planned names, so the message
                // reports the files that really exist.
                string message = "Microsoft recommends " + suggestedFileCount.ToString() + " data files for tempdb for instances with " + cpuCores.ToString() + " cores. Found " + actualFileCount.ToString() + ".";
                string suggestion = "Consider adding additional tempdb data files to improve performance and reduce contention. Ensure all tempdb data files are of equal size and have the same autogrowth settings.";

                builder.IsMediumSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(viewScriptAction);
            }
            else
            {
                // Equal to or more than the suggested count passes; extra files are never flagged.
                builder.IsPass().WithFinding("The number of tempdb data files (" + actualFileCount.ToString() + ") is not below the suggested minimum (" + suggestedFileCount.ToString() + ").");
            }

            report.AddFinding(builder);
        }

        private void CheckTempdbOwner(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            // The owner SID comes from tempdb properties already on the instance, and no query is
            // made here.
            var owner = report.Instance.TempDB.Properties.OwnerSid;
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(report.Instance.TempDB)
                .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));

            // Only a SID that is exactly the single byte 1 passes. Any other length or value gives
            // an Info finding.
            if (!owner.SequenceEqual(new byte[] { 1 }))
            {
                // The script is offered through the View Script action, and nothing is executed by
                // this check.
                string hardeningScript = "USE [master]\r\nGO\r\nALTER AUTHORIZATION ON DATABASE::[tempdb] TO [sa];\r\nGO\r\n";

                string message = "TempDB owner is not 'sa'.";
                string suggestion = "To ensure proper permissions and security, it is recommended to set the owner of tempdb to 'sa'.";

                IAdviseReportAction viewScriptAction = new AdviseReportActionShowSql(report.Instance, "View Script", hardeningScript, dialogManagerFactory.Create());

                builder.IsInfo()
                       .WithFinding(message)
                       .WithSuggestion(suggestion)
                       .WithAction(viewScriptAction);
            }
            else
            {
                builder.IsPass().WithFinding("TempDB owner is the system admin user.");
            }

            report.AddFinding(builder);
        }

        /// <summary>
        /// Collects the drive roots of tempdb's files, then of every other database on the
        /// instance, including offline ones. Any root the two share is reported. Any failed lookup ends the
        /// check without a finding, and err carries the cause.
        /// </summary>
        private void CheckTempdbOnSharedDisk(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            // Get a list of drives being used by tempdb
            HashSet<string>? result = GetListOfDrivesUsedForDatabase(connection, "tempdb", ref err);

            // If tempdb's own file lookup fails, there is nothing to compare, so the check stops
            // and leaves err for PerformTask.
            if (err != null)
            {
                return;
            }

            // A set, so a root shared with several databases is listed only once in the message.
            HashSet<string> conflictingDrives = new HashSet<string>();

            // onlineOnly: false includes databases that are not online, and each of them is then
            // queried for its files below.
            List<string> databaseNames = SqlUtil.SelectListOfDatabases(connection, onlineOnly: false, ref err);
            if (err != null)
            {
                return;
            }

            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(report.Instance.TempDB)
                .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));


            // tempdb is skipped whatever its letter case, so it is not compared with itself.
            foreach (var db in databaseNames.Where(d => !d.Equals("tempdb", StringComparison.OrdinalIgnoreCase)))
            {
                HashSet<string>? dbsDrives = GetListOfDrivesUsedForDatabase(connection, db, ref err);

                if(err != null)
                    {
                    return;
                        }

                // A root counts as shared when it matches one of tempdb's roots exactly. For
                // example, D:\ holding both tempdb.mdf and a user database's .mdf is reported.
                foreach (var drive in dbsDrives!)
                {
                    if (result!.Contains(drive))
                    {
                        conflictingDrives.Add(drive);
                    }
                }
            }
            
            // No shared root gives a pass; otherwise a medium finding lists each root on its own
            // line.
            if(conflictingDrives.Count > 0)
            {
                string message = "tempdb files are on the same drive as one or more other databases. Consider moving tempdb to dedicated drives.";
                message += "\r\nThe shared drives are:";
                foreach (var drive in conflictingDrives)
                {
                    message += "\r\n" + drive;
                }

                string suggestion = "To improve performance and reduce contention, it is recommended to move tempdb files to dedicated drives, separate from user databases.";

                builder.IsMediumSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion);
            }
            else
            {
                builder.IsPass()
                    .WithFinding("tempdb files are not on the same disk as any other database.");
            }

            report.AddFinding(builder);
        }

        private void CheckTempDbCollation(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            string? serverCollation = report.Instance.Collation;
            string? tempdbCollation = report.Instance.TempDB.Properties.Collation;

            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(report.Instance.TempDB)
                .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));

            // Ordinal comparison treats collation names that differ only in letter case as a
            // mismatch.
            if (!tempdbCollation!.Equals(serverCollation, StringComparison.Ordinal))
            {
                string message = "TempDB collation (" + tempdbCollation + ") doesn't match the instance collation (" + serverCollation + ").";
                string suggestion = "It is recommended to have TempDB collation match the instance collation for consistency and to avoid collation conflicts.";

                builder.IsMediumSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion);
            }
            else
            {
                builder.IsPass()
                    .WithFinding("TempDB collation matches the instance collation.");
            }

            report.AddFinding(builder);
        }

        /// <summary>
        /// The outcome depends on two inputs, whether trace flag 1117 is on and whether the server
        /// type is in ONWARDS_FROM_2016, which gives four outcomes.
        /// </summary>
        private static void CheckTraceFlag1117(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(report.Instance.TempDB)
                .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));

            var serverType = report.Instance.GetServerType();

            // Check if T1117 is enabled
            bool isT1117Enabled = InstanceUtil.IsTraceFlagEnabled(report.Instance, 1117);

            // Off on an older server gives a medium finding with a TRACEON script.
            if (!isT1117Enabled && !ServerType.ONWARDS_FROM_2016.Contains(serverType))
            {
                string message = "Trace Flag 1117 is not enabled. Consider enabling it to improve tempdb performance.";
                string suggestion = "Enable Trace Flag 1117 to ensure that all files in a filegroup grow at the same rate. This can help prevent tempdb contention.";
                string script = "DBCC TRACEON(1117, -1);";
                IAdviseReportAction viewScriptAction = new AdviseReportActionShowSql(report.Instance, "Enable Trace Flag 1117", script, dialogManagerFactory.Create());

                builder.IsMediumSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(viewScriptAction);
            }
            else if (isT1117Enabled && ServerType.ONWARDS_FROM_2016.Contains(serverType))
            {
                // On with a 2016-or-later type gives a low finding with a TRACEOFF script.
                string message = "Trace Flag 1117 is enabled but will be ignored by SQL Server 2016 and later. Consider disabling it.";
                string suggestion = "Disable Trace Flag 1117 as it is no longer needed in SQL Server 2016 and later versions.";
                string script = "DBCC TRACEOFF(1117, -1);";
                IAdviseReportAction viewScriptAction = new AdviseReportActionShowSql(report.Instance, "Disable Trace Flag 1117", script, dialogManagerFactory.Create());

                builder.IsLowSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(viewScriptAction);
            }
            else if (isT1117Enabled)
            {
                // Reached only when the flag is on and the server is older than 2016.
                builder.IsPass().WithFinding("Trace Flag 1117 is enabled, which is expected for SQL Server versions prior to 2016.");
            }
            else
            {
                // Reached only when the flag is off and the server is 2016 or later.
                builder.IsPass().WithFinding("Trace Flag 1117 was not detected, which is expected for SQL Server 2016 and later.");
            }

            report.AddFinding(builder);
        }

        /// <summary>
        /// Uses the same four-way logic as CheckTraceFlag1117, applied to trace flag 1118 with its
        /// own messages and scripts.
        /// </summary>
        private static void CheckTraceFlag1118(AdvisorCheck check, ConnectionState connection, AdviseReport report, IDialogManagerFactory dialogManagerFactory, ref string? err)
        {
            AdviseReportItemBuilder builder = new AdviseReportItemBuilder()
                .WithCheck(check)
                .WithSubject(report.Instance.TempDB)
                .WithAction(new AdviseReportActionShowProperties(report.Instance.TempDB, dialogManagerFactory.Create()));

            var serverType = report.Instance.GetServerType();

            // Check if T1118 is enabled
            bool isT1118Enabled = InstanceUtil.IsTraceFlagEnabled(report.Instance, 1118);

            if (!isT1118Enabled && !ServerType.ONWARDS_FROM_2016.Contains(serverType))
            {
                string message = "Trace Flag 1118 is not enabled. Consider enabling it to improve tempdb performance.";
                string suggestion = "Enable Trace Flag 1118 to allocate full extents to each new object in tempdb, which can help reduce contention.";
                string script = "DBCC TRACEON(1118, -1);";
                IAdviseReportAction viewScriptAction = new AdviseReportActionShowSql(report.Instance, "Enable Trace Flag 1118", script, dialogManagerFactory.Create());

                builder.IsMediumSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(viewScriptAction);
            }
            else if (isT1118Enabled && ServerType.ONWARDS_FROM_2016.Contains(serverType))
            {
                string message = "Trace Flag 1118 is enabled but will be ignored by SQL Server 2016 and later. Consider disabling it.";
                string suggestion = "Disable Trace Flag 1118 as it is no longer needed in SQL Server 2016 and later versions.";
                string script = "DBCC TRACEOFF(1118, -1);";
                IAdviseReportAction viewScriptAction = new AdviseReportActionShowSql(report.Instance, "Disable Trace Flag 1118", script, dialogManagerFactory.Create());

                builder.IsLowSeverity()
                    .WithFinding(message)
                    .WithSuggestion(suggestion)
                    .WithAction(viewScriptAction);
            }
            else if (isT1118Enabled)
            {
                builder.IsPass().WithFinding("Trace Flag 1118 is enabled, which is expected for SQL Server versions prior to 2016.");
            }
            else
            {
                builder.IsPass().WithFinding("Trace Flag 1118 was not detected, which is expected for SQL Server 2016 and later.");
            }


            report.AddFinding(builder);
        }

        /// <summary>
        /// Returns the set of path roots of a database's files, or null with err set when the query
        /// fails. The name is bracket-quoted with any ] doubled, so a database named a]b is queried
        /// as [a]]b].
        /// </summary>
        private HashSet<string>? GetListOfDrivesUsedForDatabase(ConnectionState connection, string databaseName, ref string? err)
        {
            // Get the drives used
            string sql = $"SELECT physical_name FROM [{databaseName?.Replace("]", "]]")}].sys.database_files;";

            // The list contains one physical_name per file of the database, including its log
            // files.
            List<string>? getDrivesResult = SqlUtil.ExecuteQueryForListOfStrings(connection, sql, ref err);

            if (err != null)
            {
                return null;
            }

            // Each path is reduced to its root, so D:\Data\x.mdf and D:\Logs\x.ldf both give D:\,
            // and the set keeps it once.
            HashSet<string> result = new HashSet<string>();

            foreach (string drivebits in getDrivesResult!)
            {
                string? drive = Path.GetPathRoot(drivebits);
                                 
                // Add the drive letter to the set
                result.Add(drive!);
            }

            return result; 
        }
    }
}
