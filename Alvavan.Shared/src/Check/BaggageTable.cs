namespace Alvavan.Shared.Check;

/// <summary>Named values that travel with a check result.</summary>
public class BaggageTable
{
    public Dictionary<string, string> Values { get; set; } = new();
}
