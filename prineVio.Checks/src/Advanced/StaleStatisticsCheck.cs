namespace prineVio.Checks.Advanced;

using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// Flags statistics whose rows have been modified enough that the optimizer's estimates are likely misleading,
/// and offers an <c>UPDATE STATISTICS</c> statement to refresh them.
/// </summary>
/// <remarks>
/// <para>
/// The figures come from the statistic itself: its <c>modification_counter</c> and its row count. The share of
/// changed rows is compared with the check type's warning and critical thresholds.
/// </para>
/// <para>
/// The statement switches to the statistic's database first, so it does not depend on whichever database is in
/// scope when it runs.
/// </para>
/// </remarks>
public sealed class StaleStatisticsCheck : IAdvancedCheck
{
    /// <summary>
    /// These are used when the check type has no threshold of its own. They are percentages of rows
    /// changed, so 20 means more than a fifth of the rows.
    /// </summary>
    const double DefaultWarningThreshold = 20.0;
    const double DefaultCriticalThreshold = 50.0;

    // Statistics on small tables churn by a large percentage very cheaply and rarely cause a bad plan.
    // Below this row count the percentage is noise.
    const double MinRows = 1_000;

    /// <inheritdoc/>
    public string CheckTypeName => "db.mssql.statistics_stale";

    /// <inheritdoc/>
    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var modifications = targetResource.GetLatestMetric("db.mssql.database.table.statistic.modification_counter");
        var rows = targetResource.GetDouble("db.mssql.database.table.statistic.rows");

        // A missing, zero or negative modification counter means there is nothing to report. The
        // check returns no result rather than a 0% finding.
        if (modifications is null || modifications.Value <= 0)
        {
            return results;
        }

        // A missing row count is treated like a small table and skipped, so the percentage is only
        // ever computed from at least 1,000 rows.
        if (rows is null || rows.Value < MinRows)
        {
            return results;
        }

        var modificationsValue = modifications.Value;
        var rowsValue = rows.Value;
        // For example, 30,000 modifications over 100,000 rows gives 30.0%. That is above the
        // default 20 warning but not above 50, so it becomes a severity 16 result.
        var percentage = rowsValue > 0 ? (modificationsValue / rowsValue) * 100.0 : 100.0;
        var warningThreshold = checkType.Thresholds?.Warning ?? DefaultWarningThreshold;
        var criticalThreshold = checkType.Thresholds?.Critical ?? DefaultCriticalThreshold;

        // The comparison is strict, so a share exactly equal to the warning threshold is not
        // flagged. The critical test below is strict in the same way.
        if (percentage <= warningThreshold)
        {
            return results;
        }

        var isCritical = percentage > criticalThreshold;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = isCritical ? 20 : 16,
            Inactive = false,
            Foreground = Color.White,
            Background = isCritical
                ? Color.FromArgb(0xCF, 0x00, 0x0F)
                : Color.FromArgb(0xF0, 0x54, 0x1E),
        };

        result.AddOutputText($"Statistic [{targetResource.Name}] is stale: {percentage:N1}% of rows changed since it was last updated ({modificationsValue:N0} of {rowsValue:N0}).");
        result.AddFinding($"Statistic: [{targetResource.Name}]");
        result.AddFinding($"Rows changed: {modificationsValue:N0}");
        result.AddFinding($"Rows described: {rowsValue:N0}");
        result.AddFinding(isCritical
            ? $"Exceeds critical threshold ({criticalThreshold:N0}%) — update statistics."
            : $"Exceeds warning threshold ({warningThreshold:N0}%) — update statistics.");

        result.OutputTooltip =
            $"Statistic: [{targetResource.Name}]\r\n" +
            $"Rows changed: {modificationsValue:N0}\r\n" +
            $"Rows described: {rowsValue:N0}\r\n" +
            $"Changed: {percentage:N1}%\r\n" +
            $"Warning: > {warningThreshold:N0}%\r\n" +
            $"Critical: > {criticalThreshold:N0}%";

        // The script can be null when the statistic has no table ancestor. The finding is still
        // reported, just without a repair statement.
        result.Script = BuildUpdateStatisticsScript(serverResource, targetResource, rowsValue, modificationsValue);
        results.Add(result);

        return results;
    }

    // UPDATE STATISTICS needs a 2-part name, but its database is whichever one is in scope when the
    // statement runs, so the script has to switch to it first. Qualifying the database is what
    // makes this safe across a server with several databases carrying the same schema and table name.
    static string? BuildUpdateStatisticsScript(IResourceNode serverResource, IResourceNode statisticResource, double rows, double modifications)
    {
        // The schema and table names come from the table ancestor, but the database name is looked
        // up from the statistic itself.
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
        var treatment = StatisticsTreatmentResolver.Resolve(serverResource, statisticResource, rows, modifications);

        return AdvancedSqlContext.UseDatabase(databaseName)
            + $"UPDATE STATISTICS {qualifiedTable} {statistic}{StatisticsSampleRateSql.For(treatment)};\r\n";
    }
}
