/*
 * ApplyNow is zero, so a default-initialised mode means ApplyNow.
 */
namespace prineVio.Core.Models;

public enum ChangeRequestMode
{
    ApplyNow,
    RaiseForApproval,
}
