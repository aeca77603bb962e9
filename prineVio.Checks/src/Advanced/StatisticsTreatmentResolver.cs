/*
 * Reads a statistic's database settings, version data and last-update time from the resource tree,
 * and turns them into an estimate of the hours until automatic update. It then hands that estimate
 * to StatisticsUpdatePolicy.Decide. Decide is called with a fitting window and without measured
 * history, so the treatment returned here is always sampled, with the persisted rate either left
 * alone or turned off.
 */
namespace prineVio.Checks.Advanced;

using System;
using System.Globalization;

public static class StatisticsTreatmentResolver
{
    private const string LastUpdatedAttribute = "db.mssql.database.table.statistic.last_updated";

    public static StatisticsUpdateTreatment Resolve(
        IResourceNode serverResource,
        IResourceNode statisticResource,
        double rows,
        double modifications,
        DateTime? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(serverResource);
        ArgumentNullException.ThrowIfNull(statisticResource);

        // The database ancestor may be missing; ReadBool and ReadInt then give null, and the
        // fallbacks below apply.
        var database = AdvancedSqlContext.GetAncestorOfType(statisticResource, "db.mssql.database");

        var options = new StatisticsDatabaseOptions(
            AutoUpdateEnabled: ReadBool(database, "db.mssql.database.is_auto_update_stats_on") ?? true,
            AutoUpdateAsync: ReadBool(database, "db.mssql.database.is_auto_update_stats_async_on") ?? false,
            ProactiveRefresh: ReadBool(database, "db.mssql.database.is_proactive_statistics_refresh_on") ?? false);

        // The casts truncate fractional counts, and trace flag 2371 is never assumed to be on
        // here.
        var threshold = StatisticsAutoUpdateThreshold.ModificationsRequired(
            rows: (long)rows,
            majorVersion: ReadInt(serverResource, "db.mssql.productmajorversion"),
            compatibilityLevel: ReadInt(database, "db.mssql.database.compatibility_level"),
            traceFlag2371Enabled: false);

        // A missing or unparseable last-updated time leaves the pace null, so the hours come back
        // null unless the counter has already reached the threshold, which gives 0.
        var hoursUntilAutoUpdate = StatisticsAutoUpdateThreshold.HoursUntilAutoUpdate(
            modificationsRequired: threshold,
            modificationCounter: (long)modifications,
            modificationsPerHour: StatisticsAutoUpdateThreshold.ModificationsPerHourSinceUpdate(
                modificationCounter: (long)modifications,
                lastUpdatedUtc: ParseUtc(statisticResource.GetAttribute(LastUpdatedAttribute)),
                nowUtc: nowUtc ?? DateTime.UtcNow));

        return StatisticsUpdatePolicy.Decide(hoursUntilAutoUpdate, true, options, false);
    }

    /// <summary>
    /// Text without an offset is read as UTC, and text with an offset is converted to UTC.
    /// </summary>
    private static DateTime? ParseUtc(string? raw)
    {
        if (string.IsNullOrEmpty(raw) ||
            !DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value))
        {
            return null;
        }

        return value;
    }

    private static bool? ReadBool(IResourceNode? node, string attribute)
    {
        return node is null ? null : node.GetBool(attribute);
    }

    private static int? ReadInt(IResourceNode? node, string attribute)
    {
        return node is null ? null : node.GetInt(attribute);
    }
}
