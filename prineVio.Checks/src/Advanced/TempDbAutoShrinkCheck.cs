/*
 * Reports one result when the tempdb node found from the target resource has AUTO_SHRINK collected
 * and explicitly on, following the same presence-then-boolean steps as the auto close check. The
 * result holds a summary line, three findings, a tooltip and a script from
 * AdvancedSqlContext.AlterDatabaseSet that names tempdb and AUTO_SHRINK OFF.
 */
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class TempDbAutoShrinkCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_auto_shrink";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var outputs = new List<CheckResult>();

        var tempDbNode = AdvancedSqlContext.FindTempDb(targetResource);
        // A missing attribute means the setting was not collected, so nothing is reported.
        if (tempDbNode is null || tempDbNode.GetAttribute("db.mssql.database.is_auto_shrink_on") is null)
            return outputs;

        var autoShrink = tempDbNode.GetBool("db.mssql.database.is_auto_shrink_on");
        // Only an explicit true reports.
        if (autoShrink != true)
            return outputs;

        // This ranks below auto close, which uses severity 24 and a darker red.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 20,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30)
        };

        result.AddOutputText("TempDB has AUTO_SHRINK enabled.");
        result.AddFinding($"Current: AUTO_SHRINK = ON on TempDB");
        result.AddFinding($"Recommended: AUTO_SHRINK = OFF");
        result.AddFinding("TempDB will grow back to the same size after shrinking, causing repeated shrink/grow cycles with severe fragmentation.");

        result.OutputTooltip =
            $"Current: AUTO_SHRINK = ON (TempDB)\r\n" +
            $"Recommended: AUTO_SHRINK = OFF\r\n" +
            $"\r\n" +
            $"AUTO_SHRINK on TempDB is especially harmful because TempDB is heavily used and will immediately regrow after being shrunk, causing fragmentation and I/O waste.";

        // The database name and the option text are passed separately, matching the call in the
        // auto close check.
        result.Script = AdvancedSqlContext.AlterDatabaseSet("tempdb", "AUTO_SHRINK OFF");

        // At most one result is returned per run.
        outputs.Add(result);

        return outputs;
    }
}
