namespace prineVio.Checks.Usage;

/// <summary>
/// The outcome of testing whether an attribute / metric name matches a resolved hierarchy
/// name: whether it matches (null when undecided), a suggested name and a reason.
/// </summary>
public sealed record HierarchyNameResult(
    bool? Matches,
    string? SuggestedName,
    string? Reason);
