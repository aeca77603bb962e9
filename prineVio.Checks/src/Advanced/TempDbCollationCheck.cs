/*
 * Raises one HIGH-severity result when TempDB's collation differs from the target server's default
 * collation, and an empty list otherwise. It reads the TempDB node's collation attribute and the
 * server's collation attribute, and it compares the two without regard to case. The result reports
 * both values. Its script is commented-out guidance for a setup.exe database rebuild, with the
 * server collation filled into /SQLCOLLATION.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects mismatch between TempDB collation and server default collation.
/// </summary>
public sealed class TempDbCollationCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_collation_mismatch";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // FindTempDb may return null, and the null-conditional then leaves tempDbCollation null,
        // so a missing TempDB node is treated the same as a missing attribute.
        var tempDbCollation = AdvancedSqlContext.FindTempDb(targetResource)?.GetAttribute("db.mssql.database.collation_name");
        var serverCollation = targetResource.GetAttribute("db.mssql.collation");

        // If either value is unknown there is nothing to compare, so no result is raised instead
        // of reporting a mismatch against nothing.
        if (tempDbCollation == null || serverCollation == null) return results;
        // The match ignores case, so "Latin1_General_CI_AS" and "latin1_general_ci_as" count as
        // equal and produce no result.
        if (string.Equals(tempDbCollation, serverCollation, StringComparison.OrdinalIgnoreCase)) return results;

        var checkResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = CheckResultSeverityEnum.HIGH,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(240, 84, 30)
        };

        checkResult.AddOutputText($"TempDB collation must match server default ({serverCollation}).");
        checkResult.AddFinding($"Current: {tempDbCollation}");
        checkResult.AddFinding($"Recommended: {serverCollation} (server default)");
        checkResult.AddFinding("A collation mismatch causes implicit conversion overhead in temp table operations. Resolving requires rebuilding system databases.");
        checkResult.OutputTooltip = $"TempDB: {tempDbCollation}\r\n" +
                                    $"Server: {serverCollation}\r\n\r\n" +
                                    "Resolving this mismatch requires rebuilding the system databases.";
        // Every line of the script is a T-SQL comment, so running it changes nothing. Only
        // /SQLCOLLATION is filled in, and the instance, admin and password placeholders are left
        // for the operator.
        checkResult.Script = $"-- TempDB collation mismatch requires rebuilding system databases.\r\n" +
                             $"-- Run from the SQL Server installation directory:\r\n" +
                             $"-- setup.exe /QUIET /ACTION=REBUILDDATABASE /INSTANCENAME=<instance> /SQLSYSADMINACCOUNTS=<admin> /SAPWD=<password> /SQLCOLLATION={serverCollation}\r\n";

        results.Add(checkResult);
        return results;
    }
}
