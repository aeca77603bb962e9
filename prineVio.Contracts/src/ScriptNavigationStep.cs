namespace prineVio.Contracts;

/// <summary>One level of a result row's resource path: a fixed name or a column's value.</summary>
public class ScriptNavigationStep
{
    public string? FixedName { get; set; }
    public string? Column { get; set; }
    public string? ResourceType { get; set; }
    public string? IdentityKeyColumn { get; set; }
}
