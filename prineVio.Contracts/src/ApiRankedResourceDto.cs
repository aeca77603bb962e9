/*
 * Pairs a resource's GUID and name with one numeric ranking value.
 */
namespace prineVio.Contracts;

public class ApiRankedResourceDto
{
    public Guid ResourceGuid { get; set; }
    public string ResourceName { get; set; } = "";
    public double Value { get; set; }
}
