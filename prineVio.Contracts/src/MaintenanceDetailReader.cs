using System.Text.Json;

namespace prineVio.Contracts;

/// <summary>Reads a maintenance execution's custom-attribute JSON (a flat object, any name case).</summary>
public static class MaintenanceDetailReader
{
    /// <summary>The detail the JSON holds; fields it lacks, and JSON that is not an object, stay null.</summary>
    public static MaintenanceDetail Read(string customAttributesJson)
    {
        Dictionary<string, JsonElement> fields;
        try
        {
            fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(customAttributesJson) ?? new();
        }
        catch (JsonException)
        {
            return new MaintenanceDetail();
        }
        fields = new Dictionary<string, JsonElement>(fields, StringComparer.OrdinalIgnoreCase);
        string? Text(string name) => fields.TryGetValue(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
            : null;
        return new MaintenanceDetail
        {
            Operation = Text("operation"),
            Server = Text("server"),
            Database = Text("database"),
            Target = Text("target"),
            Sql = Text("sql"),
            Reason = Text("reason"),
            EventGuid = Guid.TryParse(Text("eventGuid"), out var guid) ? guid : null,
        };
    }
}
