/*
 * Checks the server-wide default fill factor and produces at most one warning. A missing value or
 * a value of 0 or 100 produces nothing. Any other value is reported together with a configuration
 * script that sets the option back to 0.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// A non-default server-wide fill factor in an OLTP system causes page splits on every
/// insert because new index pages cannot hold as many rows.
/// </summary>
public sealed class IndexFillFactorCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.index_fill_factor";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // A missing value returns an empty list rather than assuming a default.
        if (targetResource.GetDouble("db.mssql.fill_factor") is not { } fillFactor)
            return results;

        // Both 0 and 100 mean pages are filled completely, so neither is reported. A value such as
        // 90 goes on to produce a result.
        if (fillFactor is 0 or 100)
            return results;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = Severity.Warning,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(99, 192, 223)
        };

        result.AddOutputText($"Default index fill factor is set to {fillFactor}%.");
        result.AddFinding($"Current: fill factor = {fillFactor}%");
        result.AddFinding("Recommended: fill factor = 0 (default, fills pages completely)");
        result.AddFinding("A non-default fill factor applies to all new indexes and may cause additional page splits.");
        result.OutputTooltip = $"Current: {fillFactor}%\r\n"
               + "Recommended: 0 (default)\r\n\r\n"
               + "A fill factor of 0 or 100 means pages are completely filled. "
               + "A non-default server-wide value affects every newly created index.";
        // The script changes only the "fill factor (%)" server option. It does not rebuild
        // existing indexes.
        result.Script = AdvancedSqlContext.SpConfigure("fill factor (%)", "0");

        results.Add(result);

        return results;
    }
}
