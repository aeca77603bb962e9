namespace prineVio.Checks.Advanced;

/// <summary>
/// Shared tunable defaults for the advanced (SQL Server index, statistics and capacity) check packs.
/// Each value is a documented default, so the source of every default literal is findable from one place.
/// </summary>
public static class AdvancedCheckDefaults
{
    /// <summary>Warning threshold (percentage) for identity range consumed.</summary>
    public const double IdentityUsageWarnPercent = 80d;

    /// <summary>Critical threshold (percentage) for identity range consumed.</summary>
    public const double IdentityUsageCriticalPercent = 95d;

    /// <summary>High-impact threshold (seek count) for suggested missing indexes.</summary>
    public const long SuggestedIndexHighImpactSeeks = 100000L;

    /// <summary>How many top high-impact suggested indexes are named individually in the aggregated finding (the rest are a bare summary).</summary>
    public const int SuggestedIndexNamedKeyColumns = 3;

    /// <summary>Memory-pressure threshold: MB the OS will always keep for itself (the operating-system reserve).</summary>
    public const double MaxMemoryOsReserveMb = 4096d;

    /// <summary>Memory-pressure threshold: suggested fraction of each host's own RAM for the engine.</summary>
    public const double MaxMemorySuggestedFraction = 0.9;

    /// <summary>Memory-pressure threshold: tolerance, as a fraction of total host RAM, around the suggested value.</summary>
    public const double MaxMemoryToleranceFraction = 0.05;

    /// <summary>Data quality gate: minimum observation window (days) for sys.dm_db_index_usage_stats counters before they're trusted — a brand-new index has barely been observed.</summary>
    public const double UsageStatsMinObservationDays = 7d;

    /// <summary>Days at which usage-stats observation counts as full confidence.</summary>
    public const double UsageStatsFullConfidenceDays = 30d;

    /// <summary>Noise boundary for the unindexed foreign key check: tables smaller than this many rows are ignored because the join is cheap.</summary>
    public const long UnindexedForeignKeyMinRows = 1000L;

    /// <summary>Noise boundary for the statistics age checks: a table under this many rows doesn't need (or benefit from) statistics refreshes — small tables auto-update their statistics cheaply and correctly.</summary>
    public const double StatisticsMinRows = 1000d;

    /// <summary>Noise boundary for the write-heavy index check: below this many updates the update:seek ratio is meaningless and the index is left alone.</summary>
    public const long WriteHeavyIndexMinUpdates = 100000L;

    /// <summary>The update:seek ratio above which an index read pattern is flagged as write-heavy (used with <see cref="WriteHeavyIndexMinUpdates"/>).</summary>
    public const double WriteHeavyRatio = 10d;

    /// <summary>Primary-key finding boundary, as a clustering-key width in bytes. A primary key whose clustered-key width is at or below the boundary is a perfectly good index anchor — not a finding.</summary>
    public const long ClusteredKeyWideBytes = 32L;

    /// <summary>Minimum row count for the wide-clustered-key finding — see <see cref="ClusteredKeyWideBytes"/>.</summary>
    public const long ClusteredKeyMinRows = 10000L;

    /// <summary>Data-file capacity: low free-space percentage.</summary>
    public const double DataFileFreeSpaceLowPercent = 10d;

    /// <summary>Data-file capacity: medium-tier free-space percentage.</summary>
    public const double DataFileFreeSpaceMediumPercent = 5d;

    /// <summary>Data-file capacity: high-tier (very low) free-space percentage.</summary>
    public const double DataFileFreeSpaceHighPercent = 1d;

    /// <summary>Data-file capacity: fraction of total file size added as grow-target headroom above a low file's current used space.</summary>
    public const decimal DataFileGrowTargetHeadroomFraction = 0.10m;
}
