
namespace prineVio.Checks.Usage;

/// <summary>
/// Static metadata describing a script's outputs and the attributes it renders as required.
/// </summary>
/// <param name="ScriptId">The <c>Script.Id</c> primary key.</param>
/// <param name="ScriptName">The script's queue-safe name.</param>
/// <param name="DisplayName">The script's human-facing name.</param>
/// <param name="Outputs">Static output descriptors — name, kind, and declared type id. Empty when the catalog does not advertise outputs.</param>
/// <param name="RequiredAttributeTypeIds">Attribute-type IDs the script renders with <c>RenderType.Required</c>.</param>
public sealed record ScriptUsageInfo(
    int               ScriptId,
    string            ScriptName,
    string            DisplayName,
    IReadOnlyList<ScriptOutputInfo> Outputs,
    IReadOnlyList<int> RequiredAttributeTypeIds
);
