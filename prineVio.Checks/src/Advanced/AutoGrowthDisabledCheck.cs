/*
 * Reports every database file whose growth attribute is exactly "0", with one result per file,
 * looking at each database child of the target resource. Each result has findings, a tooltip and a
 * T-SQL script that sets a fixed FILEGROWTH. The fixed size is 128 MB for files typed LOG and 256
 * MB for any other or missing type. Results come back in database-then-file order, and an empty
 * list means no file matched.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class AutoGrowthDisabledCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_file_auto_growth_disabled";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
        {
            foreach (var file in db.ChildrenOfType("db.mssql.database.file"))
            {
                var growth = file.GetAttribute("db.mssql.database.file.growth");
                // This is an ordinal match on the raw text, so only the exact string "0" counts. A
                // missing attribute or a value such as "0.0" or " 0" is skipped.
                if (!string.Equals(growth, "0", StringComparison.Ordinal))
                    continue;

                var fileType = file.GetAttribute("db.mssql.database.file.type") ?? "unknown";
                var sizeMb = file.GetLatestMetric("db.mssql.database.file.size_mb");
                var recommendedMb = string.Equals(fileType, "LOG", StringComparison.OrdinalIgnoreCase) ? 128 : 256;

                var priorityResult = new CheckResult(checkType)
                {
                    ResourceId = file.ResourceId,
                    ResourceName = file.Name,
                    ObjectIdentifier = file.FullPath,
                    Severity = 20,
                    Inactive = false,
                    Foreground = Color.White,
                    Background = Color.FromArgb(240, 84, 30),
                };

                priorityResult.AddOutputText(
                    $"Auto-growth disabled on [{file.Name}] in [{db.Name}].");

                priorityResult.AddFinding(
                    $"File: [{file.Name}] ({fileType}) on [{db.Name}]");
                priorityResult.AddFinding($"Current: auto-growth = DISABLED (growth = 0)");
                priorityResult.AddFinding($"Recommended: FILEGROWTH = {recommendedMb} MB");

                // Size is optional, and when present it is truncated rather than rounded, so
                // 1023.9 MB shows as 1023 MB.
                if (sizeMb.HasValue)
                    priorityResult.AddFinding($"Current size: {(long)sizeMb.Value} MB");

                priorityResult.AddFinding(
                    "When the file fills, further writes will fail until space is manually added.");

                priorityResult.OutputTooltip =
                    $"File: [{file.Name}]\r\n" +
                    $"Database: [{db.Name}]\r\n" +
                    $"Auto-growth: DISABLED\r\n" +
                    $"Recommended: {recommendedMb} MB fixed";

                // The database name sits inside a bracketed identifier, so each "]" is doubled:
                // a]b becomes [a]]b]. The file name sits inside an N'...' literal, so each single
                // quote is doubled.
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
}
