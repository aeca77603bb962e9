namespace prineVio.Collector.Core;

/// <summary>
/// Pure transition tracking for the 401/403-dormancy feature. Kept as a standalone
/// object, free of all MQTT/logging/worker dependencies, so the consecutive-rejection-count and
/// transition logic is directly unit-testable. The owner drives it with RecordHeartbeat and acts
/// on whatever transition it reports.
/// </summary>
public sealed class AuthDormancyState
{
    /// <summary>2 consecutive Unauthorized heartbeats never triggers dormancy; 3 does.</summary>
    public const int FailureThreshold = 3;

    private readonly object _gate = new();
    private int _authRejectionStreak;
    /// <summary>
    /// The field is volatile so IsDormant can be read without taking the lock; every write happens
    /// under the lock.
    /// </summary>
    private volatile bool _isDormant;

    public bool IsDormant => _isDormant;

    public AuthDormancyTransition RecordHeartbeat(HeartbeatAuthOutcome outcome)
    {
        lock (_gate)
        {
            switch (outcome)
            {
                // Unauthorized covers both 401 (missing/invalid/expired/rotated credential)
                // and 403 (valid credential, insufficient rights) — same blast radius by
                // design, don't build two separate counters/thresholds.
                case HeartbeatAuthOutcome.Unauthorized:
                    // The streak keeps growing while dormant; it resets only on Authorized.
                    _authRejectionStreak++;
                    // The not-dormant check makes EnteredDormant fire once per dormant spell, even
                    // as further rejections push the streak past the threshold.
                    if (!_isDormant && _authRejectionStreak >= FailureThreshold)
                    {
                        _isDormant = true;
                        return AuthDormancyTransition.EnteredDormant;
                    }
                    return AuthDormancyTransition.None;

                case HeartbeatAuthOutcome.Authorized:
                    // One accepted heartbeat clears the whole streak, so rejections must be
                    // consecutive to count toward the threshold.
                    _authRejectionStreak = 0;
                    if (_isDormant)
                    {
                        _isDormant = false;
                        // ExitedDormant is reported only on the first accepted heartbeat after
                        // dormancy; later ones return None.
                        return AuthDormancyTransition.ExitedDormant;
                    }
                    return AuthDormancyTransition.None;

                // Any other outcome leaves the streak and the dormant state untouched.
                default:
                    return AuthDormancyTransition.None;
            }
        }
    }
}
