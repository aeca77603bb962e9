/*
 * Identifies one resource by both its integer id and its GUID.
 */
namespace prineVio.Contracts;

public class ApiResourceRefDto
{
    public int ResourceId { get; set; }
    public Guid ResourceGuid { get; set; }
}
