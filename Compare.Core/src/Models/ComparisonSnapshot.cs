namespace Compare.Core.Models;

/// <summary>The results of one run of a job: one entry per server, first as a placeholder, then with its results.</summary>
public class ComparisonSnapshot
{
    public ComparisonSnapshot(ComparisonJob? job)
    {
        Job = job;
    }

    public ComparisonJob? Job { get; set; }
    public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
    public List<ComparisonSnapshotServer> Servers { get; set; } = new();

    public void AddServer(ComparisonSnapshotServer server)
    {
        lock (Servers)
        {
            Servers.Add(server);
        }
    }

    /// <summary>Puts a server's results in the place of the entry of the same name (added when not there).</summary>
    public void ReplaceServer(ComparisonSnapshotServer server)
    {
        lock (Servers)
        {
            int at = Servers.FindIndex(s => s.ServerName == server.ServerName);
            if (at >= 0)
                Servers[at] = server;
            else
                Servers.Add(server);
        }
    }
}
