namespace prineVio.Collector.Core;

/// <summary>
/// Tracks which columns returned all-NULL across a collection lifetime.
/// Thread-safe (ConcurrentDictionary, lock-free Interlocked counters).
/// </summary>
internal sealed class NullColumnTracker
{
    /// <summary>
    /// A reference type, so Interlocked can update its fields in place after GetOrAdd hands out the
    /// shared instance.
    /// </summary>
    private sealed class Tally
    {
        public long NullCount;
        public long NonNullCount;
    }

    /// <summary>
    /// Column names are matched case-insensitively, so "Name" and "name" share one tally.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Tally> _byColumn
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Total rows this tracker has recorded over its lifetime.
    /// </summary>
    private long _totalRows;

    /// <summary>Records that a query row was processed (regardless of NULL-ness of any column).</summary>
    public void RecordRow() => Interlocked.Increment(ref _totalRows);

    /// <summary>Total rows recorded by this tracker since construction.</summary>
    public long TotalRows => Interlocked.Read(ref _totalRows);

    /// <summary>Records whether a column value was NULL.</summary>
    public void Record(string column, bool isNull)
    {
        // Under contention GetOrAdd may build a spare Tally, but only the stored one is returned,
        // so no count is lost.
        var t = _byColumn.GetOrAdd(column, _ => new Tally());
        if (isNull) Interlocked.Increment(ref t.NullCount);
        else Interlocked.Increment(ref t.NonNullCount);
    }

    /// <summary>Returns column names that were NULL in ALL observed rows (at least one row seen).</summary>
    public IReadOnlyList<string> AllNullColumns() => _byColumn
        .Where(kv => kv.Value.NullCount > 0 && kv.Value.NonNullCount == 0)
        .Select(kv => kv.Key)
        .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
        .ToList();
}
