/*
 * Carries one toolkit script: its GUID, names, description, category, platform, script text and
 * active flag.
 */
namespace prineVio.Contracts;

public class ApiToolkitScriptDto
{
    public Guid ToolkitScriptGuid { get; set; }
    public string ScriptName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Platform { get; set; }
    public string Script { get; set; } = "";
    public bool IsActive { get; set; }
}
