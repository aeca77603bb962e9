namespace prineVio.Checks.Usage;

/// <summary>
/// One output declared in a connector script's <c>resultMapping.attributes</c>: the attribute and/or metric type it
/// feeds, whether it is metric-only, and where its value comes from.
/// </summary>
public sealed record ScriptOutputInfo(
    int? AttributeTypeId,
    int? MetricTypeId,
    bool MetricOnly,
    string? AttributePath,
    string? SourceColumn);
