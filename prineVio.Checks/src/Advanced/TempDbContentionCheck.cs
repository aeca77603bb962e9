/*
 * Raises one HIGH-severity result when TempDB allocation waits were present across the metric
 * window, and returns an empty list otherwise. It prefers the windowed summary of the wait metric
 * and falls back to a single integer reading when no window exists. To build the script, it counts
 * TempDB's ROWS data files and asks SqlServerCapabilities whether uniform extent allocation is
 * already the default. From those answers it adds either trace-flag commands or a note saying they
 * are not needed, and it adds a suggestion to add files while fewer than 8 exist.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags sustained PAGELATCH allocation contention on TempDB.
/// </summary>
public sealed class TempDbContentionCheck : IAdvancedCheck
{
    private const string WaitCountMetric = "db.mssql.tempdb.allocation_waits";

    public string CheckTypeName => "db.mssql.tempdb_contention";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Contention is flagged only when the wait has remained observable
        // throughout the monitoring window; a single transient snapshot occurrence
        // does not qualify (the metric is absent when it was not observable at the
        // most recent sample).
        int? waits;
        // A non-null window summary takes precedence, and the point reading is only used when no
        // summary exists for this metric.
        var summary = targetResource.GetMetricWindow(WaitCountMetric);
        if (summary != null)
        {
            // A window with no samples, or with a minimum that is null or zero, means the wait was
            // absent at some point, so nothing is flagged. Otherwise the reported count is the
            // latest sample rounded: for example Min 2 and Latest 3.6 give 4 waits.
            if (summary.SampleCount == 0 || summary.Min is null or <= 0) return results;
            waits = (int)Math.Round(summary.Latest);
        }
        else
        {
            // Without a window there is only the current integer value, and a null or non-positive
            // value is treated as no contention.
            var waitsValue = targetResource.GetMetricInt(WaitCountMetric);
            if (waitsValue is null or <= 0) return results;
            waits = waitsValue;
        }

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

        checkResult.AddOutputText($"TempDB has had PAGELATCH allocation contention throughout the check's monitoring window — {waits} wait(s) at the most recent sample.");
        checkResult.AddFinding($"Active PAGELATCH waits: {waits}");
        checkResult.AddFinding("Multiple sessions competing for TempDB allocation pages (PFS/GAM/SGAM).");
        checkResult.AddFinding("Mitigate by adding TempDB data files (1 per core, up to 8). See script for details.");
        checkResult.OutputTooltip = $"Sustained PAGELATCH allocation contention: {waits} wait(s) at the most recent sample\r\n\r\n" +
                                    "PAGELATCH_EX/PAGELATCH_SH waits on PFS/GAM/SGAM pages, present throughout the monitoring window, indicate TempDB contention.";

        // Check if file count is already adequate.
        //
        // Counted from the data-file child resources.
        var dataFileCount = 0;
        // Only children whose file type is ROWS are counted, so log files and children with no
        // type attribute do not add to the data-file count.
        if (AdvancedSqlContext.FindTempDb(targetResource) is { } tempDbNode)
        {
            foreach (var f in tempDbNode.ChildrenOfType("db.mssql.database.file"))
            {
                var fileType = f.GetAttribute("db.mssql.database.file.type");
                if (string.Equals(fileType, "ROWS", StringComparison.OrdinalIgnoreCase)) dataFileCount++;
            }
        }
        // When no data files are found, which includes a missing TempDB node, the count is floored
        // at 1 so the script text still shows a plausible current count.
        if (dataFileCount == 0) dataFileCount = 1;

        // The capability comes from the server resource, not the target, and its Reason text
        // becomes the first script comment when the capability is not supported.
        var sqlCapability = SqlServerCapabilities.For(serverResource).TempDbUniformExtentAllocationByDefault;
        var script = string.Empty;
        if (!sqlCapability.Supported)
        {
            script += $"-- {sqlCapability.Reason}.\r\n" +
                          "-- Enable trace flags to reduce allocation contention:\r\n" +
                          "DBCC TRACEON (1117, -1); -- Uniform extent allocation\r\nGO\r\n" +
                          "DBCC TRACEON (1118, -1); -- Full extent allocation\r\nGO\r\n\r\n";
        }
        else
        {
            // Uniform extent allocation is already the default here.
            script += "-- Uniform extent allocation is already the default here, so trace flags 1117 and 1118 are not needed.\r\n\r\n";
        }

        // At 8 or more data files the add-file suggestion is left out, so the script then holds
        // only the trace-flag part.
        if (dataFileCount < 8)
        {
            script += $"-- Current TempDB data files: {dataFileCount}. Consider adding more (up to 8):\r\n" +
                      $"-- ALTER DATABASE [tempdb] ADD FILE (NAME = N'tempdev_new', FILENAME = N'<path>', SIZE = <size>MB);\r\n";
        }

        checkResult.Script = script;

        results.Add(checkResult);
        return results;
    }
}
