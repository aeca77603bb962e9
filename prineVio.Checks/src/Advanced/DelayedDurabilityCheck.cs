#if PRINEVIO_ENTERPRISE
using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags user databases whose <c>DELAYED_DURABILITY</c> setting is <c>ALLOWED</c> or
/// <c>FORCED</c>. Delayed durability skips the synchronous log flush on commit, trading
/// durability for latency. A database set to FORCED loses data on crash/failover.
/// </summary>
/// <remarks>
/// <para>
/// Requires the <c>db.mssql.database.delayed_durability_desc</c> attribute. When the
/// attribute is absent this check emits no results.
/// </para>
/// <para>
/// Severity mapping:
/// <c>ALLOWED</c> → 16. Operator decision: the database optimises around delayed
/// durability; acceptable if the application explicitly opts transactions in.
/// <c>FORCED</c> → 21. Structural risk: every transaction commits without waiting
/// for the log flush; committed data can be lost on crash.
/// </para>
/// <para>
/// T-SQL setting: <c>ALTER DATABASE [db] SET DELAYED_DURABILITY = DISABLED;</c>
/// </para>
/// </remarks>
public sealed class DelayedDurabilityCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_delayed_durability";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();

        string? delayedDurabilityRaw = targetResource.GetAttribute("db.mssql.database.delayed_durability_desc");
        if (string.IsNullOrEmpty(delayedDurabilityRaw))
            return findings;  // attribute not populated

        string delayedDurabilityValue = delayedDurabilityRaw.Trim();

        if (string.Equals(delayedDurabilityValue, "DISABLED", StringComparison.OrdinalIgnoreCase))
            return findings;

        string dbName = targetResource.Name;
        bool isForced = string.Equals(delayedDurabilityValue, "FORCED", StringComparison.OrdinalIgnoreCase);
        int severity = isForced ? 21 : 16;
        Color bgColor = isForced
            ? Color.FromArgb(0xcf, 0x00, 0x0f)
            : Color.FromArgb(0xf0, 0x54, 0x1e);

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = dbName,
            ObjectIdentifier = targetResource.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = bgColor,
        };

        result.AddOutputText($"Delayed durability is set to {delayedDurabilityValue} on [{dbName}].");
        result.AddFinding($"Current: DELAYED_DURABILITY = {delayedDurabilityValue}");
        result.AddFinding("Recommended: DELAYED_DURABILITY = DISABLED");

        if (isForced)
        {
            result.AddFinding("All transactions use delayed durability — committed data can be lost on crash or failover.");
            result.OutputTooltip =
                $"Database: [{dbName}]\r\n" +
                $"Current: DELAYED_DURABILITY = FORCED\r\n" +
                $"Recommended: DELAYED_DURABILITY = DISABLED\r\n\r\n" +
                $"SQL Server does not wait for the transaction log to flush to disk before " +
                $"acknowledging a commit. Committed transactions can be lost if SQL Server " +
                $"crashes or fails over.";
        }
        else
        {
            result.AddFinding("Transactions that opt in via COMMIT WITH (DELAYED_DURABILITY = ON) may lose data on crash.");
            result.OutputTooltip =
                $"Database: [{dbName}]\r\n" +
                $"Current: DELAYED_DURABILITY = {delayedDurabilityValue}\r\n" +
                $"Recommended: DELAYED_DURABILITY = DISABLED\r\n\r\n" +
                $"Transactions that explicitly request delayed durability will not wait " +
                $"for the log flush. Verify this is intentional.";
        }

        result.Script = AdvancedSqlContext.AlterDatabaseSet(dbName, "DELAYED_DURABILITY = DISABLED");
        findings.Add(result);
        return findings;
    }
}
#endif
