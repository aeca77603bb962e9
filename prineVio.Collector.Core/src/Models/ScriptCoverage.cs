namespace prineVio.Collector.Core.Models;

/// <summary>
/// Coverage of one script in a run: which resources it returned.
/// </summary>
public class ScriptCoverage
{
    /// <summary>
    /// The script this entry describes.
    /// </summary>
    public string ScriptId { get; set; } = string.Empty;

    /// <summary>
    /// External ids of the resources this script returned in this run. An empty list means it
    /// returned none.
    /// </summary>
    public List<string> ResourceExternalIds { get; set; } = new();
}
