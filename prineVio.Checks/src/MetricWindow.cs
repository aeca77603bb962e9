namespace prineVio.Checks;

/// <summary>
/// The window a metric is collected over, for checks that compare a count against a
/// threshold and conclude something from a single read.
///
/// A level or an instantaneous snapshot does not have one, because it describes the instant
/// rather than what happened in an interval.
/// </summary>
public static class MetricWindow
{
    /// <summary>
    /// Fifteen minutes. Giving it a name rather than leaving the literal to be repeated is
    /// what keeps its users in agreement.
    /// </summary>
    public const int DefaultSeconds = 900;

    /// <summary>One day, for rules that only fire on a sustained condition rather than a spike.</summary>
    public const int SustainedDefaultSeconds = 86400;
}
