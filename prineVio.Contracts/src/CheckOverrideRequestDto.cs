/*
 * Adds nothing to ApiCheckOverrideDto; it is that type under a request name.
 */
namespace prineVio.Contracts;

public class CheckOverrideRequestDto : ApiCheckOverrideDto
{
}
