namespace prineVio.Contracts;

/// <summary>One sample index of a naming preview: its label and the name given, or the error.</summary>
public class ApiIndexNamingSampleDto
{
    public string Label { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Error { get; set; }
}
