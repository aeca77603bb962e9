/*
 * Walks every database child of the target and returns one Blocker result for each database whose
 * reported state is anything other than ONLINE, compared case-insensitively. No script is
 * attached, so each result is only a report.
 */
using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Detects databases that are not ONLINE (e.g., offline, suspect, emergency, recovering)
    /// </summary>
    public sealed class DatabaseUnavailableCheck : IAdvancedCheck
    {
        public string CheckTypeName => "db.mssql.db_unavailable";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            foreach (var childNode in targetResource.ChildrenOfType("db.mssql.database"))
            {
                var stateDesc = childNode.GetAttribute("db.mssql.database.state_desc");
                // A database with no state_desc attribute is skipped rather than reported, so only
                // an explicitly reported non-ONLINE state raises a result.
                if (string.IsNullOrEmpty(stateDesc) || string.Equals(stateDesc, "ONLINE", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Each result is tied to the database node rather than the server target, so
                // several databases can be flagged in one run. Blocker severity is used for every
                // non-ONLINE state alike, whether OFFLINE, SUSPECT or RECOVERING.
                var result = new CheckResult(checkType)
                {
                    ResourceId = childNode.ResourceId,
                    ResourceName = childNode.Name,
                    ObjectIdentifier = childNode.FullPath,
                    Severity = SeverityLevels.Blocker,
                    Inactive = false,
                    Foreground = Color.White,
                    Background = Color.FromArgb(207, 0, 15),
                };

                result.AddOutputText($"Database [{childNode.Name}] is {stateDesc}.");
                result.AddFinding($"Database: [{childNode.Name}]");
                result.AddFinding($"Current state: {stateDesc}");
                result.AddFinding($"Expected state: ONLINE");
                result.AddFinding($"An offline or suspect database is inaccessible to applications.");
                result.OutputTooltip = $"Database: [{childNode.Name}]\r\n" +
                                       $"State: {stateDesc}\r\n\r\n" +
                                       $"Check the SQL Server error log for details on why the database is not ONLINE.";
                // Informational: no universal remediation for OFFLINE/SUSPECT/RECOVERING —
                // depends on state (RESTORE vs. ALTER DATABASE SET ONLINE). A generic
                // ALTER DATABASE ... SET ONLINE would be wrong/dangerous to auto-run.
                results.Add(result);
            }

            // An empty list means every database reported ONLINE or reported no state.
            return results;
        }
    }
}
