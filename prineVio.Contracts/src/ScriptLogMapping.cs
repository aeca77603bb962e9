namespace prineVio.Contracts;

/// <summary>Maps a connector script's rows to log records.</summary>
public class ScriptLogMapping
{
    public string? Source { get; set; }
    public string? TimestampColumn { get; set; }
    public string? BodyColumn { get; set; }
    public string? SeverityColumn { get; set; }
    /// <summary>
    /// Every column name and DefaultSeverityNumber is optional here.
    /// </summary>
    public int? DefaultSeverityNumber { get; set; }
    public string? SeverityScheme { get; set; }
    public string? ScopeColumn { get; set; }
    /// <summary>
    /// AttributeColumns may be null as well as empty.
    /// </summary>
    public List<string>? AttributeColumns { get; set; }
}
