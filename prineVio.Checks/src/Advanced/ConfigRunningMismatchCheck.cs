/*
 * Raises one Critical result for the target when a precomputed count of configuration options is
 * positive, where each counted option's running value differs from its configured value. The count
 * is read as an attribute and is not recomputed here. The attached script therefore queries
 * sys.configurations again to list those options, then applies the pending values with RECONFIGURE
 * WITH OVERRIDE.
 */
using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Detects configuration options where running values differ from configured values
    /// </summary>
    public sealed class ConfigRunningMismatchCheck : IAdvancedCheck
    {
        public string CheckTypeName => "db.mssql.config_running_values_mismatch";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            // A missing attribute and a zero or negative count both end the check with an empty
            // list, so an unreported count is treated the same as no mismatch.
            var mismatchCount = targetResource.GetInt("db.mssql.config_running_mismatch_count");
            if (mismatchCount == null || mismatchCount <= 0)
                return results;

            var count = mismatchCount.Value;

            var result = new CheckResult(checkType)
            {
                ResourceId = targetResource.ResourceId,
                ResourceName = targetResource.Name,
                ObjectIdentifier = targetResource.FullPath,
                Severity = SeverityLevels.Critical,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(240, 84, 30),
            };

            // Only the count is known at this point, not which options differ; the option names
            // come from running the script.
            result.AddOutputText($"{count} configuration option(s) have running values that differ from configured values.");
            result.AddFinding($"Mismatched options: {count}");
            result.AddFinding("Running values differ from configured values, indicating pending changes.");
            result.AddFinding("Run RECONFIGURE or restart the SQL Server service to apply the configured values.");
            result.OutputTooltip = $"Configuration mismatches: {count}\r\n\r\n" +
                                   $"Some sp_configure options require RECONFIGURE or a service restart to take effect.";
            // The script runs the SELECT first so the differing options can be reviewed before
            // RECONFIGURE WITH OVERRIDE applies them; options that need a restart stay pending
            // after it runs.
            result.Script = "-- Find configuration options with running/configured mismatches:\r\n" +
                            "SELECT name, value AS ConfiguredValue, value_in_use AS RunningValue\r\n" +
                            "FROM sys.configurations\r\n" +
                            "WHERE value <> value_in_use\r\n" +
                            "ORDER BY name;\r\n" +
                            "GO\r\n\r\n" +
                            "-- Apply all pending changes:\r\n" +
                            "RECONFIGURE WITH OVERRIDE;\r\n" +
                            "GO\r\n\r\n" +
                            "-- Note: Some options (e.g., affinity mask) require a SQL Server restart.\r\n";
            results.Add(result);

            return results;
        }
    }
}
