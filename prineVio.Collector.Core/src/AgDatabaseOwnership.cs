namespace prineVio.Collector.Core;

/// <summary>
/// Which databases of a target sit on an Availability Group replica this node does not own
/// (any role but PRIMARY), so that only the owning node reports them. One instance serves one
/// collection cycle; it starts from what the previous cycle saw, because a database is checked
/// before this cycle's discovery rows report its role again.
/// </summary>
public sealed class AgDatabaseOwnership
{
    private readonly HashSet<string> _notOwned = new(StringComparer.OrdinalIgnoreCase);
    private bool _recorded;

    public static AgDatabaseOwnership Seed(AgOwnershipSnapshot? prior, DateTime nowUtc)
    {
        var ownership = new AgDatabaseOwnership();
        if (prior is not null)
            ownership._notOwned.UnionWith(prior.NotOwned);
        return ownership;
    }

    public bool IsNotOwned(string dbExternalId) => _notOwned.Contains(dbExternalId);

    /// <summary>Records a database's replica role as a discovery row reports it; the role alone
    /// decides, for a distributed group as for a plain one.</summary>
    public void Record(string dbExternalId, string agRole, bool isDistributed)
    {
        _recorded = true;
        if (string.Equals(agRole.Trim(), "PRIMARY", StringComparison.OrdinalIgnoreCase))
            _notOwned.Remove(dbExternalId);
        else
            _notOwned.Add(dbExternalId);
    }

    /// <summary>What this cycle saw, to seed the next; null when no row reported a role.</summary>
    public AgOwnershipSnapshot? ToSnapshot(DateTime nowUtc)
        => _recorded ? new AgOwnershipSnapshot(nowUtc, _notOwned.Order(StringComparer.OrdinalIgnoreCase).ToList()) : null;
}
