/*
 * Reports a database whose automatic statistics creation is not on and attaches a script enabling
 * it. Run first checks that the attribute was captured at all and only then tests its boolean
 * value. As a result, missing data stays silent, while a captured value that does not read as true
 * yields one result.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags a database with <c>db.mssql.database.is_auto_create_stats_on = false</c>.
/// With auto-create stats disabled, the query optimizer cannot build statistics
/// on columns not covered by existing statistics, leading to bad plans for
/// queries touching those columns.
/// </summary>
public sealed class AutoCreateStatsCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_auto_create_statistics";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();
        // The raw-text presence test comes first. GetBool alone could not tell a missing attribute
        // apart from a false one, and a missing attribute must not be reported.
        var autoCreate = targetResource.GetAttribute("db.mssql.database.is_auto_create_stats_on");
        if (autoCreate is null)
        {
            return findings;
        }

        // Reaching the code after this test means the attribute exists but GetBool did not return
        // true.
        if (targetResource.GetBool("db.mssql.database.is_auto_create_stats_on") == true)
        {
            return findings;
        }

        var dbName = targetResource.Name;
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = dbName,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 20,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30)
        };
        result.AddOutputText($"AUTO_CREATE_STATISTICS is disabled on [{dbName}].");
        result.AddFinding("Current: AUTO_CREATE_STATISTICS = OFF");
        result.AddFinding("Recommended: AUTO_CREATE_STATISTICS = ON");
        result.AddFinding("The query optimizer cannot automatically create statistics needed for optimal query plans.");
        result.OutputTooltip =
            $"Database: [{dbName}]\r\n" +
            "Current: AUTO_CREATE_STATISTICS = OFF\r\n" +
            "Recommended: AUTO_CREATE_STATISTICS = ON\r\n\r\n" +
            "Without AUTO_CREATE_STATISTICS, the query optimizer may choose suboptimal execution plans " +
            "because it lacks cardinality information for columns not covered by existing statistics. " +
            "This is especially impactful for ad-hoc queries and new workloads.";
        // AlterDatabaseSet returns an empty string when dbName is null or empty, leaving the
        // result without a script.
        result.Script = AdvancedSqlContext.AlterDatabaseSet(dbName, "AUTO_CREATE_STATISTICS ON");
        findings.Add(result);
        return findings;
    }
}
