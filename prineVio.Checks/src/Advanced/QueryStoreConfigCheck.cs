/*
 * Reviews Query Store settings for each user database under the target node and returns findings
 * with remedy scripts. A database is skipped when it is a system database or has no actual-state
 * value. When the store is OFF, only the enable recommendation is considered and the remaining
 * tests are skipped. Otherwise the read-only, storage-usage, capture-mode and stale-threshold
 * tests run independently, so one database can produce up to four results. Results start from a
 * shared template, and the low-severity ones swap in a blue background afterwards.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Evaluates Query Store configuration against Senior DBA best practices.
/// Detects: Disabled state, Read-only due to storage bloat, high storage usage,
/// Incorrect capture modes, and stale query thresholds long enough to cause unbounded storage growth.
/// </summary>
public sealed class QueryStoreConfigCheck : IAdvancedCheck
{
    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    public string CheckTypeName => "db.mssql.query_store_config";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Only direct children of type db.mssql.database are examined, so the target is expected
        // to be the node that holds the databases.
        var databases = targetResource.ChildrenOfType("db.mssql.database");

        foreach (var database in databases)
        {
            // System databases are matched by name without regard to case.
            if (IsSystemDb(database.Name))
            {
                continue;
            }

            string? actualState = database.GetAttribute("db.mssql.database.query_store.actual_state");

            if (string.IsNullOrEmpty(actualState))
            {
                // Data was not collected - skip entirely instead of guessing.
                continue;
            }

            string? desiredState = database.GetAttribute("db.mssql.database.query_store.desired_state");
            string? captureMode = database.GetAttribute("db.mssql.database.query_store.capture_mode");
            string? staleThreshold = database.GetAttribute("db.mssql.database.query_store.stale_threshold_days");
            double? usedPercent = database.GetLatestMetric("db.mssql.database.query_store.used_percent");
            string databaseName = database.Name;

            // Each state is accepted either as its name or as its numeric code, so "OFF" and "0"
            // mean the same here; the later tests use "1", "2" and "2" in the same way.
            if (string.Equals(actualState, "OFF", StringComparison.OrdinalIgnoreCase)
                || string.Equals(actualState, "0", StringComparison.OrdinalIgnoreCase))
            {
                // Only worth recommending where the compatibility level supports Query Store.
                string? compatLevel = database.GetAttribute("db.mssql.database.compatibility_level");

                // The compatibility level must parse as an integer of at least 130. For example,
                // 120 or a missing value gives no result, while 150 gives a severity-8 result.
                if (!string.IsNullOrEmpty(compatLevel) && int.TryParse(compatLevel, out int level) && level >= 130)
                {
                    var result = CreateResult(checkType, database, 8);
                    result.AddOutputText($"Query Store is disabled on [{databaseName}].");
                    result.AddFinding("State: OFF");
                    result.AddFinding("Query Store provides query performance insights and regression detection.");
                    result.OutputTooltip =
                        $"Database: [{databaseName}]\r\n" +
                        "Query Store is not enabled.\r\n\r\n" +
                        "Enable it to track query plans and identify performance regressions.";
                    result.Script = AdvancedSqlContext.AlterDatabaseSet(databaseName, "QUERY_STORE = ON");
                    result.Background = Color.FromArgb(99, 192, 223);
                    results.Add(result);
                }

                // This continue runs whether or not a result was added, so a disabled store never
                // reaches the storage, capture-mode or stale-threshold tests.
                continue;
            }

            // The store is flagged only when it is actually read-only while the desired state is
            // read-write, so a store deliberately set to READ_ONLY is not reported.
            if ((string.Equals(actualState, "READ_ONLY", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(actualState, "1", StringComparison.OrdinalIgnoreCase))
                && (string.Equals(desiredState, "READ_WRITE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(desiredState, "2", StringComparison.OrdinalIgnoreCase)))
            {
                var result = CreateResult(checkType, database, 20);
                result.AddOutputText($"Query Store on [{databaseName}] is in READ_ONLY mode.");
                result.AddFinding("Actual state: READ_ONLY");
                result.AddFinding("Desired state: READ_WRITE");
                result.AddFinding("The Query Store has switched to read-only — possibly due to storage limits.");
                result.OutputTooltip =
                    $"Database: [{databaseName}]\r\n" +
                    "Query Store is READ_ONLY (desired: READ_WRITE).\r\n\r\n" +
                    "This usually means the storage limit was reached. Increase max storage or purge old data.";
                // The script joins two ALTER statements: the storage limit is raised to 2048 MB
                // first, then the operation mode is set back to READ_WRITE.
                result.Script =
                    AdvancedSqlContext.AlterDatabaseSet(databaseName, "QUERY_STORE (MAX_STORAGE_SIZE_MB = 2048)") +
                    AdvancedSqlContext.AlterDatabaseSet(databaseName, "QUERY_STORE = ON (OPERATION_MODE = READ_WRITE)");
                results.Add(result);
            }

            // With no usage metric, this test is skipped silently.
            if (usedPercent.HasValue)
            {
                double used = usedPercent.Value;

                if (used > 80)
                {
                    // Usage must exceed 80 to be reported, so exactly 80 gives nothing. For
                    // example, 85 gives severity 16, and 96.3 gives severity 20, displayed as
                    // "96.3%".
                    int severity = used > 95 ? 20 : 16;
                    var result = CreateResult(checkType, database, severity);
                    result.AddOutputText($"Query Store on [{databaseName}] is {used:0.#}% full.");
                    result.AddFinding($"Storage used: {used:0.#}%");
                    result.AddFinding("When storage is full, Query Store stops collecting new data.");
                    result.OutputTooltip =
                        $"Database: [{databaseName}]\r\n" +
                        $"Query Store usage: {used:0.#}%\r\n\r\n" +
                        "Increase MAX_STORAGE_SIZE_MB to avoid data loss.";
                    result.Script = AdvancedSqlContext.AlterDatabaseSet(databaseName, "QUERY_STORE (MAX_STORAGE_SIZE_MB = 2048)");
                    results.Add(result);
                }
            }

            // An empty capture mode is ignored; any other value except AUTO or its code "2" is
            // flagged, including numeric codes for other modes.
            if (!string.IsNullOrEmpty(captureMode)
                && !string.Equals(captureMode, "AUTO", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(captureMode, "2", StringComparison.OrdinalIgnoreCase))
            {
                var result = CreateResult(checkType, database, 8);
                result.AddOutputText($"Query Store capture mode on [{databaseName}] is {captureMode}.");
                result.AddFinding("Capture mode: " + captureMode);
                result.AddFinding("Recommended: AUTO — captures relevant queries based on resource consumption.");
                result.OutputTooltip =
                    $"Database: [{databaseName}]\r\n" +
                    $"Capture mode: {captureMode}\r\n\r\n" +
                    "AUTO mode captures queries exceeding resource thresholds, reducing overhead.";
                result.Script = AdvancedSqlContext.AlterDatabaseSet(databaseName, "QUERY_STORE (QUERY_CAPTURE_MODE = AUTO)");
                result.Background = Color.FromArgb(99, 192, 223);
                results.Add(result);
            }

            // The threshold must parse as a number and exceed 14. For example, 14 passes and 30 is
            // flagged as "30 days", with a script that sets it to 14.
            if (!string.IsNullOrEmpty(staleThreshold) && double.TryParse(staleThreshold, out double staleDays) && staleDays > 14)
            {
                var result = CreateResult(checkType, database, 8);
                result.AddOutputText($"Query Store stale threshold on [{databaseName}] is {staleDays:0} days.");
                result.AddFinding($"Stale query threshold: {staleDays:0} days");
                result.AddFinding("Recommended: 7–14 days");
                result.AddFinding("Long retention periods increase storage usage without proportional benefit.");
                result.OutputTooltip =
                    $"Database: [{databaseName}]\r\n" +
                    $"Stale threshold: {staleDays:0} days\r\n\r\n" +
                    "Reducing retention keeps storage manageable and improves cleanup performance.";
                result.Script = AdvancedSqlContext.AlterDatabaseSet(databaseName, "QUERY_STORE (STALE_QUERY_THRESHOLD_DAYS = 14)");
                result.Background = Color.FromArgb(99, 192, 223);
                results.Add(result);
            }
        }

        return results;
    }

    /// <summary>
    /// Every result starts with the orange background; the severity-8 callers overwrite it with
    /// blue after creation.
    /// </summary>
    private static CheckResult CreateResult(CheckType checkType, IResourceNode database, int severity) =>
        new(checkType)
        {
            ResourceId = database.ResourceId,
            ResourceName = database.Name,
            ObjectIdentifier = database.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = ColorTranslator.FromHtml("#F0541E")
        };

    /// <summary>
    /// A null name matches none of the four names, so it is treated as a user database.
    /// </summary>
    private static bool IsSystemDb(string? name) =>
        string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "model", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase);
}
