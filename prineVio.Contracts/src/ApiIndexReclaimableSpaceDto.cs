/*
 * Reserved byte count of one resource, identified by its integer id.
 */
namespace prineVio.Contracts;

public class ApiIndexReclaimableSpaceDto
{
    public int ResourceId { get; set; }
    public long ReservedBytes { get; set; }
}
