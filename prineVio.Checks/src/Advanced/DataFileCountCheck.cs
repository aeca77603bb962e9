using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Server-level check for databases with too few data files relative to CPU cores
    ///     Multiple data files improve I/O parallelism and reduce allocation contention
    /// </summary>
    public sealed class DataFileCountCheck : IAdvancedCheck
    {
        public string CheckTypeName => "db.mssql.data_file_count";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            // Count actual data files under this database for accuracy
            var dataFiles = targetResource.ChildrenOfType("db.mssql.database.file")
                .Where(f => string.Equals(f.GetAttribute("db.mssql.database.file.type"), "ROWS", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var currentDataFileCount = dataFiles.Count;
            if (currentDataFileCount == 0)
            {
                // Fall back to attribute if no file children available
                currentDataFileCount = targetResource.GetMetricInt("db.mssql.database.data_file_count") ?? 0;
                if (currentDataFileCount == 0)
                    return results;
            }

            var cpuCount = serverResource.GetInt("host.cpu_count");
            if (cpuCount == null || cpuCount <= 0)
                return results;

            var cores = cpuCount.Value;

            // Recommended count: cores / 4, minimum 1.
            var recommendedCount = Math.Max(1, cores / 4);

            // Cap at a reasonable number
            if (recommendedCount > 8)
                recommendedCount = 8;

            if (currentDataFileCount >= recommendedCount)
                return results;

            var severity = SeverityLevels.Minor;

            var result = new CheckResult(checkType)
            {
                ResourceId = targetResource.ResourceId,
                ResourceName = targetResource.Name,
                ObjectIdentifier = targetResource.FullPath,
                Severity = severity,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(99, 192, 223),
            };

            result.AddOutputText($"[{targetResource.Name}] has {currentDataFileCount} data file(s), recommended {recommendedCount}.");
            result.AddFinding($"Current: data files = {currentDataFileCount}");
            result.AddFinding($"Recommended: data files = {recommendedCount}");
            result.AddFinding($"Server: {cores} CPU cores (formula: max(1, cores/4), capped at 8)");
            result.AddFinding("Multiple data files can improve I/O parallelism by reducing allocation contention.");
            result.OutputTooltip = $"Database: [{targetResource.Name}]\r\nCurrent: {currentDataFileCount} data file(s)\r\n" +
                                   $"Recommended: {recommendedCount}\r\nCPU Cores: {cores}";
            // ADD FILE statements to reach the recommended count, sized to match an existing data
            // file (or 64 MB when none is known) so the new files aren't tiny. Existing data
            // files aren't resized.
            var safeDbName = targetResource.Name.Replace("]", "]]");
            // addCount is always positive here, because the count check above returned early
            // otherwise.
            var addCount = recommendedCount - currentDataFileCount;
            // With no ROWS children the base is "data" at 64 MB, even when the count came from the
            // fallback metric.
            var (baseName, baseSizeMb) = GetExistingFileInfo(dataFiles);
            var script = $"USE [master];\r\nGO\r\n\r\n";
            for (int i = 1; i <= addCount; i++)
            {
                // New names continue from the current count, so with 2 files and a base "db",
                // files db_3 and db_4 are added; single quotes are doubled for the N'' literal.
                var fileName = $"{baseName}_{currentDataFileCount + i}".Replace("'", "''");
                script += $"ALTER DATABASE [{safeDbName}] ADD FILE (\r\n" +
                          $"    NAME = N'{fileName}',\r\n" +
                          $"    FILENAME = N'{fileName}.ndf',\r\n" +
                          $"    SIZE = {baseSizeMb}MB,\r\n" +
                          $"    MAXSIZE = UNLIMITED,\r\n" +
                          $"    FILEGROWTH = {baseSizeMb}MB\r\n" +
                          $");\r\nGO\r\n\r\n";
            }
            script += "-- NOTE: Update FILENAME paths to match your storage layout.\r\n";
            result.Script = script;
            results.Add(result);

            return results;
        }

        /// <summary>
        /// Reads the first existing ROWS file's name and size so newly-added files can mirror
        /// it. Falls back to "data" and 64 MB when no existing file child is available.
        /// </summary>
        private static (string baseName, int baseSizeMb) GetExistingFileInfo(List<IResourceNode> dataFiles)
        {
            var baseName = "data";
            var baseSize = 64;
            if (dataFiles.Count > 0)
            {
                var first = dataFiles[0];
                baseName = first.Name;
                if (first.GetMetricLong("db.mssql.database.file.size_mb") is { } sizeMb && sizeMb > 0)
                    baseSize = (int)Math.Max(sizeMb, 8);
            }
            return (baseName, baseSize);
        }
    }
}
