namespace Compare.Core.Models;

/// <summary>One server's query results in a snapshot.</summary>
public class ComparisonSnapshotServer
{
    public ComparisonSnapshotServer(string serverName, string machineName, string hostName, bool isPlaceholder)
    {
        ServerName = serverName;
        MachineName = machineName;
        HostName = hostName;
        IsPlaceholder = isPlaceholder;
        Alias = string.IsNullOrEmpty(machineName) ? null : machineName;
    }

    public string ServerName { get; set; }
    public string MachineName { get; set; }
    public string HostName { get; set; }

    /// <summary>True until the server's results replace this entry.</summary>
    public bool IsPlaceholder { get; set; }

    /// <summary>The server's own name, which text comparisons treat as the same on every server.</summary>
    public string? Alias { get; set; }

    public List<ComparisonSnapshotQuery> Queries { get; set; } = new();

    public void AddQuery(ComparisonSnapshotQuery query)
    {
        lock (Queries)
        {
            Queries.Add(query);
        }
    }

    /// <summary>The result of a comparison (by Guid text) in a database (ignoring case; null for none).</summary>
    public ComparisonSnapshotQuery? FindQueryForComparisonGuid(string guid, string? databaseName) =>
        Queries.FirstOrDefault(q => q.Guid.ToString().Equals(guid, StringComparison.Ordinal)
            && string.Equals(q.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));
}
