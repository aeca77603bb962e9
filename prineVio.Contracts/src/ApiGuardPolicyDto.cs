/*
 * A named guard policy with an integer mode, an enabled flag and a list of rules that starts
 * empty, never null.
 */
namespace prineVio.Contracts;

public class ApiGuardPolicyDto
{
    public Guid? PolicyGuid { get; set; }
    public Guid? ResourceGuid { get; set; }
    public string Name { get; set; } = "";
    public int Mode { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime LastUpdatedAtUtc { get; set; }
    public List<GuardRuleDto> Rules { get; set; } = new();
}
