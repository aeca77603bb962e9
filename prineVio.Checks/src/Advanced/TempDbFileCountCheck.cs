/*
 * Raises one MEDIUM-severity result when TempDB has fewer ROWS data files than min(8, host CPU
 * count). It returns an empty list when TempDB, its data files or a positive CPU count is missing.
 * The result includes a generated script that adds exactly the missing files. New files are sized
 * from the first existing data file that has a positive size metric, and 64 MB is the fallback.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags when tempdb has fewer data files than CPU logical cores (up to 8).
/// Microsoft recommends one tempdb data file per logical core, up to 8 maximum.
/// </summary>
public sealed class TempDbFileCountCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_file_count";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var tempDb = AdvancedSqlContext.FindTempDb(targetResource);
        if (tempDb == null) return results;

        var dataFileCount = 0;
        foreach (var f in tempDb.ChildrenOfType("db.mssql.database.file"))
        {
            var fileType = f.GetAttribute("db.mssql.database.file.type");
            if (string.Equals(fileType, "ROWS", StringComparison.OrdinalIgnoreCase)) dataFileCount++;
        }
        // Unlike the contention check, zero counted data files is not floored to 1 here. With no
        // data-file information the check stays silent.
        if (dataFileCount == 0) return results;

        var cpuCount = targetResource.GetInt("host.cpu_count");
        if (cpuCount is null or <= 0) return results;

        // The recommendation is capped at 8. For example, 12 CPUs with 4 files gives recommended 8
        // and a result, while 2 CPUs with 2 files gives no result.
        var recommended = Math.Min(8, cpuCount.Value);
        if (dataFileCount >= recommended) return results;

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

        checkResult.AddOutputText($"TempDB has {dataFileCount} data file(s), recommended {recommended}.");
        checkResult.AddFinding($"Current: TempDB data files = {dataFileCount}");
        checkResult.AddFinding($"Recommended: TempDB data files = {recommended}");
        checkResult.AddFinding("Multiple data files reduce allocation contention (PAGELATCH waits) on TempDB.");
        checkResult.OutputTooltip = $"TempDB Data Files: {dataFileCount}\r\n" +
                                    $"Recommended: {recommended}\r\n\r\n" +
                                    "Microsoft recommends one TempDB data file per logical core, up to 8. All files should be the same size for proportional fill.";

        // For example, 4 existing files and recommended 8 gives filesToAdd 4.
        var filesToAdd = recommended - dataFileCount;
        var script = "USE [master];\r\nGO\r\n\r\n";

        // Grab the original file size as template for new files.
        var templateSizeMb = 64;
        // The first ROWS file with a positive size metric wins, and the loop stops at the break.
        // If no such file exists, templateSizeMb keeps its initial 64, and the same value is used
        // for both SIZE and FILEGROWTH.
        foreach (var f in tempDb.ChildrenOfType("db.mssql.database.file"))
        {
            var fileType = f.GetAttribute("db.mssql.database.file.type");
            if (string.Equals(fileType, "ROWS", StringComparison.OrdinalIgnoreCase))
            {
                var size = f.GetMetricInt("db.mssql.database.file.size_mb");
                if (size is > 0)
                {
                    templateSizeMb = size.Value;
                    break;
                }
            }
        }

        // Numbering continues from the existing count, so 4 existing files yield tempdev5 through
        // tempdev8. Each file gets a bare relative FILENAME, which the trailing note tells the
        // operator to replace.
        for (var i = 1; i <= filesToAdd; i++)
        {
            var fileName = $"tempdev{dataFileCount + i}";
            script += $"ALTER DATABASE [tempdb] ADD FILE (\r\n" +
                      $"    NAME = N'{fileName}',\r\n" +
                      $"    FILENAME = N'{fileName}.ndf',\r\n" +
                      $"    SIZE = {templateSizeMb}MB,\r\n" +
                      $"    MAXSIZE = UNLIMITED,\r\n" +
                      $"    FILEGROWTH = {templateSizeMb}MB\r\n" +
                      $");\r\nGO\r\n\r\n";
        }

        script += "-- NOTE: Update FILENAME paths to match your TempDB storage layout.\r\n" +
                  "-- All TempDB data files should be equal in size for proportional fill.\r\n";

        checkResult.Script = script;

        results.Add(checkResult);
        return results;
    }
}
