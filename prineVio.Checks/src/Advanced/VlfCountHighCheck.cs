using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Returns a result when a database has an excessive number of virtual log files.
/// </summary>
public sealed class VlfCountHighCheck : IAdvancedCheck
{
    /// <summary>
    /// These fallbacks are used only when the check type has no thresholds configured.
    /// </summary>
    private const double DefaultWarningCount = 1000;
    private const double DefaultCriticalCount = 10000;

    /// <summary>
    /// Gets the check type handled by this implementation.
    /// </summary>
    public string CheckTypeName => "db.mssql.vlf_count_high";

    /// <summary>
    /// Returns actionable results for high-VLF databases.
    /// </summary>
    /// <param name="checkType">The loaded check type.</param>
    /// <param name="serverResource">The parent server resource.</param>
    /// <param name="targetResource">The database resource being evaluated.</param>
    /// <returns>The generated results.</returns>
    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        List<CheckResult> results = [];

        long? vlfCount = targetResource.GetMetricLong("db.mssql.database.vlf_count");

        if (vlfCount is null)
        {
            return results;
        }

        long vlfs = vlfCount.Value;
        // A configured threshold is cast to long, which drops any fractional part, so a value of
        // 999.9 compares as 999.
        long warningCount = (long?)checkType.Thresholds?.Warning ?? (long)DefaultWarningCount;
        long criticalCount = (long?)checkType.Thresholds?.Critical ?? (long)DefaultCriticalCount;

        // The comparisons are inclusive at both levels: exactly the warning count warns and
        // exactly the critical count is critical.
        if (vlfs < warningCount)
        {
            return results;
        }

        bool critical = vlfs >= criticalCount;

        CheckResult result = new(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = critical ? 20 : 16,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = critical
                ? System.Drawing.Color.FromArgb(207, 0, 15)
                : System.Drawing.Color.FromArgb(240, 84, 30),
        };

        result.AddOutputText($"{vlfs:N0} Virtual Log Files on [{targetResource.Name}].");

        result.AddFinding($"Current: VLF count = {vlfs:N0}");
        result.AddFinding($"Warning threshold: {warningCount:N0}");
        result.AddFinding($"Critical threshold: {criticalCount:N0}");
        result.AddFinding(critical
            ? "Transaction log operations and recovery will be severely impacted."
            : "Consider shrinking and regrowing the log with appropriate increments.");

        result.OutputTooltip = $"Database: [{targetResource.Name}]\r\n" +
            $"VLF Count: {vlfs:N0}\r\n" +
            $"Warning: >= {warningCount:N0}\r\n" +
            $"Critical: >= {criticalCount:N0}";

        // SQL Server has no "defragment the log" primitive: the supported fix is to
        // shrink the log down to its minimum and let it regrow in a single, larger
        // step, because each growth event adds VLFs and SHRINKFILE is what releases
        // the ones already added. The regrow step applies a flat 1GB.
        string? logFileName = FindLogFileName(targetResource);
        // The name is quoted only for the bracketed identifiers. A "]" in it is doubled, so "a]b"
        // becomes [a]]b].
        string databaseName = targetResource.Name;
        string quotedDatabase = databaseName.Replace("]", "]]");

        if (!string.IsNullOrEmpty(logFileName))
        {
            // The file name goes into N'...' string literals, so it is quoted by doubling single
            // quotes rather than brackets.
            string quotedLogFile = logFileName.Replace("'", "''");

            result.Script = $"USE [{quotedDatabase}];\r\nGO\r\n" +
                $"-- Shrink the log file to minimum\r\n" +
                $"DBCC SHRINKFILE (N'{quotedLogFile}', 1);\r\nGO\r\n" +
                $"-- Regrow with a single large increment to reduce VLF count\r\n" +
                $"ALTER DATABASE [{quotedDatabase}]\r\n" +
                $"MODIFY FILE (NAME = N'{quotedLogFile}', SIZE = 1024MB);\r\nGO\r\n";
        }
        else
        {
            // The "_log" name is a guess, so the script carries a comment telling the operator how
            // to check it before running.
            string assumedLogFile = (databaseName + "_log").Replace("'", "''");

            result.Script = $"USE [{quotedDatabase}];\r\nGO\r\n" +
                $"-- NOTE: Log file name assumed as '{assumedLogFile}'. Verify with: SELECT name FROM sys.database_files WHERE type = 1;\r\n" +
                $"DBCC SHRINKFILE (N'{assumedLogFile}', 1);\r\nGO\r\n" +
                $"ALTER DATABASE [{quotedDatabase}]\r\n" +
                $"MODIFY FILE (NAME = N'{assumedLogFile}', SIZE = 1024MB);\r\nGO\r\n";
        }

        results.Add(result);

        return results;
    }

    private static string? FindLogFileName(IResourceNode database)
    {
        foreach (IResourceNode file in database.ChildrenOfType("db.mssql.database.file"))
        {
            // Only the log file is actionable: SHRINKFILE/MODIFY FILE target it,
            // never a rows/FILESTREAM/fulltext file that happens to be named differently.
            if (string.Equals(file.GetAttribute("db.mssql.database.file.type"), "LOG", StringComparison.OrdinalIgnoreCase))
            {
                // The first LOG file found is returned, so a database with more than one log file
                // gets a script for that first file only.
                return file.Name;
            }
        }

        return null;
    }
}
