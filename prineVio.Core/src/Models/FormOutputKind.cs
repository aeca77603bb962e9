using System.Text.Json.Serialization;

namespace prineVio.Core.Models;

/// <summary>
/// Which payload-form shape a user-created <c>form_config</c> writes on save.
/// Drives both the client-side validation on the Authorise wizard and the
/// shape of the saved ALFA text. Closed enum: same five ALFA
/// payload kinds the wizard already knows how to decompile.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FormOutputKind
{
    /// <summary>
    /// Strings serialise by name via JsonStringEnumConverter, so renaming a member changes the
    /// stored form_config text.
    /// </summary>
    None = 0,
    ResourceName = 1,
    Attribute = 2,
    Metric = 3,
    Event = 4,
    Mapping = 5,
    Detail = 6,
    Config = 7,
}
