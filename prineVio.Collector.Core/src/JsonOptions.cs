using System.Text.Json;
using System.Text.Json.Serialization;

namespace prineVio.Collector.Core;

/// <summary>
/// These instances are shared statics; options freeze after the first serializer use, so changing a
/// property at run time throws.
/// </summary>
public static class JsonOptions
{
    /// <summary>
    /// Standard options for JSON export — camelCase, null-suppressed.
    /// </summary>
    public static readonly JsonSerializerOptions Export = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Case-insensitive deserialization for mixed Pascal/camel payloads.
    /// </summary>
    public static readonly JsonSerializerOptions CaseInsensitive = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Area-standard JSON defaults: camelCase property names on both
    /// sides, case-insensitive binding. Use for anything consumed as wire
    /// data; PascalCase/underscore naming is only ever a rendering concern.
    /// </summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Wire-facing options that omit null properties — responses carry only
    /// fields the caller can act on.
    /// </summary>
    public static readonly JsonSerializerOptions WebExport = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
