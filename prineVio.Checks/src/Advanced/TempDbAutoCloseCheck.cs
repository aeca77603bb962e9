/*
 * Reports one result when the tempdb node found from the target resource has AUTO_CLOSE collected
 * and explicitly on. The attribute is tested for presence before its boolean is read, so an
 * uncollected setting and an off setting both end the run with an empty list. The result carries a
 * summary line, three findings, a tooltip and a script built by
 * AdvancedSqlContext.AlterDatabaseSet.
 */
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class TempDbAutoCloseCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_auto_close";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var outputs = new List<CheckResult>();

        var tempDbNode = AdvancedSqlContext.FindTempDb(targetResource);
        // A missing attribute means the setting was not collected, so nothing is reported rather
        // than assuming off.
        if (tempDbNode is null || tempDbNode.GetAttribute("db.mssql.database.is_auto_close_on") is null)
            return outputs;

        var autoClose = tempDbNode.GetBool("db.mssql.database.is_auto_close_on");
        // Only an explicit true reports; false or unreadable values are ignored.
        if (autoClose != true)
            return outputs;

        // Severity 24 with the darker red background is the same pair the auto-growth check uses,
        // and it ranks above the auto shrink check's 20.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 24,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(207, 0, 15)
        };

        result.AddOutputText("TempDB has AUTO_CLOSE enabled.");
        result.AddFinding($"Current: AUTO_CLOSE = ON on TempDB");
        result.AddFinding($"Recommended: AUTO_CLOSE = OFF");
        result.AddFinding("AUTO_CLOSE on TempDB causes severe performance and stability issues — TempDB is recreated on every restart.");

        result.OutputTooltip =
            $"Current: AUTO_CLOSE = ON (TempDB)\r\n" +
            $"Recommended: AUTO_CLOSE = OFF\r\n" +
            $"\r\n" +
            $"This setting should never be enabled on TempDB. It causes the database to close and reopen constantly, which is catastrophic for performance.";

        // The generated script turns the option off on tempdb by name.
        result.Script = AdvancedSqlContext.AlterDatabaseSet("tempdb", "AUTO_CLOSE OFF");

        // The list holds at most one result, since only the single tempdb node found from the
        // target is inspected.
        outputs.Add(result);

        return outputs;
    }
}
