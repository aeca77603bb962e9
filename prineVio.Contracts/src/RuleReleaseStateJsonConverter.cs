using System.Text.Json;
using System.Text.Json.Serialization;

namespace prineVio.Contracts;

/// <summary>
/// Reads a <see cref="RuleReleaseState"/> from its name (any case) or its number; a null, blank or
/// unknown value reads as <see cref="RuleReleaseState.Alpha"/>. Writes the name.
/// </summary>
public sealed class RuleReleaseStateJsonConverter : JsonConverter<RuleReleaseState>
{
    public override RuleReleaseState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int number)
            && Enum.IsDefined(typeof(RuleReleaseState), number))
        {
            return (RuleReleaseState)number;
        }
        if (reader.TokenType == JsonTokenType.String
            && Enum.TryParse(reader.GetString()?.Trim(), ignoreCase: true, out RuleReleaseState state)
            && Enum.IsDefined(state))
        {
            return state;
        }
        return RuleReleaseState.Alpha;
    }

    public override void Write(Utf8JsonWriter writer, RuleReleaseState value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
