namespace prineVio.Collector.Core.Change;

/// <summary>
/// How much SQL statement text an event keeps, ordered from least to most retained.
/// </summary>
public enum SqlTextPolicy
{
    /// <summary>Persist category, timing, session, and source metadata only.</summary>
    None,

    /// <summary>Fingerprint and length. No raw text.</summary>
    Fingerprint,

    /// <summary>First N characters plus fingerprint/length metadata.</summary>
    Truncated,

    /// <summary>Complete statement or routine text.</summary>
    Full
}
