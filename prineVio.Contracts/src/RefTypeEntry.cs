using System.Text.Json;

namespace prineVio.Contracts;

/// <summary>One row of a reference-type catalogue: its id, names and the raw row for other properties.</summary>
public sealed class RefTypeEntry
{
    public int Id { get; init; }

    /// <summary>The type's OTel name, e.g. "db.mssql".</summary>
    public string Name { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string? Category { get; init; }

    /// <summary>The folder the tree files resources of this type under, if any.</summary>
    public string? TreeGroup { get; init; }

    public int? TreeGroupOrder { get; init; }

    public JsonElement Raw { get; init; }

    /// <summary>The raw row's boolean property; <paramref name="fallback"/> when it is absent or not a boolean.</summary>
    public bool GetBool(string property, bool fallback) =>
        Raw.ValueKind == JsonValueKind.Object && Raw.TryGetProperty(property, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    /// <summary>The raw row's string property; null when it is absent or not a string.</summary>
    public string? GetString(string property) =>
        Raw.ValueKind == JsonValueKind.Object && Raw.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
