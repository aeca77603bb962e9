/*
 * Warns when a user table's identity column has used most of its data type's range. It skips
 * system databases, then reads the latest percent-used metric for each table. Tables at or above
 * 80% produce a High result, and tables above 95% produce a Critical one. Data type, current value
 * and maximum value are optional attributes that only enrich the findings and tooltip.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Identity columns count up to the maximum of their data type. When they reach it, inserts fail
/// outright regardless of available storage, and changing the type later means a table
/// rewrite during a maintenance window.
/// </summary>
public sealed class IdentityNearMaxCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tbl_identity_near_max";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        foreach (var database in targetResource.ChildrenOfType("db.mssql.database"))
        {
            // The system databases master, model, msdb and tempdb are never assessed. The name
            // match ignores case, so "MSDB" is skipped too.
            if (IsSystemDb(database.Name))
                continue;

            foreach (var table in database.ChildrenOfType("db.mssql.database.table"))
            {
                // Collected for the identity column only; no identity means no metric
                var percent = table.GetLatestMetric("db.mssql.database.table.identity.percent_used");
                // A table with no identity metric is skipped here, the same as one under 80%. For
                // example, 79.9 is skipped and 80.0 is reported.
                if (percent is null || percent.Value < 80)
                    continue;

                // The upper limit is exclusive. A value of 95.0 stays High, while 95.1 becomes
                // Critical.
                var severity = percent.Value > 95
                    ? Severity.Critical
                    : Severity.High;

                // When the type attribute is missing, "int" is shown in the findings and tooltip.
                // It does not affect severity.
                var dataType = table.GetAttribute("db.mssql.database.table.identity.data_type") ?? "int";
                // The last and max values stay as strings and are shown as stored. They are only
                // displayed, never compared.
                var last = table.GetAttribute("db.mssql.database.table.identity.last_value");
                var max = table.GetAttribute("db.mssql.database.table.identity.max_value");

                var result = new CheckResult(checkType)
                {
                    ResourceId = table.ResourceId,
                    ResourceName = table.Name,
                    ObjectIdentifier = table.FullPath,
                    Severity = severity,
                    Inactive = false,
                    Foreground = Color.White,
                    Background = severity == Severity.Critical
                        ? Color.FromArgb(207, 0, 15)
                        : Color.FromArgb(240, 84, 30)
                };

                // N1 rounds to one decimal place, so 87.25 appears as 87.3 (the exact separators
                // depend on culture).
                result.AddOutputText($"Identity column on [{database.Name}].[{table.Name}] is {percent.Value:N1}% used.");
                result.AddFinding($"Table: [{database.Name}].[{table.Name}]");
                result.AddFinding($"Identity usage: {percent.Value:N1}%");
                result.AddFinding($"Data type: {dataType}");
                // The current and maximum findings appear only when the collector stored those
                // attributes, so the number of findings varies from table to table.
                if (last is not null)
                    result.AddFinding($"Current value: {last}");
                if (max is not null)
                    result.AddFinding($"Maximum value: {max}");
                // The advice text follows the same severity split as the colours above: Critical
                // warns of imminent failure, and High advises planning a migration.
                result.AddFinding(severity == Severity.Critical
                    ? "Identity column is critically close to maximum — inserts will fail when exhausted."
                    : "Identity column is approaching maximum — plan migration to a larger data type.");
                result.OutputTooltip = $"Table: [{database.Name}].[{table.Name}]\r\n"
                       + $"Usage: {percent.Value:N1}%\r\n"
                       + $"Type: {dataType}\r\n\r\n"
                       + "When the identity value reaches the maximum for its data type, INSERT operations will fail. "
                       + "Consider migrating to bigint.";

                results.Add(result);
            }
        }

        return results;
    }

    private static bool IsSystemDb(string name) =>
        string.Equals(name, "master", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "model", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase);
}
