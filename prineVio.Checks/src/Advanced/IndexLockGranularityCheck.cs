using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags an index that has <b>page locks</b> (<c>ALLOW_PAGE_LOCKS</c>) or <b>row locks</b> (<c>ALLOW_ROW_LOCKS</c>) disabled.
///
/// Both default to <c>ON</c>, and turning them off is rare enough that when we see it, it is almost always
/// troubleshooting someone left behind rather than a deliberate choice:
/// <list type="bullet">
/// <item>With <c>ALLOW_PAGE_LOCKS = OFF</c>, <c>ALTER INDEX ... REORGANIZE</c> fails with error 2552, so the index
/// cannot be reorganised.</item>
/// <item>With <c>ALLOW_ROW_LOCKS = OFF</c>, the engine locks at page or table granularity only, which reduces
/// concurrency on quite ordinary queries.</item>
/// </list>
/// </summary>
public sealed class IndexLockGranularityCheck : IAdvancedCheck
{
    /// <summary>
    /// The key results are filed under; renaming it splits results from earlier runs.
    /// </summary>
    public string CheckTypeName => "db.mssql.index_lock_granularity_disabled";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        // An empty list means no finding; the method never returns null.
        List<CheckResult> results = [];

        // Only clustered and non-clustered rowstore indexes have configurable locking. Disabled indexes are left alone.
        if (targetResource.GetInt("db.mssql.database.table.index.type_id") is not (1 or 2)
            || targetResource.GetBool("db.mssql.database.table.index.is_disabled") == true)
        {
            return results;
        }

        // A missing attribute reads as ON, the engine default, so an index whose settings were
        // never observed is not flagged.
        bool pageLocksAllowed = targetResource.GetBool("db.mssql.database.table.index.allow_page_locks") ?? true;
        bool rowLocksAllowed = targetResource.GetBool("db.mssql.database.table.index.allow_row_locks") ?? true;
        if (pageLocksAllowed && rowLocksAllowed)
        {
            return results;
        }

        // Page locks off scores 16 and row locks alone 12; the background picks orange only at 16
        // or more, so the two must move together.
        int severity = pageLocksAllowed ? 12 : 16;
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = severity >= 16 ? Color.FromArgb(240, 84, 30) : Color.FromArgb(99, 192, 223),
        };

        // Three cases only: page off alone, both off, or row off alone; both ON already returned
        // above.
        string disabled = !pageLocksAllowed
            ? (rowLocksAllowed ? "page locks" : "page and row locks")
            : "row locks";

        result.AddOutputText($"Index [{targetResource.Name}] has {disabled} disabled.");
        result.AddFinding("Index: [" + targetResource.Name + "]");
        result.AddFinding("ALLOW_PAGE_LOCKS = " + (pageLocksAllowed ? "ON" : "OFF")
            + ", ALLOW_ROW_LOCKS = " + (rowLocksAllowed ? "ON" : "OFF"));

        if (!pageLocksAllowed)
        {
            result.AddFinding(
                "With page locks off, ALTER INDEX ... REORGANIZE fails with error 2552 — so this index cannot be"
                + " reorganised until the option is restored (REBUILD still works).");
            result.AddFinding(
                "Lock escalation also jumps straight from row to table locks, with no page-level step in between.");
        }
        if (!rowLocksAllowed)
        {
            result.AddFinding(
                "With row locks off, the engine locks at page level or coarser, reducing concurrency.");
        }

        result.AddFinding("Both options default to ON; an OFF is usually left over from one-off troubleshooting.");

        result.OutputTooltip =
            $"Index: [{targetResource.Name}]\r\n"
            + $"Page locks: {(pageLocksAllowed ? "ON" : "OFF")}\r\n"
            + $"Row locks: {(rowLocksAllowed ? "ON" : "OFF")}\r\n\r\n"
            + "Restoring the defaults re-enables index reorganisation and finer-grained locking.";

        // The script restores both options even when only one is OFF; setting an option already ON
        // to ON changes nothing.
        result.Script = AdvancedSqlContext.AlterIndexSet(
            targetResource,
            "ALLOW_PAGE_LOCKS = ON, ALLOW_ROW_LOCKS = ON");
        results.Add(result);
        return results;
    }
}
