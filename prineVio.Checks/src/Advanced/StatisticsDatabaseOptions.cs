/*
 * Per-database statistics switches; defaults match the resolver's fallbacks.
 */
namespace prineVio.Checks.Advanced;

public sealed record StatisticsDatabaseOptions(
    bool AutoUpdateEnabled = true,
    bool AutoUpdateAsync = false,
    bool ProactiveRefresh = false);
