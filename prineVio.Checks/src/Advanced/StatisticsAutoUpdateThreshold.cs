/*
 * Estimates how many row modifications a statistic can absorb before the engine refreshes it
 * automatically, and how many hours remain until then at the pace seen since its last update.
 * ModificationsRequired picks the fixed or square-root threshold through UsesDynamicThreshold.
 * ModificationsPerHourSinceUpdate supplies the pace that HoursUntilAutoUpdate divides into the
 * remaining modifications. Every method is a static function of its arguments.
 */
namespace prineVio.Checks.Advanced;

using System;

public static class StatisticsAutoUpdateThreshold
{
    public const long ProportionalFloorRows = 500;

    public const double TraditionalRate = 0.20;

    public const int DynamicThresholdMajorVersion = 13;

    public const int DynamicThresholdCompatLevel = 130;

    /// <summary>
    /// Non-positive row counts get the floor. Example: 1,000,000 rows gives 500 + 200,000 = 200,500
    /// by the fixed rule, but sqrt(1,000 × 1,000,000) ≈ 31,623 under the dynamic rule, and the
    /// smaller value wins. At 400 rows the floor of 500 still beats sqrt(400,000) ≈ 632.
    /// </summary>
    public static double ModificationsRequired(
        long rows,
        int? majorVersion,
        int? compatibilityLevel,
        bool traceFlag2371Enabled)
    {
        if (rows <= 0)
        {
            return ProportionalFloorRows;
        }

        // Small or empty tables get a floor so a handful of changes cannot trigger
        // a refresh; everything else takes 20% of the rows on top of that floor.
        var traditional = rows <= ProportionalFloorRows
            ? ProportionalFloorRows
            : ProportionalFloorRows + TraditionalRate * rows;

        if (!UsesDynamicThreshold(majorVersion, compatibilityLevel, traceFlag2371Enabled))
        {
            return traditional;
        }

        var dynamic = Math.Sqrt(1000.0 * rows);
        return Math.Min(traditional, dynamic);
    }

    public static bool UsesDynamicThreshold(
        int? majorVersion,
        int? compatibilityLevel,
        bool traceFlag2371Enabled)
    {
        if (traceFlag2371Enabled)
        {
            return true;
        }

        // A known compatibility level decides it regardless of the major version.
        if (compatibilityLevel is { } level)
        {
            return level >= DynamicThresholdCompatLevel;
        }

        // When there is no compatibility level, an unknown major version counts as dynamic, and a
        // known one must be 13 or later.
        return majorVersion is not { } major || major >= DynamicThresholdMajorVersion;
    }

    public static double? HoursUntilAutoUpdate(
        double modificationsRequired,
        long modificationCounter,
        double? modificationsPerHour)
    {
        // A counter at or past the threshold returns 0 rather than a negative time. Example:
        // 31,623 required, 10,000 counted and 500 per hour gives 43.2 hours.
        var remaining = modificationsRequired - modificationCounter;
        if (remaining <= 0)
        {
            return 0;
        }

        if (modificationsPerHour is null or <= 0)
        {
            return null;
        }

        return remaining / modificationsPerHour.Value;
    }

    public static double? ModificationsPerHourSinceUpdate(
        long modificationCounter,
        DateTime? lastUpdatedUtc,
        DateTime nowUtc)
    {
        if (modificationCounter <= 0 || lastUpdatedUtc is not { } updated)
        {
            return null;
        }

        var elapsed = nowUtc - updated;
        // Less than a minute elapsed, including a last-update time in the future, yields no pace,
        // so a tiny divisor cannot produce a huge rate. Example: 1,200 modifications over 2 hours
        // gives 600 per hour.
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return null;
        }

        return modificationCounter / elapsed.TotalHours;
    }
}
