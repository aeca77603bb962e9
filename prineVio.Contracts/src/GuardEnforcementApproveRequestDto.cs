/*
 * Names a resource and the desired hash an enforcement approval is for.
 */
namespace prineVio.Contracts;

public class GuardEnforcementApproveRequestDto
{
    public Guid ResourceGuid { get; set; }
    public string DesiredHash { get; set; } = "";
}
