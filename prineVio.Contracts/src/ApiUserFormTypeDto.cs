/*
 * Describes one form type: id, name, title, description, category, skin and its definition as JSON
 * text.
 */
namespace prineVio.Contracts;

public class ApiUserFormTypeDto
{
    public int FormTypeId { get; set; }
    public string FormTypeName { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Skin { get; set; }
    public string? DefinitionJson { get; set; }
}
