using Alvavan.Shared.Estate.Resources;

namespace Compare.Core.Models;

/// <summary>A server of a comparison job: its name, host, connection string and kind.</summary>
public class ComparisonJobServer
{
    public string Name { get; set; } = "";
    public string HostName { get; set; } = "";
    public string? ConnectionString { get; set; }
    public ServerType? ServerType { get; set; }
}
