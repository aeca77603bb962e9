/*
 * Produces at most one result, for the target resource itself, reporting AUTO_UPDATE_STATISTICS as
 * disabled. The result supplies a script from AdvancedSqlContext.AlterDatabaseSet with the option
 * AUTO_UPDATE_STATISTICS ON.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class AutoUpdateStatsCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_auto_update_statistics";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var value = targetResource.GetAttribute("db.mssql.database.is_auto_update_stats_on");
        // An absent attribute gives no result. Without this guard, a missing value would reach the
        // next test, which reports anything GetBool does not return as true.
        if (value == null)
            return results;

        var isAutoUpdateStatsOn = targetResource.GetBool("db.mssql.database.is_auto_update_stats_on");
        // Once a value exists, every outcome other than true is treated as OFF.
        if (isAutoUpdateStatsOn == true)
            return results;

        var dbName = targetResource.Name;
        var priorityResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = dbName,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 20,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30),
        };

        priorityResult.AddOutputText(
            $"AUTO_UPDATE_STATISTICS is disabled on [{dbName}].");

        // The findings and tooltip state OFF whatever the raw attribute text was.
        priorityResult.AddFinding($"Current: AUTO_UPDATE_STATISTICS = OFF");
        priorityResult.AddFinding($"Recommended: AUTO_UPDATE_STATISTICS = ON");
        priorityResult.AddFinding(
            "Stale statistics cause the query optimizer to generate suboptimal execution plans.");

        priorityResult.OutputTooltip =
            $"Database: [{dbName}]\r\n" +
            $"Current: AUTO_UPDATE_STATISTICS = OFF\r\n" +
            $"Recommended: AUTO_UPDATE_STATISTICS = ON\r\n\r\n" +
            $"When AUTO_UPDATE_STATISTICS is disabled, statistics become stale as data is " +
            $"inserted, updated, or deleted. Stale statistics are one of the most common " +
            $"causes of query performance degradation.";

        priorityResult.Script = AdvancedSqlContext.AlterDatabaseSet(dbName, "AUTO_UPDATE_STATISTICS ON");

        results.Add(priorityResult);
        return results;
    }
}
