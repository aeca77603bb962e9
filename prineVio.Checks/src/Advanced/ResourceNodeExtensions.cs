/*
 * Typed readers over a node's string attributes and latest metric readings. Every accessor returns
 * null instead of throwing when the value is absent or cannot be parsed.
 */
using System.Globalization;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Convenience accessors for <see cref="IResourceNode"/> implementations.
/// </summary>
public static class ResourceNodeExtensions
{
    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts forms such as "1,024" or " 42 ". A null
    /// attribute makes TryParse fail, which yields null.
    /// </summary>
    public static long? GetLong(this IResourceNode node, string attributeType)
        => long.TryParse(node.GetAttribute(attributeType), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    public static int? GetInt(this IResourceNode node, string attributeType)
        => int.TryParse(node.GetAttribute(attributeType), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    public static double? GetDouble(this IResourceNode node, string attributeType)
        => double.TryParse(node.GetAttribute(attributeType), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace. The fallback matches only the exact
    /// strings "1" and "0", so " 1 " or "yes" returns null.
    /// </summary>
    public static bool? GetBool(this IResourceNode node, string attributeType)
    {
        var raw = node.GetAttribute(attributeType);
        if (string.IsNullOrEmpty(raw))
            return null;

        if (bool.TryParse(raw, out var parsed))
            return parsed;

        if (raw == "1") return true;
        if (raw == "0") return false;
        return null;
    }

    /// <summary>
    /// Latest reading of the metric named <paramref name="metricTypeName"/>,
    /// rounded to a whole number; null when no reading exists.
    /// </summary>
    public static long? GetMetricLong(this IResourceNode node, string metricTypeName)
    {
        var value = node.GetLatestMetric(metricTypeName);
        // Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4.
        return value is null ? null : (long)Math.Round(value.Value);
    }

    public static int? GetMetricInt(this IResourceNode node, string metricTypeName)
    {
        var value = node.GetLatestMetric(metricTypeName);
        return value is null ? null : (int)Math.Round(value.Value);
    }

    /// <summary>
    /// Type names match with ordinal, case-insensitive comparison. The filter is lazy, so it runs
    /// each time the result is enumerated.
    /// </summary>
    public static IEnumerable<IResourceNode> ChildrenOfType(this IResourceNode node, string resourceTypeName)
        => node.Children.Where(c => string.Equals(c.ResourceTypeName, resourceTypeName, StringComparison.OrdinalIgnoreCase));
}
