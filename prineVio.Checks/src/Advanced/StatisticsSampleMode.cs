namespace prineVio.Checks.Advanced;

/// <summary>
/// How a SQL Server statistics update is carried out, as opposed to which statistics it is
/// applied to, which stays with the check that found them.
/// </summary>
public enum StatisticsSampleMode
{
    /// <summary>A sampled update.</summary>
    Sampled = 1,

    /// <summary>A full scan.</summary>
    FullScan = 0,
}
