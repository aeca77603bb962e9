/*
 * Produces at most one result, for the target resource itself. When its auto-shrink flag reads as
 * true, the result carries a script from AdvancedSqlContext.AlterDatabaseSet with the option
 * AUTO_SHRINK OFF. Otherwise the list comes back empty.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class AutoShrinkCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_auto_shrink";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var isAutoShrinkOn = targetResource.GetBool("db.mssql.database.is_auto_shrink_on");
        // Only an explicit true is reported, so a missing attribute or any value GetBool does not
        // return as true gives no result. AutoUpdateStatsCheck works the other way round and
        // reports anything not true.
        if (isAutoShrinkOn != true)
            return results;

        // Here the target resource is the database itself, unlike the growth checks, which iterate
        // the database children of the target.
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
            $"AUTO_SHRINK is enabled on [{dbName}].");

        priorityResult.AddFinding($"Current: AUTO_SHRINK = ON");
        priorityResult.AddFinding($"Recommended: AUTO_SHRINK = OFF");
        priorityResult.AddFinding(
            "Periodic shrinking fragments indexes and wastes I/O as files regrow.");

        priorityResult.OutputTooltip =
            $"Database: [{dbName}]\r\n" +
            $"Current: AUTO_SHRINK = ON\r\n" +
            $"Recommended: AUTO_SHRINK = OFF\r\n\r\n" +
            $"AUTO_SHRINK periodically shrinks database files, which fragments indexes " +
            $"and wastes I/O as the files regrow. The resulting fragmentation degrades " +
            $"query performance significantly.";

        priorityResult.Script = AdvancedSqlContext.AlterDatabaseSet(dbName, "AUTO_SHRINK OFF");

        results.Add(priorityResult);
        return results;
    }
}
