/*
 * Reports each file, in every database except tempdb, that is flagged for percentage growth and
 * whose growth value is not "0", with one result per file. Each result shows the current
 * percentage and a fixed replacement: 128 MB for LOG files, 256 MB otherwise. It also carries a
 * script that switches the file to that fixed FILEGROWTH.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class AutoGrowthPercentCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_auto_growth";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
        {
            if (IsSystemDb(db.Name))
                continue;

            foreach (var file in db.ChildrenOfType("db.mssql.database.file"))
            {
                var isPercent = file.GetBool("db.mssql.database.file.is_percent_growth");
                // Only an explicit true passes, so a missing or false flag skips the file.
                if (isPercent != true)
                    continue;

                var growth = file.GetAttribute("db.mssql.database.file.growth");
                // A growth of exactly "0" is skipped here, and AutoGrowthDisabledCheck reports
                // those files instead. Any other text, including a missing value, still goes
                // ahead.
                if (string.Equals(growth, "0", StringComparison.Ordinal))
                    continue;

                var fileType = file.GetAttribute("db.mssql.database.file.type") ?? "unknown";
                var sizeMb = file.GetLatestMetric("db.mssql.database.file.size_mb");
                var recommendedMb = string.Equals(fileType, "LOG", StringComparison.OrdinalIgnoreCase) ? 128 : 256;

                var priorityResult = new CheckResult(checkType)
                {
                    ResourceId = file.ResourceId,
                    ResourceName = file.Name,
                    ObjectIdentifier = file.FullPath,
                    Severity = 16,
                    Inactive = false,
                    Foreground = Color.White,
                    Background = Color.FromArgb(240, 84, 30),
                };

                priorityResult.AddOutputText(
                    $"File [{file.Name}] on [{db.Name}] uses percentage auto-growth.");

                priorityResult.AddFinding($"File: [{file.Name}] on [{db.Name}]");
                // The growth text is shown unparsed with a "%" appended, so "10" reads "growth =
                // 10%".
                priorityResult.AddFinding($"Current: growth = {growth}%");
                priorityResult.AddFinding($"Recommended: growth = {recommendedMb} MB (fixed)");

                if (sizeMb.HasValue)
                    priorityResult.AddFinding($"Current size: {(long)sizeMb.Value} MB");

                priorityResult.AddFinding(
                    "Percentage growth causes increasingly large growth events as the file grows.");

                priorityResult.OutputTooltip =
                    $"File: [{file.Name}]\r\n" +
                    $"Database: [{db.Name}]\r\n" +
                    $"Growth: {growth}%\r\n" +
                    $"Recommended: {recommendedMb} MB fixed";

                var dbSqlSafe = db.Name.Replace("]", "]]");
                var fileSqlSafe = file.Name.Replace("'", "''");
                priorityResult.Script =
                    $"ALTER DATABASE [{dbSqlSafe}]\r\n" +
                    $"MODIFY FILE (NAME = N'{fileSqlSafe}', FILEGROWTH = {recommendedMb}MB);\r\nGO\r\n";

                results.Add(priorityResult);
            }
        }

        return results;
    }

    /// <summary>
    /// Only tempdb is excluded here, so files in master, model and msdb are checked;
    /// AutoGrowthHappeningCheck skips all four.
    /// </summary>
    static bool IsSystemDb(string name) =>
        string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase);
}
