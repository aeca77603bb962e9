/*
 * Builds a tree of resource nodes from one JSON document and answers the IResourceNode queries
 * from it. Parse hands the root element to the private constructor, which recurses into
 * "children", gives each child its parent and a slash-joined FullPath, and so finishes the whole
 * tree before Parse returns. Attributes become lists of text and logs become records. Metrics stay
 * as cloned JSON elements that the metric getters read on each call. Attribute and metric names
 * match ignoring case.
 */
using System.Globalization;
using System.Text.Json;
using prineVio.Checks.Advanced;

namespace Checks.Example;

/// <summary>
/// The host's part: an in-memory resource tree read from JSON. Each node is
/// <c>{"id", "name", "type", "attributes": {name: value or [values]}, "metrics": {name: latest or
/// {"latest", "latestUtc", "avg", "min", "max", "sum", "count", "windowSeconds", "firstSampleUtc"}},
/// "logs": [...], "children": [...]}</c>; the last of several attribute values is the latest.
/// </summary>
public sealed class JsonResourceNode : IResourceNode
{
    /// <summary>
    /// Lets the log objects' property names match ResourceLogRecord in any case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// A single JSON value is also stored as a one-item list, so GetAttribute and
    /// GetAttributeValues read the same shape.
    /// </summary>
    private readonly Dictionary<string, List<string>> _attributes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonElement> _metrics = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IResourceNode> _children = [];
    private readonly List<ResourceLogRecord> _logs = [];

    private JsonResourceNode(JsonElement node, JsonResourceNode? parent)
    {
        Parent = parent;
        // GetProperty throws when id, name or type is absent, and GetInt32 throws when id is not
        // an integer, so each node needs all three.
        ResourceId = node.GetProperty("id").GetInt32();
        Name = node.GetProperty("name").GetString() ?? string.Empty;
        ResourceTypeName = node.GetProperty("type").GetString() ?? string.Empty;
        // Example: a child "db1" under a root "srv" gets "srv/db1"; the root's path is its own
        // name.
        FullPath = parent is null ? Name : parent.FullPath + "/" + Name;
        if (node.TryGetProperty("attributes", out JsonElement attributes))
        {
            foreach (JsonProperty attribute in attributes.EnumerateObject())
            {
                // If a name repeats in one object, the later entry replaces the earlier one. An
                // array keeps its JSON order, so its last element is what GetAttribute returns.
                _attributes[attribute.Name] = attribute.Value.ValueKind == JsonValueKind.Array
                    ? attribute.Value.EnumerateArray().Select(Text).ToList()
                    : [Text(attribute.Value)];
            }
        }
        if (node.TryGetProperty("metrics", out JsonElement metrics))
        {
            // Clone is needed because these elements belong to the JsonDocument that Parse
            // disposes on return; without the copy, later metric reads would fail.
            foreach (JsonProperty metric in metrics.EnumerateObject()) _metrics[metric.Name] = metric.Value.Clone();
        }
        if (node.TryGetProperty("logs", out JsonElement logs))
        {
            // A "logs" value of null deserializes to null and adds no records.
            _logs.AddRange(logs.Deserialize<List<ResourceLogRecord>>(Options) ?? []);
        }
        if (node.TryGetProperty("children", out JsonElement children))
        {
            // Each child's constructor runs fully here, so deeper levels are built before the next
            // sibling.
            foreach (JsonElement child in children.EnumerateArray()) _children.Add(new JsonResourceNode(child, this));
        }
    }

    /// <summary>Reads the root node of a tree from JSON text.</summary>
    public static JsonResourceNode Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // The constructor copies out everything it keeps before the using declaration disposes the
        // document.
        return new JsonResourceNode(document.RootElement, null);
    }

    public int ResourceId { get; }
    public string Name { get; }
    public string ResourceTypeName { get; }
    public string FullPath { get; }
    public IResourceNode? Parent { get; }
    public IReadOnlyList<IResourceNode> Children => _children;
    public IReadOnlyList<ResourceLogRecord> Logs => _logs;

    /// <summary>This node and every node below it, parents first.</summary>
    public IEnumerable<IResourceNode> SelfAndDescendants() =>
        _children.Cast<JsonResourceNode>().SelectMany(c => c.SelfAndDescendants()).Prepend(this);

    /// <summary>
    /// Returns the last value, so ["a","b"] gives "b"; it is null when the attribute is absent or
    /// its array is empty.
    /// </summary>
    public string? GetAttribute(string attributeType) =>
        _attributes.TryGetValue(attributeType, out List<string>? values) ? values.LastOrDefault() : null;

    public IReadOnlyList<string> GetAttributeValues(string attributeType) =>
        _attributes.TryGetValue(attributeType, out List<string>? values) ? values : [];

    /// <summary>
    /// A plain number is itself the latest value. An object gives its "latest" field, or null when
    /// that field is absent or is not a number.
    /// </summary>
    public double? GetLatestMetric(string metricTypeName) =>
        !_metrics.TryGetValue(metricTypeName, out JsonElement metric) ? null
        : metric.ValueKind == JsonValueKind.Number ? metric.GetDouble()
        : Number(metric, "latest");

    /// <summary>
    /// Only object-form metrics have a window. Missing fields default to latest 0, latestUtc the
    /// current UTC time, count 1 and windowSeconds 0, while avg, min, max and sum stay null.
    /// Example: a count of 3.9 becomes 3, because the cast truncates.
    /// </summary>
    public MetricWindowStats? GetMetricWindow(string metricTypeName) =>
        _metrics.TryGetValue(metricTypeName, out JsonElement metric) && metric.ValueKind == JsonValueKind.Object
            ? new MetricWindowStats(
                Number(metric, "latest") ?? 0,
                Date(metric, "latestUtc") ?? DateTime.UtcNow,
                Number(metric, "avg"), Number(metric, "min"), Number(metric, "max"), Number(metric, "sum"),
                (long)(Number(metric, "count") ?? 1),
                (int)(Number(metric, "windowSeconds") ?? 0))
            : null;

    /// <summary>
    /// A plain-number metric has no first-sample time and gives null.
    /// </summary>
    public DateTime? GetMetricFirstSampleUtc(string metricTypeName) =>
        _metrics.TryGetValue(metricTypeName, out JsonElement metric) && metric.ValueKind == JsonValueKind.Object
            ? Date(metric, "firstSampleUtc")
            : null;

    /// <summary>
    /// Strings give their content and booleans "true" or "false". Numbers, objects, arrays and null
    /// give their raw JSON text, so 1.50 stays "1.50".
    /// </summary>
    private static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => value.GetRawText(),
    };

    /// <summary>
    /// A value that is not a JSON number, such as the string "5", counts as absent.
    /// </summary>
    private static double? Number(JsonElement metric, string name) =>
        metric.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    /// <summary>
    /// Parses with the invariant culture; a time without an offset is taken as UTC, one with an
    /// offset is converted to UTC, and a malformed string throws FormatException.
    /// </summary>
    private static DateTime? Date(JsonElement metric, string name) =>
        metric.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? DateTime.Parse(value.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : null;
}
