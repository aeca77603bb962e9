namespace Alvavan.Shared.Models;

/// <summary>A link shown with a check: its title, its address and where it comes from.</summary>
public class URL
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Source { get; set; } = "";
}
