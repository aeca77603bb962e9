/*
 * Flags the server's cost threshold for parallelism when it is below a minimum acceptable value,
 * and proposes an sp_configure script that raises it to a recommended value. Both values come from
 * the check type's thresholds when they are set, and otherwise default to 25 and 50. The check
 * returns at most one result, with Error severity.
 */
using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Detects cost threshold for parallelism set too low
    /// </summary>
    public sealed class CostThresholdCheck : IAdvancedCheck
    {
        private const int DefaultRecommended = 50;
        private const int DefaultMinAcceptable = 25;

        public string CheckTypeName => "db.mssql.cost_threshold_for_parallelism";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();

            var value = targetResource.GetInt("db.mssql.cost_threshold_for_parallelism");
            if (value == null)
                return results;

            var currentValue = value.Value;
            // The thresholds are inverted here: Warning holds the lowest acceptable setting and
            // Critical holds the value the script sets, because a lower setting is worse. The int
            // cast truncates, so a Warning of 24.9 becomes 24.
            var minAcceptable = (int)(checkType.Thresholds?.Warning ?? DefaultMinAcceptable);
            var recommended = (int)(checkType.Thresholds?.Critical ?? DefaultRecommended);

            // With the defaults, a setting of 5 is below 25, so it is flagged with a script that
            // sets 50. A setting of 25 or above returns nothing, even though it is still below 50.
            if (currentValue >= minAcceptable)
                return results;

            var result = new CheckResult(checkType)
            {
                ResourceId = targetResource.ResourceId,
                ResourceName = targetResource.Name,
                ObjectIdentifier = targetResource.FullPath,
                Severity = SeverityLevels.Error,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(247, 148, 29),
            };

            result.AddOutputText($"Cost threshold for parallelism is set to {currentValue}.");
            result.AddFinding($"Current: cost threshold for parallelism = {currentValue}");
            result.AddFinding($"Recommended: cost threshold for parallelism = {recommended}");
            result.AddFinding("A low threshold causes the optimizer to choose parallel plans for trivial queries, adding overhead without benefit.");
            result.OutputTooltip = $"Current: {currentValue}\r\nRecommended: {recommended}\r\n\r\n" +
                                   $"The cost threshold for parallelism determines the minimum estimated cost at which SQL Server considers a parallel plan. The default of 5 was set decades ago for much " +
                                   $"slower hardware. Industry best practice is {minAcceptable}-{recommended}.";
            // sp_configure to the recommended value.
            result.Script = AdvancedSqlContext.SpConfigure("cost threshold for parallelism", recommended.ToString());
            results.Add(result);

            return results;
        }
    }
}
