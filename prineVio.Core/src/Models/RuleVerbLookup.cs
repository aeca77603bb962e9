namespace prineVio.Core.Models;

/// <summary>
/// Resolves a check_type wire key ("Exact_Match_Type_GUID", "Contains_Type_GUID", …) to
/// the corporate verb the operator picked at rule-create time (Allow, Block, Watch, or
/// any custom verb). Provided by the resource page from
/// <c>GuardRuleSet.CheckTypeVerbLookup</c>; left null when the lookup isn't available
/// (legacy / tests), in which case callers fall back to their own default labels.
/// </summary>
/// <remarks>
/// Returns null on miss so the caller can layer further fallbacks without the lookup
/// pretending to short-circuit on unknown inputs.
/// </remarks>
public delegate string? RuleVerbLookup(string checkTypeKey);
