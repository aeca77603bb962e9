namespace prineVio.Contracts;

/// <summary>A connector script's SQL for one server type (a resource default's name, or the
/// bare engine token such as "mssql"); a variant without a server type applies to any.</summary>
public sealed class ScriptQueryVariant
{
    public string? ServerType { get; set; }
    public string? Query { get; set; }
}
