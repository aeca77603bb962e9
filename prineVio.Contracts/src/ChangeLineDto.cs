/*
 * One attribute change on one resource: the attribute, its from and to values as text, and a
 * reason.
 */
namespace prineVio.Contracts;

public class ChangeLineDto
{
    public Guid ResourceGuid { get; set; }
    public string ResourceName { get; set; } = "";
    public int AttributeTypeId { get; set; }
    public string AttributeName { get; set; } = "";
    public string? FromValue { get; set; }
    public string? ToValue { get; set; }
    public string? Reason { get; set; }
}
