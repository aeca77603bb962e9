namespace prineVio.Checks.Usage;

/// <summary>
/// Static metadata describing which single attribute or metric feeds an alert.
/// </summary>
/// <param name="AlertTypeId">The <c>AlertType.Id</c> primary key.</param>
/// <param name="AlertTypeName">The alert's queue-safe name.</param>
/// <param name="InputTypeName">The name of the alert's input type, or <c>null</c> when it has none.</param>
/// <param name="InputAttributeTypeId">The bound <c>AttributeType.Id</c> when <see cref="InputTypeName"/> is <c>"Attribute"</c>; <c>null</c> otherwise.</param>
/// <param name="InputMetricTypeId">The bound <c>MetricType.Id</c> when <see cref="InputTypeName"/> is <c>"Metric"</c>; <c>null</c> otherwise.</param>
public sealed record AlertUsageInfo(
    int     AlertTypeId,
    string  AlertTypeName,
    string? InputTypeName,
    int?    InputAttributeTypeId,
    int?    InputMetricTypeId
);
