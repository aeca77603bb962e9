using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Database data/log file's internal free space (% free per file) is low. Server-level:
    ///     iterates every database under the target and each of its ROWS and LOG files.
    ///
    ///     Severity elevates when growth can't help: auto-growth disabled (FILEGROWTH = 0)
    ///     or file at its MAX_SIZE. Those files will block writes once full, so they get
    ///     the critical-leaning recommendation rather than the "monitor growth" advice.
    /// </summary>
    public sealed class DataFileFreeSpaceCheck : IAdvancedCheck
    {
        public string CheckTypeName => "db.mssql.database.file.free_space_low";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            // Azure SQL Database: file space is platform-managed, so skip.
            var engineEdition = serverResource.GetInt("db.mssql.engine_edition");
            // Only edition 5 is skipped here; Managed Instance (8) is still checked, unlike the
            // compatibility check.
            if (engineEdition == 5)
                return results;

            foreach (var child in targetResource.ChildrenOfType("db.mssql.database"))
            {
                foreach (var file in child.ChildrenOfType("db.mssql.database.file"))
                {
                    var fileType = file.GetAttribute("db.mssql.database.file.type");
                    if (!string.Equals(fileType, "ROWS", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(fileType, "LOG", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Free percentage is derived from the file's used_percent metric.
                    var usedPercent = file.GetLatestMetric("db.mssql.database.file.used_percent");
                    if (usedPercent == null)
                        continue;

                    // Files at or above 10% free are skipped; for example, 93.5% used gives 6.5%
                    // free, which is flagged.
                    var freePercent = 100.0 - usedPercent.Value;
                    if (freePercent >= 10)
                        continue;

                    var sizeMb = file.GetLatestMetric("db.mssql.database.file.size_mb");
                    var usedMb = file.GetLatestMetric("db.mssql.database.file.used_mb");
                    var freeMb = file.GetLatestMetric("db.mssql.database.file.free_mb");

                    // SQL Server can't extend a file when ANY of:
                    //   - FILEGROWTH = 0 (auto-growth disabled, regardless of max_size)
                    //   - max_size = 0 (no growth allowed)
                    //   - max_size > 0 AND current size >= max_size (hit ceiling; >= covers
                    //     a file that overshot its cap)
                    // Either condition alone blocks growth and can cause writes to
                    // fail once the file fills.
                    var growth = file.GetAttribute("db.mssql.database.file.growth");
                    var maxSizeMb = file.GetLong("db.mssql.database.file.max_size_mb");
                    // A max_size of 0 counts as at maximum; a missing or negative max_size never
                    // does, and size above the cap also counts.
                    var atMaxSize = maxSizeMb == 0 || (maxSizeMb is > 0 && sizeMb is { } s && s >= maxSizeMb.Value);
                    // Only the exact string "0" disables growth; a missing growth attribute counts
                    // as growth enabled.
                    var autoGrowthDisabled = string.Equals(growth, "0", StringComparison.Ordinal);
                    var canGrow = !autoGrowthDisabled && !atMaxSize;

                    // Severity by file fullness, then shifted up one step when growth can't
                    // help. Keeps the worst offender on the badge; tooltip explains why.
                    double severity = freePercent < 1 ? 22d
                        : freePercent < 5            ? SeverityLevels.Error
                        :                              14d;
                    if (!canGrow)
                        severity = SeverityLevels.Shift(severity, 1, 12d);

                    var dbName = child.Name;
                    var fileName = file.Name;

                    var result = new CheckResult(checkType)
                    {
                        ResourceId = file.ResourceId,
                        ResourceName = fileName,
                        ObjectIdentifier = file.FullPath,
                        Severity = (int)severity,
                        Inactive = false,
                        Foreground = Color.White,
                        Background = severity >= SeverityLevels.Critical
                            ? Color.FromArgb(207, 0, 15)
                            : Color.FromArgb(240, 84, 30),
                    };

                    result.AddOutputText($"[{fileName}] on [{dbName}] has {freePercent:N1}% free space.");
                    result.AddFinding($"File: [{fileName}] ({fileType}) on [{dbName}]");
                    result.AddFinding($"Free space: {freePercent:N1}%");
                    if (sizeMb != null)
                        result.AddFinding($"Current size: {(long)sizeMb.Value} MB" + (usedMb != null ? $" ({(long)usedMb.Value} MB used)" : string.Empty));
                    if (freeMb != null)
                        result.AddFinding($"Free: {(long)freeMb.Value} MB");
                    if (!canGrow)
                        result.AddFinding(autoGrowthDisabled && atMaxSize
                            ? "Auto-growth is disabled and the file has reached its configured maximum size — it cannot grow further and will fail the next write once full."
                            : autoGrowthDisabled
                                ? "Auto-growth is disabled on this file — it will not grow on its own and will fail the next write once full."
                                : "This file has reached its configured maximum size — it cannot grow further and will fail the next write once full.");
                    else
                        result.AddFinding("Auto-growth is enabled and there is room to grow before the configured maximum — increase it now to avoid a growth event under load.");
                    result.OutputTooltip = $"File: [{fileName}]\r\nDatabase: [{dbName}]\r\nFree space: {freePercent:N1}%\r\n\r\n" +
                                           (canGrow
                                            ? "Auto-growth can extend this file, but growing it ahead of time avoids a growth event under load."
                                            : "This file cannot extend itself. Add space manually before it fills.");
                    // ALTER DATABASE MODIFY FILE: default to ~110% of used_mb so the file has
                    // genuine headroom. Cap at max_size when set (can't grow beyond the
                    // configured ceiling) and keep it strictly greater than current size
                    // (no-op MODIFY is rejected by the engine).
                    if (!atMaxSize && sizeMb != null && usedMb != null)
                    {
                        // The target is at least 110% of used space and at least one MB above the
                        // current size; for example, used 900 and size 950 give max(990, 951) =
                        // 990 MB.
                        var headroomMb = Math.Max(
                            (long)Math.Ceiling((decimal)usedMb.Value * 1.10m),
                            (long)Math.Ceiling(sizeMb.Value) + 1);
                        // Capping at max_size can bring the target down to the current size or
                        // below, which the check just below catches.
                        if (maxSizeMb is > 0)
                            headroomMb = Math.Min(headroomMb, maxSizeMb.Value);
                        // When the cap leaves no growth, the result is still reported but without
                        // a script.
                        if (headroomMb > sizeMb.Value)
                        {
                            var safeDbName = dbName.Replace("]", "]]");
                            var safeFileName = fileName.Replace("'", "''");
                            result.Script = $"ALTER DATABASE [{safeDbName}]\r\n" +
                                            $"MODIFY FILE (NAME = N'{safeFileName}', SIZE = {headroomMb}MB);\r\nGO\r\n";
                        }
                    }
                    results.Add(result);
                }
            }

            return results;
        }
    }
}
