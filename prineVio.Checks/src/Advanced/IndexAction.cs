namespace prineVio.Checks.Advanced;

/// <summary>
/// The concrete maintenance action chosen for an index from the configured fragmentation
/// thresholds, carried as an attribute rather than re-derived.
/// </summary>
public enum IndexAction
{
    /// <summary>No action was decided, because the index has no estimate.</summary>
    None = 0,

    /// <summary>
    /// Estimated below both thresholds. Distinct from <see cref="None"/>, which is "nothing
    /// was decided" rather than "the decision was: nothing".
    /// </summary>
    Skip = 3,

    /// <summary>Estimated at or above the reorganize threshold but below the rebuild one.</summary>
    Reorganize = 1,

    /// <summary>Estimated at or above the rebuild threshold.</summary>
    Rebuild = 2,
}
