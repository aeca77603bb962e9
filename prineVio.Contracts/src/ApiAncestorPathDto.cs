/*
 * A resource with its ancestor resources; the list starts empty, never null.
 */
namespace prineVio.Contracts;

public class ApiAncestorPathDto
{
    public Guid ResourceGuid { get; set; }
    public List<ApiResourceDto> Ancestors { get; set; } = new();
}
