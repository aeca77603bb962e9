/*
 * Reports a server whose recorded sa login name still equals "sa", compared case-insensitively.
 * The single result carries output text, findings, a tooltip and a rename script. If the attribute
 * is missing or holds any other name, an empty list comes back.
 */
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags SQL Servers using the default "sa" system administrator account name.
/// Renaming the sa account makes it harder for attackers to brute-force.
/// </summary>
public sealed class SaAccountCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.sa_account_not_renamed";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();
        var nodeSaName = targetResource.GetAttribute("db.mssql.security.sa_name");

        // Null means the attribute was not collected, so nothing is reported. An empty string
        // passes this check but then fails the equality test below.
        if (nodeSaName is null)
            return results;

        if (!string.Equals(nodeSaName, "sa", System.StringComparison.OrdinalIgnoreCase))
            return results;

        // Severity is fixed at 16 with a fixed colour; nothing from the node changes the grading.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 16,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(0x63, 0xC0, 0xDF),
        };

        result.AddOutputText("The default system administrator account has not been renamed.");
        result.AddFinding("Current: sa account name = 'sa'");
        result.AddFinding("Recommended: Rename the sa account to a non-obvious name");
        result.AddFinding("Renaming the sa account reduces the attack surface by obscuring the default admin login.");
        
        result.OutputTooltip = "The default 'sa' login has not been renamed.\r\n\r\n" +
                    "Renaming sa makes brute-force attacks harder by requiring attackers to guess both the username and password.";
        // The new login name is left as a bracketed placeholder. The DISABLE statement is
        // commented out, so it does not run along with the rename.
        result.Script = "-- Rename the sa account:\r\n" +
                        "ALTER LOGIN [sa] WITH NAME = [<new_admin_name>];\r\n" +
                        "GO\r\n" +
                        "\r\n" +
                        "-- Also consider disabling the sa account if not needed:\r\n" +
                        "-- ALTER LOGIN [sa] DISABLE;\r\n";

        results.Add(result);

        return results;
    }
}
