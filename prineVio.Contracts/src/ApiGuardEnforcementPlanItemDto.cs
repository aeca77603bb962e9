/*
 * One planned enforcement step for a server: the desired blocking, the policy, the action,
 * optional SQL and hash, and whether a collector is present.
 */
namespace prineVio.Contracts;

public class ApiGuardEnforcementPlanItemDto
{
    public Guid ResourceGuid { get; set; }
    public string? ServerName { get; set; }
    public bool DesiredBlocking { get; set; }
    public string? PolicyName { get; set; }
    public string Action { get; set; } = "";
    public string? Sql { get; set; }
    public string? DesiredHash { get; set; }
    public bool HasCollector { get; set; }
}
