using prineVio.Contracts;

namespace prineVio.Checks;

/// <summary>
/// One numeric attribute, judged against a warning and a critical level.
/// </summary>
/// <remarks>
/// Both thresholds are explicit because the engine compares raw numbers. Their meaning lives in
/// <paramref name="HigherIsWorse"/>: a used percentage is worse higher, free space worse lower.
/// </remarks>
/// <param name="AttributeTypeId">The metadata attribute type being judged.</param>
/// <param name="AttributeDisplayPath">The attribute's label, used in the answer's text.</param>
/// <param name="HigherIsWorse">The direction of the thresholds.</param>
/// <param name="WarningThreshold">The level at which the attribute is not normal; <see langword="null"/>
/// when only the critical level is declared.</param>
/// <param name="CriticalThreshold">The level the attribute is given up at; <see langword="null"/>
/// when only the warning level is declared.</param>
/// <param name="PassText">The answer while the attribute is within its levels.</param>
/// <param name="WarningText">The answer while it is past the warning level.</param>
/// <param name="CriticalText">The answer while it is past the critical level.</param>
public sealed record BasicCheckSpec(
    int AttributeTypeId,
    string AttributeDisplayPath,
    bool HigherIsWorse,
    double? WarningThreshold,
    double? CriticalThreshold,
    string PassText,
    string WarningText,
    string CriticalText,
    string? DeclaredSeverity = null);
