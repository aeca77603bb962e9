using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Counts the SQL Server error-log "SQL Server has encountered N occurrence(s)
/// of I/O requests taking longer than XX seconds" messages reported in the
/// last hour. Raises a warning when at least one is present — these are a
/// strong signal that the underlying storage subsystem cannot keep up
/// (hardware limits, mis-configuration, or excessive load).
/// </summary>
public sealed class ErrorlogIoStallsCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.errorlog.io_stalls";

    /// <summary>
    /// Matches on "taking longer than" alone, so one log line counts once whatever N occurrences it
    /// reports.
    /// </summary>
    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource) =>
        ErrorLogAnalysis.CountMatchResult(
            checkType, targetResource, "taking longer than",
            nounSingular: "slow I/O warning",
            nounPlural: "slow I/O warnings",
            tooltipLabel: "Slow I/O warnings",
            tooltipBody:
                "SQL Server logs these when an I/O request takes longer than 15 seconds to complete — " +
                "a sign the storage subsystem cannot keep up, from hardware limits, mis-configuration " +
                "or heavy load. Full text is in the Logs tab.");
}
