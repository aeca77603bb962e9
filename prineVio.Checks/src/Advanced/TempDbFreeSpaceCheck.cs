/*
 * Raises one HIGH-severity result when at least one TempDB ROWS data file reports more than 90
 * percent used space. It counts the matching files through each file's latest used-percent metric,
 * and it reports only the count, not the file names. The attached script is a static
 * space-inspection query followed by a commented-out resize template.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags when tempdb data files have low free space (less than 10%).
/// </summary>
public sealed class TempDbFreeSpaceCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_file_free_space_low";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var tempDb = AdvancedSqlContext.FindTempDb(targetResource);
        if (tempDb == null) return results;

        var lowSpaceFiles = 0;
        foreach (var f in tempDb.ChildrenOfType("db.mssql.database.file"))
        {
            var fileType = f.GetAttribute("db.mssql.database.file.type");
            if (!string.Equals(fileType, "ROWS", StringComparison.OrdinalIgnoreCase)) continue;

            // The metric read is the used percentage, so a value above 90 means less than 10%
            // free. For example, 95 counts as low while exactly 90 does not. Files with no latest
            // value are skipped.
            var freePercent = f.GetLatestMetric("db.mssql.database.file.used_percent");
            if (freePercent != null && freePercent.Value > 90) lowSpaceFiles++;
        }

        // The count only increases from 0, so this returns exactly when no data file crossed the
        // threshold.
        if (lowSpaceFiles <= 0) return results;

        var checkResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = CheckResultSeverityEnum.HIGH,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(240, 84, 30)
        };

        checkResult.AddOutputText($"TempDB has {lowSpaceFiles} data file(s) with less than 10% free space.");
        checkResult.AddFinding($"Files with low free space: {lowSpaceFiles}");
        checkResult.AddFinding("Recommended: All TempDB files should have adequate free space");
        checkResult.AddFinding("Low TempDB free space can cause query failures and contention.");
        checkResult.OutputTooltip = $"Files with <10% free space: {lowSpaceFiles}\r\n\r\n" +
                                    "Increase TempDB data file sizes or add additional files.";
        // The script does not depend on the counted files. Its query lists every type-0 data file
        // with size, used and free MB (size/128 converts 8 KB pages to MB), and the resize line is
        // left commented out with a placeholder size.
        checkResult.Script = "-- Check TempDB file space:\r\n" +
                             "SELECT name, physical_name, size/128 AS SizeMB,\r\n" +
                             "  CAST(FILEPROPERTY(name, 'SpaceUsed') AS INT)/128 AS UsedMB,\r\n" +
                             "  size/128 - CAST(FILEPROPERTY(name, 'SpaceUsed') AS INT)/128 AS FreeMB\r\n" +
                             "FROM tempdb.sys.database_files WHERE type = 0;\r\nGO\r\n\r\n" +
                             "-- To increase file size:\r\n" +
                             "-- ALTER DATABASE [tempdb] MODIFY FILE (NAME = N'tempdev', SIZE = <new_size>MB);\r\n";

        results.Add(checkResult);
        return results;
    }
}
