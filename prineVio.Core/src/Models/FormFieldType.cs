using System.Text.Json.Serialization;

namespace prineVio.Core.Models;

/// <summary>
/// Serialised to JSON as member names, not numbers, so renaming a member changes the wire format.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FormFieldType
{
    Text,
    MultilineText,
    Integer,
    Decimal,
    Date,
    Boolean,
    Select,
    ResourcePicker
}
