/*
 * Reports a database whose AUTO_CLOSE flag is on and attaches a script that turns it off. Run
 * yields zero or one result for the target database, and serverResource is not used.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags a database with <c>db.mssql.database.is_auto_close_on = true</c>.
/// AUTO_CLOSE shuts the database cleanly when the last connection drops,
/// then reopens it on the next connection, which adds first-connection
/// latency and a cold buffer cache.
/// </summary>
public sealed class AutoCloseCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_auto_close";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();
        // Both a missing attribute and a false value leave the list empty; only an explicit true
        // is reported.
        if (targetResource.GetBool("db.mssql.database.is_auto_close_on") != true)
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
        result.AddOutputText($"AUTO_CLOSE is enabled on [{dbName}].");
        result.AddFinding("Current: AUTO_CLOSE = ON");
        result.AddFinding("Recommended: AUTO_CLOSE = OFF");
        result.AddFinding("Each close/reopen cycle flushes the buffer cache, causing cold-cache performance on the next connection.");
        result.OutputTooltip =
            $"Database: [{dbName}]\r\n" +
            "Current: AUTO_CLOSE = ON\r\n" +
            "Recommended: AUTO_CLOSE = OFF\r\n\r\n" +
            "AUTO_CLOSE should be disabled unless the database is used very infrequently AND the instance is under severe resource contention.";
        // AlterDatabaseSet returns an empty string when the name is null or empty, so the result
        // then carries no runnable script.
        result.Script = AdvancedSqlContext.AlterDatabaseSet(dbName, "AUTO_CLOSE OFF");
        findings.Add(result);
        return findings;
    }
}
