/*
 * Raises one MEDIUM-severity result when TempDB has more than one file child whose type is LOG. It
 * counts the log files among the TempDB node's file children and compares that count with 1. The
 * attached script lists TempDB's log files from sys.master_files. It then gives commented-out
 * SHRINKFILE EMPTYFILE and REMOVE FILE steps with placeholder names.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags when tempdb has more than one log file. Only 1 is recommended,
/// additional files are unnecessary and empty to reclaim space.
/// </summary>
public sealed class TempDbLogFileCountCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_log_file_count";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var tempDb = AdvancedSqlContext.FindTempDb(targetResource);
        if (tempDb == null) return results;

        var logFileCount = 0;
        foreach (var f in tempDb.ChildrenOfType("db.mssql.database.file"))
        {
            var fileType = f.GetAttribute("db.mssql.database.file.type");
            // The type is compared without regard to case, and children with a missing type
            // attribute are not counted.
            if (string.Equals(fileType, "LOG", StringComparison.OrdinalIgnoreCase)) logFileCount++;
        }

        // Zero or one log file is accepted, so a TempDB node with no file children at all raises
        // nothing.
        if (logFileCount <= 1) return results;

        var checkResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = CheckResultSeverityEnum.MEDIUM,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(247, 148, 29)
        };

        checkResult.AddOutputText($"TempDB has {logFileCount} log files — should be 1.");
        checkResult.AddFinding($"Current: TempDB log files = {logFileCount}");
        checkResult.AddFinding("Recommended: 1 log file");
        checkResult.AddFinding("Multiple log files provide no performance benefit for the transaction log. TempDB uses sequential log writes.");
        checkResult.OutputTooltip = $"Log files: {logFileCount}\r\n" +
                                    "Recommended: 1\r\n\r\n" +
                                    "Additional log files should be emptied with DBCC SHRINKFILE and removed.";
        // Only the SELECT runs as written. The removal steps are comments with a <logfile_name>
        // placeholder, because the check does not record which log file is extra.
        checkResult.Script = "-- Review TempDB log files:\r\n" +
                             "SELECT name, physical_name, size/128 AS SizeMB\r\n" +
                             "FROM sys.master_files\r\n" +
                             "WHERE database_id = DB_ID('tempdb') AND type = 1;\r\nGO\r\n\r\n" +
                             "-- To remove extra log files:\r\n" +
                             "-- DBCC SHRINKFILE (N'<logfile_name>', EMPTYFILE);\r\n" +
                             "-- ALTER DATABASE [tempdb] REMOVE FILE [<logfile_name>];\r\n";

        results.Add(checkResult);
        return results;
    }
}
