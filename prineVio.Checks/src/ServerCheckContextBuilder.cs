using System.Globalization;

namespace prineVio.Checks;

/// <summary>
/// Builds the catalogue-check evaluation context (<c>attr</c> / <c>attrById</c> /
/// <c>metric</c> / <c>metricById</c> / <c>alert</c> maps) for a server scan row.
/// </summary>
/// <remarks>
/// Kept free of database dependencies so the
/// scan service (which reads typed rows) and the local runner (which reads JSON
/// results) can both shape server attribute/metric values consistently.
/// </remarks>
public static class ServerCheckContextBuilder
{
    /// <summary>
    /// Builds the context from server attribute and metric input joins, plus the
    /// per-instance alert-state map (<c>alert.&lt;name&gt;: bool</c>). Adapters in
    /// the scan service, local runner, or test harness may also pass
    /// <paramref name="declaredInputNames"/> so the rendered tree contains the
    /// intermediate containers of every declared dotted input path; present
    /// values stay unchanged.
    /// </summary>
    /// <param name="inputs">Per-attribute joined rows for one server. Null <see cref="ServerAttributeInput.Value"/> entries are skipped.</param>
    /// <param name="declaredInputNames">All declared non-metric invariant catalogue and custom check InputNames. Optional.</param>
    /// <param name="metricInputs">Per-metric joined rows for one server. Inputs whose <see cref="ServerMetricInput.WindowSampleCount"/> is zero are still included with only the leaves observed (latest is always present).</param>
    /// <param name="alertStates">Per-instance alert state keyed by the alert name. Null or empty publishes an empty <c>alert</c> map.</param>
    /// <param name="refValues">Lifecycle sub-map values, already passed through <see cref="ResourceLifecycleContext.Build(prineVio.Contracts.ResourceDefaultDto?, DateOnly)"/> by the caller. Null produces a <c>ref</c> map with empty <c>version</c> and <c>support</c> maps.</param>
    /// <param name="declaredMetricInputNames">All active metric invariant catalogue and custom check InputNames for ensuring every declared metric path is present.</param>
    /// <param name="metricTypeIdsByName">Maps declared metric input names to their TypeId. An ensured empty metric leaf is paired with its numeric id under <c>metricById</c> when supplied.</param>
    /// <param name="resourceName">The CMDB resource's own name. Null and empty both publish as <c>resource.name</c> &#61; <c>""</c>.</param>
    /// <param name="resourceTypeName">The CMDB resource's resource type name. Null and empty both publish as <c>resource.resource_type_name</c> &#61; <c>""</c>.</param>
    public static Dictionary<string, object> Build(
        IEnumerable<ServerAttributeInput> inputs,
        IEnumerable<string>? declaredInputNames = null,
        IEnumerable<ServerMetricInput>? metricInputs = null,
        IReadOnlyDictionary<string, bool>? alertStates = null,
        IReadOnlyDictionary<string, object>? refValues = null,
        IEnumerable<string>? declaredMetricInputNames = null,
        IReadOnlyDictionary<string, int>? metricTypeIdsByName = null,
        string? resourceName = null,
        string? resourceTypeName = null)
    {
        // Only inputs is required. Every other argument may be null and yields empty or default
        // sub-maps.
        ArgumentNullException.ThrowIfNull(inputs);

        // Name-keyed maps ignore case. The id maps are keyed by long, widened from the int type
        // ids.
        Dictionary<string, object> typedAttrFlat = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> typedMetricFlat = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Dictionary<long, object> attrIdFlat = new Dictionary<long, object>();
        Dictionary<long, object> metricIdFlat = new Dictionary<long, object>();

        foreach (ServerAttributeInput input in inputs)
        {
            // An attribute with a null value is left out entirely, so it is absent rather than an
            // empty string.
            if (input.Value is null) continue;
            object typed = ParseTypedValue(input.Value);
            // A row with no name lands only in attrById, and a row with a non-positive id only in
            // attr. When names or ids repeat, the last row wins.
            if (!string.IsNullOrEmpty(input.AttributeTypeName)) typedAttrFlat[input.AttributeTypeName] = typed;
            if (input.AttributeTypeId > 0) attrIdFlat[input.AttributeTypeId] = typed;
        }

        if (metricInputs is not null)
        {
            foreach (ServerMetricInput input in metricInputs)
            {
                // The same leaf instance backs both metric.<name> and metricById[id].
                Dictionary<string, object> metricLeaf = input.ToCelLeaf();
                if (!string.IsNullOrEmpty(input.MetricTypeName)) typedMetricFlat[input.MetricTypeName] = metricLeaf;
                if (input.MetricTypeId > 0) metricIdFlat[input.MetricTypeId] = metricLeaf;
            }
        }

        Dictionary<string, object> attrNested = BuildNestedMap(typedAttrFlat);
        Dictionary<string, object> metricNested = BuildNestedMap(typedMetricFlat);
        // Alert names are split on dots like attribute and metric names. A dotted alert name
        // therefore becomes a nested path.
        Dictionary<string, object> alertNested = alertStates is null or { Count: 0 }
            ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            : BuildNestedMap(alertStates.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.OrdinalIgnoreCase));

        // Ensure the path tree includes the full catalogue input surface while preserving present values:
        // - metric declarations may be empty leaves when OTLP wire-level filtering excluded
        //   zero-valued samples; metric leaves keep count reliable as a presence test,
        // - attribute declarations are structural containers when they read leaves such as attr.region.name.
        if (declaredInputNames is not null)
        {
            HashSet<string> declarationSet = declaredInputNames.Where(n => !string.IsNullOrEmpty(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (declarationSet.Count > 0)
            {
                EnsureIntermediateNodes(attrNested, declarationSet);
                EnsureIntermediateNodes(metricNested, declarationSet);
            }
        }

        if (declaredMetricInputNames is not null)
        {
            foreach (string metricName in declaredMetricInputNames)
            {
                // Metrics that arrived are skipped, so an observed leaf is never replaced by an
                // empty one.
                if (string.IsNullOrEmpty(metricName) || typedMetricFlat.ContainsKey(metricName)) continue;

                // Null means a scalar blocks the path. No metricById entry is then added for that
                // name.
                Dictionary<string, object>? emptyMetricLeaf = EnsureEmptyLeafMap(metricNested, metricName);
                if (emptyMetricLeaf is not null
                    && metricTypeIdsByName is not null
                    && metricTypeIdsByName.TryGetValue(metricName, out int metricTypeId)
                    && metricTypeId > 0
                    && !metricIdFlat.ContainsKey(metricTypeId))
                {
                    // An id already filled by an observed metric keeps its own leaf.
                    metricIdFlat[metricTypeId] = emptyMetricLeaf;
                }
            }
        }

        // The outer map uses the default case-sensitive comparer, so root names must match exactly
        // while the named maps beneath ignore case. A null refValues uses DateOnly.MinValue
        // harmlessly, because a null row publishes no day counts.
        return new Dictionary<string, object>
        {
            ["attr"] = attrNested,
            ["metric"] = metricNested,
            ["alert"] = alertNested,
            ["ref"] = refValues is null ? ResourceLifecycleContext.Build(null, DateOnly.MinValue) : new Dictionary<string, object>(refValues, StringComparer.OrdinalIgnoreCase),
            ["resource"] = ResourceIdentityContext.Build(resourceName, resourceTypeName),
            ["attrById"] = attrIdFlat,
            ["metricById"] = metricIdFlat
        };
    }

    /// <summary>
    /// Ensures an ordered dotted path has a terminal leaf map. Existing structural
    /// containers are reused; existing scalars and arrays cannot be turned into maps.
    /// </summary>
    public static Dictionary<string, object>? EnsureEmptyLeafMap(Dictionary<string, object> nestedMap, string dottedPath)
    {
        Dictionary<string, object> current = nestedMap;
        string[] parts = dottedPath.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            // A key present with a null value is treated like a missing one and replaced by a new
            // map.
            bool hasValue = current.TryGetValue(parts[i], out object? existingValue);
            if (existingValue is not Dictionary<string, object> existingMap)
            {
                if (hasValue && existingValue is not null)
                {
                    // Returns without undoing segments already created on earlier iterations.
                    // Example: "cpu.user" where metric.cpu is a number returns null.
                    return null;
                }

                existingMap = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                current[parts[i]] = existingMap;
            }

            // An existing map at the final segment is reused with its entries, so the returned
            // leaf may not be empty.
            current = existingMap;
        }

        return current;
    }

    /// <summary>
    /// Ensures every dotted path in <paramref name="dottedPaths"/> has
    /// container-typed intermediate nodes in the tree. Existing containers are
    /// reused; missing or non-container segments become empty containers.
    /// </summary>
    public static void EnsureIntermediateNodes(Dictionary<string, object> nestedMap, HashSet<string> dottedPaths)
    {
        foreach (string dottedPath in dottedPaths)
        {
            string[] parts = dottedPath.Split('.');
            Dictionary<string, object> current = nestedMap;
            // Stops before the last segment, so the terminal key is never created or changed here.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                // Whatever sits at an intermediate segment and is not a map is replaced by an
                // empty map.
                if (!current.TryGetValue(parts[i], out object? existing) || existing is not Dictionary<string, object> existingMap)
                {
                    existingMap = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    current[parts[i]] = existingMap;
                }
                current = existingMap;
            }
        }
    }

    /// <summary>
    /// Splits dotted keys (e.g. <c>attr.cluster.node_count</c>) into a nested
    /// dictionary so CEL field-select resolves the full path.
    /// </summary>
    public static Dictionary<string, object> BuildNestedMap(Dictionary<string, object> flatValues)
    {
        Dictionary<string, object> root = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, object> kv in flatValues)
        {
            string[] parts = kv.Key.Split('.');
            Dictionary<string, object> current = root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                // A scalar already stored at an intermediate segment is replaced, so the outcome
                // depends on enumeration order. With "a" = 1 and "a.b" = 2, taking "a" first gives
                // a = {b: 2}; taking "a.b" first gives a = 1.
                if (!current.TryGetValue(parts[i], out object? existing) || existing is not Dictionary<string, object> existingMap)
                {
                    existingMap = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    current[parts[i]] = existingMap;
                }
                current = existingMap;
            }
            // The final segment is assigned unconditionally, overwriting any container already
            // built there.
            current[parts[^1]] = kv.Value;
        }
        return root;
    }

    /// <summary>
    /// Converts the raw <see cref="ServerAttributeInput.Value"/> string to a CEL-friendly
    /// typed value: <see cref="bool"/> when it parses as bool, <see cref="double"/>
    /// when it parses as a number, otherwise the original string. Number detection is
    /// done before bool so a literal <c>"1"</c> stays a number rather than a truthy bool.
    /// </summary>
    public static object ParseTypedValue(string value)
    {
        // Float style accepts a sign, decimal point, exponent and surrounding whitespace, but no
        // thousands separator. So "1e3" becomes 1000.0 while "1,000" stays a string.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
        {
            return num;
        }
        // Matches "true" or "false" in any case. Anything else, such as "yes", stays a string.
        if (bool.TryParse(value, out bool boolean))
        {
            return boolean;
        }
        return value;
    }
}

/// <summary>A single server attribute join row, typed for context building.</summary>
public sealed record ServerAttributeInput(int AttributeTypeId, string AttributeTypeName, string? Value);

/// <summary>
/// A single metric join row, typed for context building. Nullable aggregate fields
/// are the window aggregates for the metric; <see cref="WindowSampleCount"/> is
/// always populated and is zero when no samples arrived in the window.
/// </summary>
public sealed record ServerMetricInput(
    int MetricTypeId,
    string MetricTypeName,
    double Latest,
    double? Avg,
    double? Min,
    double? Max,
    double? Sum,
    long WindowSampleCount
)
{
    /// <summary>
    /// Renders this metric to the per-name leaf map exposed to CEL as
    /// <c>metric.&lt;name&gt;</c>. Aggregate keys are added only when the
    /// corresponding window aggregate is non-null. <c>count</c> is always emitted
    /// so a check source can describe the observation window itself instead of
    /// treating an empty metric leaf as fresh.
    /// </summary>
    public Dictionary<string, object> ToCelLeaf()
    {
        // latest and count are always present. count is a double so it compares like the other
        // numeric leaves, and zero means nothing arrived in the window.
        Dictionary<string, object> result = new(StringComparer.OrdinalIgnoreCase)
        {
            ["latest"] = Latest,
            ["count"] = (double)WindowSampleCount
        };
        // Missing aggregates are left out rather than published as zero, so a zero here is a real
        // observed value.
        if (Avg is { } avg) result["avg"] = avg;
        if (Min is { } min) result["min"] = min;
        if (Max is { } max) result["max"] = max;
        if (Sum is { } sum) result["sum"] = sum;
        return result;
    }
}
