namespace prineVio.Checks.Advanced;

/// <summary>
/// What to apply to a database's <c>AUTO_UPDATE_STATISTICS_ASYNC</c> when updating its
/// statistics by sampling.
/// </summary>
public enum PersistSampleDecision
{
    /// <summary>Leave <c>AUTO_UPDATE_STATISTICS_ASYNC</c> as it is, rather than guessing either way.</summary>
    Leave,

    /// <summary>Ask for automatic statistics updates to run off the response path.</summary>
    On,

    /// <summary>Have automatic statistics updates always finish before the statement that provoked them.</summary>
    Off,
}
