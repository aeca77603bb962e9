namespace prineVio.Collector.Core;

/// <summary>
/// Timeout bounds for a quiet-window profiling run. Non-positive values fall back
/// to the defaults, and the maximum is never below the minimum.
/// </summary>
public sealed record QuietWindowRunProfile
{
    public QuietWindowRunProfile(int minTimeoutSeconds, int maxTimeoutSeconds)
    {
        MinTimeoutSeconds = minTimeoutSeconds > 0 ? minTimeoutSeconds : 900;
        // A maximum below the minimum is raised to it, so (900, 600) gives 900 for both, and (0,
        // 0) gives 900 and 14,400.
        MaxTimeoutSeconds = Math.Max(MinTimeoutSeconds, maxTimeoutSeconds > 0 ? maxTimeoutSeconds : 14_400);
    }

    public int MinTimeoutSeconds { get; }

    public int MaxTimeoutSeconds { get; }
}
