namespace prineVio.Contracts;

/// <summary>
/// How a connector script's result columns become resources, attributes, metrics and logs
/// (the wire format in ResultMappingParser's header).
/// </summary>
public class ScriptResultMapping
{
    public string? ResourceLevel { get; set; }
    public string? TimestampColumn { get; set; }
    public List<AttributeMapping> Attributes { get; set; } = [];
    public ScriptResourceIdentifier? ResourceIdentifier { get; set; }
    public ScriptLogMapping? LogMapping { get; set; }
}
