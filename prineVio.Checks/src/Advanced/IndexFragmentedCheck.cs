/*
 * Recommends maintenance for a single index resource. Columnstore indexes are excluded. The check
 * reads fragmentation, page count and page fullness, and builds a policy whose reorganise and
 * rebuild thresholds come from the check type's warning and critical values.
 * IndexMaintenanceDecision.Decide chooses the action. None or Skip yields no result; otherwise one
 * result is produced with a rebuild or reorganise script. Rebuilds also get option explanations
 * built from the same options object that the script uses.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Recommends index maintenance from fragmentation and page fullness: REORGANIZE above the
/// check type's warning threshold, REBUILD above its critical threshold.
/// </summary>
public sealed class IndexFragmentedCheck : IAdvancedCheck
{
    /// <summary>
    /// These are the type_id values this check treats as columnstore.
    /// </summary>
    private const int ClusteredColumnStore = 5;
    private const int NonClusteredColumnStore = 6;

    public string CheckTypeName => "db.mssql.index_fragmented";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Columnstore indexes are not assessed by this check.
        var typeId = targetResource.GetInt("db.mssql.database.table.index.type_id");
        // A missing type_id matches neither constant, so the index is still assessed.
        if (typeId is ClusteredColumnStore or NonClusteredColumnStore)
            return results;

        var fragmentation = targetResource.GetLatestMetric("db.mssql.database.table.index.fragmentation");
        var pageCount = targetResource.GetLatestMetric("db.mssql.database.table.index.page_count");
        var pageFullness = targetResource.GetLatestMetric("db.mssql.database.table.index.page_space_used");

        // Thresholds come from the check type, falling back to the policy defaults.
        var policy = IndexDecisionPolicy.Default with
        {
            ReorganizeAbovePercent = checkType.Thresholds?.Warning
                                     ?? IndexDecisionPolicy.Default.ReorganizeAbovePercent,
            RebuildAbovePercent = checkType.Thresholds?.Critical
                                     ?? IndexDecisionPolicy.Default.RebuildAbovePercent
        };

        // The metrics are passed through as nullable values. allowPageLocks is also passed
        // nullable, but a missing disabled flag is treated as false.
        var decision = IndexMaintenanceDecision.Decide(
            fragmentation,
            pageCount,
            pageFullness,
            allowPageLocks: targetResource.GetBool("db.mssql.database.table.index.allow_page_locks"),
            isDisabled: targetResource.GetBool("db.mssql.database.table.index.is_disabled") == true,
            policy: policy);

        // Only a reorganise or rebuild decision produces a result.
        if (decision.Action is IndexAction.None or IndexAction.Skip)
            return results;

        // A rebuild gets generated options and explanations, while a reorganise gets a fixed
        // LOB_COMPACTION finding.
        var isRebuild = decision.Action == IndexAction.Rebuild;

        // A rebuild for fragmentation is the serious case; one driven by page fullness,
        // or a reorganise, is a warning.
        var isRebuildForFragmentation = isRebuild && !decision.DrivenByPageFullness;
        var severity = isRebuildForFragmentation ? Severity.Error : Severity.Warning;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = isRebuildForFragmentation
                ? Color.FromArgb(207, 0, 15)
                : Color.FromArgb(240, 84, 30)
        };

        // The headline shows whichever metric drove the decision. A null metric interpolates as an
        // empty string.
        result.AddOutputText(decision.DrivenByPageFullness
            ? $"{pageFullness:N1}% full ({pageCount:N0} pages)."
            : $"{fragmentation:N1}% fragmented ({pageCount:N0} pages).");
        // The decision's findings are added first and its overall reason last.
        foreach (var finding in decision.Findings)
            result.AddFinding(finding);
        result.AddFinding(decision.Reason);

        var sqlServerCapabilities = SqlServerCapabilities.For(serverResource);

        if (isRebuild)
        {
            // The CPU count is read only when a server resource is given, and is otherwise null.
            // The remaining optional inputs are left null.
            var options = IndexOptionBuilder.ForRebuild(targetResource, sqlServerCapabilities, null, serverResource?.GetInt("host.cpu_count"), null, null, null, null);

            // Each explanation is written as "Option: Reason". Because the same options are used
            // for the script, the findings describe exactly what the script does.
            foreach (var explanation in IndexRebuildExplainer.Explain(
                         targetResource,
                         caps: sqlServerCapabilities,
                         options: options))
                result.AddFinding($"{explanation.Option}: {explanation.Reason}");

            result.Script = AdvancedSqlContext.RebuildIndex(targetResource, options);
        }
        else
        {
            result.AddFinding("LOB_COMPACTION: on, because compacting large-object data is most of the benefit of reorganising a table that holds any.");
            result.Script = AdvancedSqlContext.ReorganizeIndex(targetResource, true, null);
        }

        // The fullness line appears only when that metric exists. The thresholds shown are those
        // of the effective policy, so check-type overrides are visible.
        result.OutputTooltip = $"Fragmentation: {fragmentation:N1}%\r\n"
               + (pageFullness is { } occupancy ? $"Page fullness: {occupancy:N1}%\r\n" : "")
               + $"Page Count: {pageCount:N0}\r\n"
               + $"Reorganise above: {policy.ReorganizeAbovePercent:N0}%\r\n"
               + $"Rebuild above: {policy.RebuildAbovePercent:N0}%";

        results.Add(result);

        return results;
    }
}
