namespace Compare.Core.Models;

/// <summary>A comparison job as its file holds it: the servers to query and the comparisons to run.</summary>
public class ComparisonJob
{
    public List<ComparisonJobServer> Servers { get; set; } = new();
    public List<Comparison> Comparisons { get; set; } = new();
}
