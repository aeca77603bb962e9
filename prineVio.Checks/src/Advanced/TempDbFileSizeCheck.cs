/*
 * Raises one MEDIUM-severity result when TempDB's ROWS data files do not all report the same size.
 * It gathers (name, size MB) pairs from files that have a size metric and compares their minimum
 * with their maximum. The script grows every smaller file to the largest size with MODIFY FILE. It
 * never shrinks a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags when tempdb data files have different sizes.
/// Microsoft recommends all TempDB data files be the same size for proportional fill.
/// </summary>
public sealed class TempDbFileSizeCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_file_different_sizes";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var tempDb = AdvancedSqlContext.FindTempDb(targetResource);
        if (tempDb == null) return results;

        var dataFiles = new List<(string Name, int SizeMb)>();
        foreach (var f in tempDb.ChildrenOfType("db.mssql.database.file"))
        {
            var fileType = f.GetAttribute("db.mssql.database.file.type");
            if (!string.Equals(fileType, "ROWS", StringComparison.OrdinalIgnoreCase)) continue;
            var size = f.GetMetricInt("db.mssql.database.file.size_mb");
            // Data files without a size metric are left out entirely, so they appear neither in
            // the findings nor in the script.
            if (size != null) dataFiles.Add((f.Name, size.Value));
        }

        // At least two sized files are needed for the sizes to differ at all, so zero or one file
        // gives an empty list.
        if (dataFiles.Count < 2) return results;

        var minSize = dataFiles.Min(f => f.Item2);
        var maxSize = dataFiles.Max(f => f.Item2);
        // For example, sizes 1024, 1024 and 512 give min 512 and max 1024, which raises a result.
        // All-equal sizes return here.
        if (minSize == maxSize) return results;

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

        checkResult.AddOutputText($"TempDB data files have unequal sizes ({minSize} MB – {maxSize} MB).");
        checkResult.AddFinding("All TempDB data files should be the same size for proportional fill to work correctly.");

        foreach (var (name, sizeMb) in dataFiles)
            checkResult.AddFinding($"{name}: {sizeMb} MB");

        checkResult.OutputTooltip = $"Min: {minSize} MB, Max: {maxSize} MB\r\n\r\n" +
                                    "Proportional fill distributes writes evenly across equal-sized files. Unequal sizes cause disproportionate I/O on the largest file.";

        // Build script to equalize files
        var script = "USE [master];\r\nGO\r\n\r\n";
        // Only files below the maximum get a MODIFY FILE statement, so with 1024, 1024 and 512
        // only the 512 MB file is set to 1024. Single quotes in the name are doubled for the T-SQL
        // N'' literal.
        foreach (var (name, sizeMb) in dataFiles.Where(f => f.Item2 < maxSize))
            script += $"ALTER DATABASE [tempdb] MODIFY FILE (NAME = N'{name?.Replace("'", "''")}', SIZE = {maxSize}MB);\r\nGO\r\n";
        script += "\r\n-- All TempDB data files should be the same size for proportional fill.\r\n";
        checkResult.Script = script;

        results.Add(checkResult);
        return results;
    }
}
