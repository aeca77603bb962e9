/*
 * Reads a database node's recovery-model attribute and returns at most one warning. For tempdb, it
 * warns when the model is anything other than SIMPLE. For any database other than tempdb, master,
 * model or msdb, it warns when the model is SIMPLE. Each warning starts from NewWarning, then gets
 * output text, findings and an ALTER DATABASE script from AdvancedSqlContext. A missing or blank
 * attribute gives an empty list.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Checks for suboptimal recovery models: user databases in SIMPLE recovery,
/// and tempdb in anything other than SIMPLE.
///
/// Scope note: FULL/BULK_LOGGED recovery on user databases is not flagged.
/// </summary>
public sealed class RecoveryModelCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_simple_recovery";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var recoveryModel = targetResource.GetAttribute("db.mssql.database.recovery_model_desc")?.Trim();
        // The value is trimmed before the emptiness test, so a whitespace-only attribute counts as
        // missing and produces no result.
        if (string.IsNullOrEmpty(recoveryModel)) return results;

        var dbName = targetResource.Name;

        // TempDB with FULL recovery or BULK_LOGGED is wasteful since it's recreated on every restart
        if (string.Equals(dbName, "tempdb", StringComparison.OrdinalIgnoreCase))
        {
            // tempdb is settled entirely inside this branch, which returns early, so it never
            // reaches the user-database SIMPLE test below; tempdb already in SIMPLE gives an empty
            // list.
            if (!string.Equals(recoveryModel, "SIMPLE", StringComparison.OrdinalIgnoreCase))
            {
                var result = NewWarning(checkType, targetResource, dbName, severity: 20);
                result.AddOutputText($"Recovery model on [{dbName}] is {recoveryModel}.");
                result.AddFinding("Current: RECOVERY = " + recoveryModel);
                result.AddFinding("Recommended: RECOVERY = SIMPLE");
                result.AddFinding("TempDB is recreated on every restart — FULL/BULK_LOGGED provides no benefit and wastes log space.");
                result.Script = AdvancedSqlContext.AlterDatabaseSet(dbName, "RECOVERY SIMPLE");
                results.Add(result);
            }
            return results;
        }

        // User databases set to SIMPLE recovery lose point-in-time recovery capability
        if (string.Equals(recoveryModel, "SIMPLE", StringComparison.OrdinalIgnoreCase)
            && !IsSystemDatabase(dbName))
        {
            // Severity 16 here is lower than the 20 given to tempdb, but both use the same colours
            // from NewWarning.
            var result = NewWarning(checkType, targetResource, dbName, severity: 16);
            result.AddOutputText("Recovery model on [" + dbName + "] is SIMPLE.");
            result.AddFinding("Current: RECOVERY = SIMPLE");
            result.AddFinding("Recommended: RECOVERY = FULL");
            result.AddFinding("Point-in-time recovery is not possible — you can only restore to the last full or differential backup.");
            result.Script = AdvancedSqlContext.AlterDatabaseSet(dbName, "RECOVERY FULL");
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Identity fields come from the node, but the displayed name is passed separately; both
    /// callers pass targetResource.Name. The background colour is fixed and does not vary with
    /// severity.
    /// </summary>
    private static CheckResult NewWarning(CheckType checkType, IResourceNode node, string dbName, int severity)
    {
        var result = new CheckResult(checkType)
        {
            ResourceId = node.ResourceId,
            ResourceName = dbName,
            ObjectIdentifier = node.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(0xF0, 0x54, 0x1E),
        };
        return result;
    }

    /// <summary>
    /// The comparison is case-insensitive on the raw name, with no trimming. tempdb is not listed
    /// because Run returns before calling this for it.
    /// </summary>
    private static bool IsSystemDatabase(string name)
    {
        return string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "model", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase);
    }
}
