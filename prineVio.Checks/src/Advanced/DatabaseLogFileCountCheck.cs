/*
 * Reads one precomputed count of databases with more than one log file from the target node and,
 * when it is positive, returns a single Error-level result on that node. The count feeds only the
 * text, findings and tooltip; the script finds the databases again through sys.master_files, and
 * its removal steps are commented-out templates, so running it as-is only reads.
 */
using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Server-level check for databases with multiple transaction log files
    ///     Multiple log files provide zero performance benefit and add I/O overhead
    /// </summary>
    public sealed class DatabaseLogFileCountCheck : IAdvancedCheck
    {
        public string CheckTypeName => "db.mssql.db_log_file_count";

        /// <summary>
        /// serverResource is never read here, so the outcome depends on the target node alone and
        /// is either an empty list or one result.
        /// </summary>
        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            var multipleLogFilesCount = targetResource.GetInt("db.mssql.database.multiple_log_files_count");
            // The metric is a count of affected databases under the target, not a file count, and
            // null or zero means no result.
            if (multipleLogFilesCount == null || multipleLogFilesCount <= 0)
                return results;

            var count = multipleLogFilesCount.Value;

            // The result is attached to the target node itself, not to each database, because the
            // metric carries no database names.
            var result = new CheckResult(checkType)
            {
                ResourceId = targetResource.ResourceId,
                ResourceName = targetResource.Name,
                ObjectIdentifier = targetResource.FullPath,
                Severity = SeverityLevels.Error,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(247, 148, 29),
            };

            result.AddOutputText($"Found {count} database(s) with multiple transaction log files.");
            result.AddFinding($"Affected databases: {count}");
            result.AddFinding("Recommended: 1 log file per database");
            result.AddFinding("SQL Server writes to log files sequentially. Additional log files provide no performance benefit and complicate recovery.");
            // The tooltip's order matters: an extra log file must be emptied with SHRINKFILE
            // EMPTYFILE before REMOVE FILE can drop it.
            result.OutputTooltip = $"Databases with multiple log files: {count}\r\n\r\n" +
                                   $"Empty extra log files with DBCC SHRINKFILE(EMPTYFILE) then remove them.";
            // Script listing the offenders, followed by the removal steps.
            result.Script = "-- Find databases with multiple log files:\r\n" +
                            "SELECT DB_NAME(database_id) AS DatabaseName, COUNT(*) AS LogFileCount\r\n" +
                            "FROM sys.master_files WHERE type = 1\r\n" +
                            "GROUP BY database_id HAVING COUNT(*) > 1;\r\n" +
                            "GO\r\n\r\n" +
                            "-- To remove extra log files:\r\n" +
                            "-- USE [<database>];\r\n" +
                            "-- DBCC SHRINKFILE (N'<logfile_name>', EMPTYFILE);\r\n" +
                            "-- ALTER DATABASE [<database>] REMOVE FILE [<logfile_name>];\r\n";
            results.Add(result);

            // The list is returned empty rather than null when nothing is flagged.
            return results;
        }
    }
}
