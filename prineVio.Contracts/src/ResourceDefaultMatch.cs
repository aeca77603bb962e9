namespace prineVio.Contracts;

/// <summary>One condition of a resource default: the attribute (e.g. "db.mssql.major_version")
/// and the value it must hold.</summary>
public class ResourceDefaultMatch
{
    public string AttributePath { get; set; } = "";
    public string Value { get; set; } = "";
}
