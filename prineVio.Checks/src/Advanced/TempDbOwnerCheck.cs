/*
 * Raises one MEDIUM-severity result when the TempDB owner is neither the literal sa nor the
 * server's recorded sa account name. Both comparisons ignore case. The result carries an ALTER
 * AUTHORIZATION script that sets the owner to [sa].
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags when tempdb owner is not sa. TempDB should be owned by sa
/// to prevent permission issues if the owning login is removed.
/// </summary>
public sealed class TempDbOwnerCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_owner";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var ownerName = AdvancedSqlContext.FindTempDb(targetResource)?.GetAttribute("db.mssql.database.owner_name");
        // A missing TempDB node or owner attribute gives no result, since there is nothing to
        // compare.
        if (ownerName == null) return results;

        var actualOwner = ownerName;
        // The literal "sa" in any case, for example "SA", is accepted straight away.
        if (string.Equals(actualOwner, "sa", StringComparison.OrdinalIgnoreCase)) return results;

        var saName = targetResource.GetAttribute("db.mssql.security.sa_name");
        // The server attribute lets a differently named sa account count as correct. If that
        // attribute is absent, only the literal check above applies.
        if (saName != null && string.Equals(actualOwner, saName, StringComparison.OrdinalIgnoreCase)) return results;

        var checkResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = CheckResultSeverityEnum.MEDIUM,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(247, 148, 29)
        };

        checkResult.AddOutputText($"TempDB is owned by '{actualOwner}' instead of 'sa'.");
        checkResult.AddFinding($"Current: TempDB owner = '{actualOwner}'");
        checkResult.AddFinding("Recommended: owner = 'sa'");
        checkResult.AddFinding("TempDB should be owned by sa to prevent permission issues if the owning account is removed.");
        checkResult.OutputTooltip = $"Current: {actualOwner}\r\nRecommended: sa";
        // The script always targets the literal [sa], even when the accepted name came from the
        // server's sa_name attribute.
        checkResult.Script = "ALTER AUTHORIZATION ON DATABASE::[tempdb] TO [sa];\r\nGO\r\n";

        results.Add(checkResult);
        return results;
    }
}
