/*
 * Flags each user database (tempdb, master, model and msdb are excluded) where at least one file
 * reports a positive latest auto-growth count, producing one result per database rather than per
 * file. A first pass over the files sorts the grown ones into a data list and a log list, and
 * these feed the findings, the tooltip and the total count. A second pass over the files builds a
 * pre-sizing script. Files typed LOG go to the log list, and every other type, including a missing
 * one, counts as data.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class AutoGrowthHappeningCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_auto_growth_happening";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
        {
            if (IsSystemDb(db.Name))
                continue;

            var dataGrows = new List<string>();
            var logGrows = new List<string>();

            foreach (var file in db.ChildrenOfType("db.mssql.database.file"))
            {
                var growthCount = file.GetLatestMetric("db.mssql.database.file.auto_growth_count");
                // Skips a file whose count metric is missing, zero or negative; the pattern also
                // binds the value to grows for the label below.
                if (growthCount is not { } grows || grows <= 0)
                    continue;

                var fileType = file.GetAttribute("db.mssql.database.file.type") ?? "unknown";
                var sizeMb = file.GetLatestMetric("db.mssql.database.file.size_mb");
                var sizeStr = sizeMb is { } m ? ((long)m).ToString() : "?";
                // For example, a 512.7 MB file grown 3.0 times reads "[f] (512 MB, grown 3x)", and
                // a missing size prints "?".
                var growStr = $"[{file.Name}] ({sizeStr} MB, grown {(long)grows}x)";

                if (string.Equals(fileType, "LOG", StringComparison.OrdinalIgnoreCase))
                    logGrows.Add(growStr);
                else
                    dataGrows.Add(growStr);
            }

            // A database with no grown file yields no result, so no script is built for it.
            if (dataGrows.Count == 0 && logGrows.Count == 0)
                continue;

            var priorityResult = new CheckResult(checkType)
            {
                ResourceId = db.ResourceId,
                ResourceName = db.Name,
                ObjectIdentifier = db.FullPath,
                Severity = 16,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(240, 84, 30),
            };

            var totalGrowing = dataGrows.Count + logGrows.Count;
            priorityResult.AddOutputText(
                $"Auto-growth detected on {totalGrowing} file(s) in [{db.Name}].");

            if (dataGrows.Count > 0)
            {
                priorityResult.AddFinding($"Data files grown: {dataGrows.Count}");
                foreach (var g in dataGrows)
                    priorityResult.AddFinding($"  {g}");
            }

            if (logGrows.Count > 0)
            {
                priorityResult.AddFinding($"Log files grown: {logGrows.Count}");
                foreach (var g in logGrows)
                    priorityResult.AddFinding($"  {g}");
            }

            priorityResult.AddFinding(
                "Frequent auto-growth events cause I/O stalls and file fragmentation.");

            priorityResult.OutputTooltip =
                $"Database: [{db.Name}]\r\n" +
                $"Data file growths: {dataGrows.Count}\r\n" +
                $"Log file growths: {logGrows.Count}\r\n\r\n" +
                $"Consider pre-sizing files to avoid auto-growth during peak workloads.";

            var dbSqlSafe = db.Name.Replace("]", "]]");
            var scriptLines = $"-- Pre-size files to reduce auto-growth on [{dbSqlSafe}]\r\n";
            scriptLines += "-- Review current sizes and adjust values below.\r\n\r\n";

            // This pass walks all files again and includes every file with a positive size, not
            // only the grown ones, so one grown file still produces a line for each sized file in
            // the database.
            foreach (var file in db.ChildrenOfType("db.mssql.database.file"))
            {
                var sizeMb = file.GetLatestMetric("db.mssql.database.file.size_mb");
                if (sizeMb is not { } mb || mb <= 0)
                    continue;

                // The new size is 25% above the current size, rounded up to a whole MB: 1000 MB
                // becomes 1250 MB, and 401 MB becomes 501.25 and then 502 MB.
                var recommendedSize = (int)Math.Ceiling(mb * 1.25);
                var fileSqlSafe = file.Name.Replace("'", "''");
                // A missing type falls back to "ROWS" and so gets the 256 MB growth, the same as
                // any type other than LOG.
                var fileType = file.GetAttribute("db.mssql.database.file.type") ?? "ROWS";
                var filegrowth = string.Equals(fileType, "LOG", StringComparison.OrdinalIgnoreCase) ? 128 : 256;

                scriptLines += $"ALTER DATABASE [{dbSqlSafe}]\r\n";
                scriptLines += $"MODIFY FILE (NAME = N'{fileSqlSafe}', SIZE = {recommendedSize}MB, FILEGROWTH = {filegrowth}MB);\r\nGO\r\n\r\n";
            }

            priorityResult.Script = scriptLines;

            results.Add(priorityResult);
        }

        return results;
    }

    static bool IsSystemDb(string name) =>
        string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "master", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "model", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase);
}
