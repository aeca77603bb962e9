namespace prineVio.Contracts;

/// <summary>The column that names each row's resource, and the path from the target down to it.</summary>
public class ScriptResourceIdentifier
{
    public string? Column { get; set; }
    public string? IdentityKeyColumn { get; set; }
    public List<ScriptNavigationStep>? NavigationPath { get; set; }
}
