using System.Text.Json;
using System.Text.Json.Serialization;

namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// An alert type: it fires while the current value of its input type compares with
/// <see cref="Threshold"/> through <see cref="Operator"/>.
/// </summary>
public sealed class AlertType
{
    public int AlertTypeId { get; set; }
    public string AlertTypeName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string? InputTypeName { get; set; }
    public string Operator { get; set; } = string.Empty;
    public double Threshold { get; set; }
}

/// <summary>JSON envelope for a list of alert types.</summary>
public sealed class AlertTypesFile
{
    /// <summary>
    /// The options are case-insensitive, so "AlertTypes" or "alerttypes" also bind here.
    /// </summary>
    [JsonPropertyName("alertTypes")]
    public List<AlertType>? AlertTypes { get; set; }
}

public static class AlertTypeRegistry
{
    private static readonly Impl _impl = new();
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    // Thin facade over RegistryBase.
    public static AlertType? GetById(int alertTypeId) => _impl.GetById(alertTypeId);
    /// <summary>
    /// Null or empty names return null without reaching the registry.
    /// </summary>
    public static AlertType? GetByName(string? alertTypeName) =>
        string.IsNullOrEmpty(alertTypeName) ? null : _impl.GetByName(alertTypeName);
    public static IEnumerable<AlertType> GetAll() => _impl.GetAll();

    public static void Register(AlertType definition) => _impl.Register(definition);
    public static int Count => _impl.Count;
    public static void Clear() => _impl.Clear();

    /// <summary>Replaces the registry contents with the given alert types.</summary>
    public static void ReplaceAll(IEnumerable<AlertType> alertTypes) => _impl.ReplaceAll(alertTypes);

    /// <summary>
    /// Replaces the registry contents with alert types from a JSON string. Blank or
    /// malformed input leaves the registry unchanged.
    /// </summary>
    public static void LoadFromJson(string json)
    {
        // Blank input returns before parsing, so an empty payload never clears the registry.
        if (string.IsNullOrWhiteSpace(json)) return;

        AlertTypesFile? file;
        try
        {
            // Only JsonException is caught. Any other exception from deserialisation reaches the
            // caller.
            file = JsonSerializer.Deserialize<AlertTypesFile>(json, _jsonOptions);
        }
        catch (JsonException)
        {
            return;
        }

        // JSON null or a missing alertTypes array is ignored. An empty array still replaces the
        // registry, leaving it empty.
        if (file?.AlertTypes == null) return;
        ReplaceAll(file.AlertTypes);
    }

    private sealed class Impl : RegistryBase<AlertType>
    {
        protected override int    GetId  (AlertType item) => item.AlertTypeId;
        protected override string GetName(AlertType item) => item.AlertTypeName;
    }
}
