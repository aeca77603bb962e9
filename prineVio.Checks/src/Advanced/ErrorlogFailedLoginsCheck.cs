using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Counts "Login failed" messages from the SQL Server error log in the
/// last hour. Raises a warning when at least one is present.
/// </summary>
public sealed class ErrorlogFailedLoginsCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.errorlog.failed_logins";

    /// <summary>
    /// A plain substring match: any line containing "Login failed", in any case, counts as one
    /// attempt.
    /// </summary>
    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource) =>
        ErrorLogAnalysis.CountMatchResult(
            checkType, targetResource, "Login failed",
            nounSingular: "failed login attempt",
            nounPlural: "failed login attempts",
            tooltipLabel: "Failed logins",
            tooltipBody: "Failed logins can be benign (a mistyped password) or a sign of " +
                         "unauthorised access attempts. Investigate unusual patterns or " +
                         "high frequencies. Full text is in the Logs tab.");
}
