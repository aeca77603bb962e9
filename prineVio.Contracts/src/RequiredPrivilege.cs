namespace prineVio.Contracts;

/// <summary>A grant a script or check needs; any one of <see cref="AcceptedNames"/> satisfies it.</summary>
public class RequiredPrivilege
{
    /// <summary>Null or "any" for every engine.</summary>
    public string? Engine { get; set; }
    /// <summary>"server" or "database"; null means server.</summary>
    public string? Scope { get; set; }
    /// <summary>"role" or "permission"; null means permission.</summary>
    public string? Type { get; set; }
    public string? Database { get; set; }
    public List<string> AcceptedNames { get; set; } = [];

    /// <summary>How a permission-gap summary names it, e.g. "VIEW SERVER STATE" or
    /// "db_datareader or db_owner in Sales".</summary>
    public string DisplayName
        => (AcceptedNames.Count > 0 ? string.Join(" or ", AcceptedNames) : Type ?? "permission")
           + (string.IsNullOrWhiteSpace(Database) ? "" : $" in {Database}");
}
