using System.Text.Json.Serialization;

namespace prineVio.Core.Models;

/// <summary>
/// Where a per-resource payload-form kind writes its output.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FormTargetMode
{
    /// <summary>Apply resource-merge strings to an existing resource missing them.</summary>
    ExistingResource,

    /// <summary>Operator decides target resource + attribute name up front.</summary>
    NewResource,

    /// <summary>Output goes on the resource that triggered the rule (event forms).</summary>
    ContextResource,
    Ambient,
    CreateNew,
    FieldBased,
    ContainingResource,
    ResourceScoped,
    SelfResource
}
