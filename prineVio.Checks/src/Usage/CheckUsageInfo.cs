namespace prineVio.Checks.Usage;

/// <summary>
/// Static metadata describing how a regular or advanced check consumes its CEL inputs
/// and engine inputs.
/// </summary>
/// <param name="CheckTypeId">The <c>CheckType.Id</c> primary key.</param>
/// <param name="CheckTypeName">The check's queue-safe name.</param>
/// <param name="IsAdvanced">Whether the check is an advanced-check.</param>
/// <param name="CelExpressions">All CEL expressions declared on the check.</param>
/// <param name="RequiredAttributeNames">Attribute-type names the check requires.</param>
/// <param name="OptionalAttributeNames">Attribute-type names the check uses optionally.</param>
/// <param name="RequiredMetricNames">Metric-type names the check requires.</param>
/// <param name="OptionalMetricNames">Metric-type names the check uses optionally.</param>
public sealed record CheckUsageInfo(
    int                 CheckTypeId,
    string              CheckTypeName,
    bool                IsAdvanced,
    IReadOnlyList<string> CelExpressions,
    IReadOnlyList<string> RequiredAttributeNames,
    IReadOnlyList<string> OptionalAttributeNames,
    IReadOnlyList<string> RequiredMetricNames,
    IReadOnlyList<string> OptionalMetricNames
);
