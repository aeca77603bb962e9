namespace prineVio.Contracts;

/// <summary>
/// Release posture of a check: Alpha and Beta checks default to off on new accounts; Stable
/// checks are visible by default.
/// </summary>
public enum RuleReleaseState
{
    Alpha,
    Beta,
    Stable,
}
