/*
 * Carries a guard policy's optional GUIDs, name, integer mode, enabled flag and guard rules, which
 * default to an empty list.
 */
namespace prineVio.Contracts;

public class GuardPolicyUpsertRequestDto
{
    public Guid? PolicyGuid { get; set; }
    public Guid? ResourceGuid { get; set; }
    public string Name { get; set; } = "";
    public int Mode { get; set; }
    public bool IsEnabled { get; set; }
    public List<GuardRuleDto> Rules { get; set; } = new();
}
