using System.Collections.Generic;

namespace prineVio.Checks.Usage;

/// <summary>
/// The distinct attribute / metric type ids a set of CEL expressions references, plus the
/// <see cref="UnresolvedNames"/> the rewriter could not map.
/// </summary>
public sealed record CelTypeReferences(
    IReadOnlySet<int> AttributeTypeIds,
    IReadOnlySet<int> MetricTypeIds,
    IReadOnlyList<string> UnresolvedNames);
