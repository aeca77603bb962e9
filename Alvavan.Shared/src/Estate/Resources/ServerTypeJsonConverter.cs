using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>Writes a <see cref="ServerType"/> as its name; an unknown name reads as null.</summary>
public class ServerTypeJsonConverter : JsonConverter<ServerType>
{
    public override ServerType? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        ServerType.GetForName(reader.GetString());

    public override void Write(Utf8JsonWriter writer, ServerType value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Name);
}
