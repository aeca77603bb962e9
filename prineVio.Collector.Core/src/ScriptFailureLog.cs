using prineVio.Contracts;
using prineVio.Database;

namespace prineVio.Collector.Core;

/// <summary>
/// The failures of one script run (one per database, table or index that failed), each classified
/// by <see cref="DbErrorClassifier"/> so the run can tell a permission gap, a timeout or a lock
/// deferral from a real failure. Callers serialise access (they hold the payload lock).
/// </summary>
public sealed class ScriptFailureLog
{
    private readonly List<(string Message, CollectionFailureKind Kind, string? Database, string? Table)> _entries = [];

    public int Count => _entries.Count;

    public void Add(string message, Exception? ex, string? database, string? table)
    {
        var kind = ex is not null ? DbErrorClassifier.Classify(ex) : DbErrorClassifier.Classify(message);
        _entries.Add((message, kind, database, table));
    }

    /// <summary>The messages grouped as permission denials, timeouts, lock deferrals and other failures.</summary>
    public (List<string> PermissionDenied, List<string> Timeouts, List<string> Deferred, List<string> Failures) Partition()
    {
        List<string> denied = [], timeouts = [], deferred = [], failures = [];
        foreach (var entry in _entries)
        {
            (entry.Kind switch
            {
                CollectionFailureKind.InsufficientPermission => denied,
                CollectionFailureKind.Timeout => timeouts,
                CollectionFailureKind.LockContention => deferred,
                _ => failures,
            }).Add(entry.Message);
        }
        return (denied, timeouts, deferred, failures);
    }

    /// <summary>The databases and tables ("database.table") whose run timed out, and how many timeouts there were.</summary>
    public (IReadOnlyCollection<string> Databases, IReadOnlyCollection<string> Tables, int ItemCount) TimedOutScope()
    {
        var timedOut = _entries.Where(e => e.Kind == CollectionFailureKind.Timeout).ToList();
        var databases = new SortedSet<string>(timedOut.Where(e => e.Database is not null).Select(e => e.Database!), StringComparer.OrdinalIgnoreCase);
        var tables = new SortedSet<string>(timedOut.Where(e => e.Table is not null).Select(e => $"{e.Database}.{e.Table}"), StringComparer.OrdinalIgnoreCase);
        return (databases, tables, timedOut.Count);
    }
}
