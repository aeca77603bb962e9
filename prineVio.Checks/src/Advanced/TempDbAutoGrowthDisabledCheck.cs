/*
 * Finds the tempdb node from the target resource, walks its file children and counts those whose
 * growth value is exactly zero. A count of one or more gives one result that repeats the count in
 * its summary, first finding and tooltip. The attached script only lists the files' growth
 * settings from sys.master_files. Files are counted but never named in the output.
 */
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class TempDbAutoGrowthDisabledCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_auto_growth_disabled";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var outputs = new List<CheckResult>();

        var tempDbNode = AdvancedSqlContext.FindTempDb(targetResource);
        // Without a tempdb node there is nothing to inspect.
        if (tempDbNode is null)
            return outputs;

        // Example: three files with growth 0, 0 and 8192 give a count of 2, shown as "2 file(s)"
        // in the summary.
        var disabledGrowthCount = 0;
        foreach (var fileNode in tempDbNode.ChildrenOfType("db.mssql.database.file"))
        {
            // A growth of 0 means growth is disabled; a missing value is not counted.
            var growth = fileNode.GetInt("db.mssql.database.file.growth");
            if (growth == 0)
                disabledGrowthCount++;
        }

        // One file with disabled growth is enough to report.
        if (disabledGrowthCount <= 0)
            return outputs;

        // This uses the same severity 24 and red as the auto close check, above the auto shrink
        // check's 20.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 24,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(207, 0, 15)
        };

        // The summary, the first finding and the tooltip all show this one count, so a change to
        // how files are counted shows in all three.
        result.AddOutputText($"TempDB has {disabledGrowthCount} file(s) with auto-growth disabled.");
        result.AddFinding($"Files with auto-growth disabled: {disabledGrowthCount}");
        result.AddFinding($"Recommended: Auto-growth should be enabled on all TempDB files");
        result.AddFinding("If TempDB runs out of space with auto-growth disabled, queries will fail with errors.");

        result.OutputTooltip =
            $"Files with disabled auto-growth: {disabledGrowthCount}\r\n" +
            $"\r\n" +
            $"Enable auto-growth as a safety net. Pre-size TempDB files to reduce actual growth events.";

        // The script only queries settings and leaves the fix commented out, because file names
        // and growth sizes differ per server.
        result.Script =
            "-- Review TempDB file growth settings:\r\n" +
            "SELECT name, physical_name, size/128 AS SizeMB, growth, is_percent_growth\r\n" +
            "FROM sys.master_files WHERE database_id = DB_ID('tempdb');\r\n" +
            "GO\r\n" +
            "\r\n" +
            "-- Enable auto-growth (example, use fixed growth):\r\n" +
            "-- ALTER DATABASE [tempdb] MODIFY FILE (NAME = N'tempdev', FILEGROWTH = 256MB);\r\n";

        // At most one result is returned per run, however many files have growth disabled.
        outputs.Add(result);

        return outputs;
    }
}
