namespace prineVio.Checks.Advanced;

using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// Flags statistics that have the <c>NORECOMPUTE</c> option set — disabling the optimizer's automatic updates —
/// and offers an <c>UPDATE STATISTICS</c> statement to refresh them and clear the flag.
/// </summary>
/// <remarks>
/// <para>
/// <c>NORECOMPUTE</c> is the documented switch for turning off automatic statistics updates, and it is a
/// usual root cause behind a badly stale statistic — which is what <see cref="StaleStatisticsCheck"/> detects from the
/// outside. Telling someone a statistic is stale without saying why it is never refreshed sends them towards the
/// wrong fix.
/// </para>
/// <para>
/// The flag is per statistic on SQL Server — there is no database-wide form to report — so the finding names the
/// statistic and row count rather than claiming the database never updates statistics.
/// </para>
/// </remarks>
public sealed class StatisticsNoRecomputeCheck : IAdvancedCheck
{
    /// <inheritdoc/>
    public string CheckTypeName => "db.mssql.statistics_no_recompute";

    /// <inheritdoc/>
    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // A missing flag counts as not set, so statistics whose option was not collected are never
        // flagged.
        if (targetResource.GetBool("db.mssql.database.table.statistic.no_recompute") != true)
        {
            return results;
        }

        // Temporary statistics are not flagged.
        if (targetResource.GetBool("db.mssql.database.table.statistic.is_temporary") == true)
        {
            return results;
        }

        // A missing row count becomes 0 and so falls under the 1,000-row floor below, which means
        // an unknown size is never reported.
        var rows = targetResource.GetDouble("db.mssql.database.table.statistic.rows") ?? 0;

        // An empty or nearly-empty table has nothing to get wrong; flagging every such statistic would bury the findings that matter.
        if (rows < 1_000)
        {
            return results;
        }

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 16,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0xF0, 0x54, 0x1E),
        };

        // A missing auto_created value counts as false, so the extra finding appears only when the
        // statistic is known to be auto-created.
        var autoCreated = targetResource.GetBool("db.mssql.database.table.statistic.auto_created") == true;

        result.AddOutputText($"Statistic [{targetResource.Name}] has automatic updating disabled.");
        result.AddFinding($"Statistic: [{targetResource.Name}]");
        result.AddFinding($"Rows described: {rows:N0}");
        result.AddFinding("Current: NORECOMPUTE is set, so SQL Server will not update this statistic automatically.");
        result.AddFinding("It will go stale as the table changes and stay stale, leading the optimiser to plan from out-of-date row estimates.");
        if (autoCreated)
        {
            result.AddFinding("This statistic was created automatically, which makes NORECOMPUTE on it especially unlikely to be deliberate.");
        }

        result.OutputTooltip =
            $"Statistic: [{targetResource.Name}]\r\n" +
            $"Rows: {rows:N0}\r\n" +
            "NORECOMPUTE: set\r\n\r\n" +
            "Re-running UPDATE STATISTICS without NORECOMPUTE refreshes it and re-enables automatic updating.";

        // A missing modification counter is passed as 0, so the treatment resolver sees "no
        // changes" rather than being skipped.
        result.Script = BuildScript(
            serverResource,
            targetResource,
            rows,
            targetResource.GetLatestMetric("db.mssql.database.table.statistic.modification_counter") ?? 0);
        results.Add(result);

        return results;
    }

    static string? BuildScript(IResourceNode serverResource, IResourceNode statisticResource, double rows, double modifications)
    {
        var tableResource = AdvancedSqlContext.GetAncestorOfType(statisticResource, "db.mssql.database.table");

        if (tableResource is null)
        {
            return null;
        }

        var databaseName = AdvancedSqlContext.GetDatabaseName(statisticResource);
        var qualifiedTable = AdvancedSqlContext.QualifiedTable(
            AdvancedSqlContext.GetSchemaName(tableResource),
            AdvancedSqlContext.GetTableName(tableResource));
        var statistic = AdvancedSqlContext.Bracket(statisticResource.Name);
        // This uses the same resolver and renderer as StaleStatisticsCheck, so both checks propose
        // the same sampling for the same statistic. The statement carries no NORECOMPUTE, as the
        // tooltip promises.
        var treatment = StatisticsTreatmentResolver.Resolve(serverResource, statisticResource, rows, modifications);

        return AdvancedSqlContext.UseDatabase(databaseName)
            + $"UPDATE STATISTICS {qualifiedTable} {statistic}{StatisticsSampleRateSql.For(treatment)};\r\n";
    }
}
