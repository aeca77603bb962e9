namespace prineVio.Data.Api;

/// <summary>
/// Server views are bounded per read — a caller wanting the whole window drains pages
/// until one comes back short. <paramref name="ceiling"/> caps the total so an unbounded caller
/// (the "all" time tier) cannot loop forever; <paramref name="onCeilingHit"/> fires only when the
/// ceiling, not a short page, is what ends the drain — the caller decides what to do with that
/// (warn, record, both).
/// </summary>
internal static class PagedReads
{
    /// <summary>
    /// The fetchPage argument is the row offset, which advances by pageSize. With a page size of
    /// 10000 and a ceiling of 500000, at most 50 pages are read.
    /// </summary>
    public static async Task<List<T>> DrainAsync<T>(
        Func<int, Task<List<T>>> fetchPage,
        int pageSize,
        int? ceiling = null,
        Action? onCeilingHit = null)
    {
        var all = new List<T>();
        var offset = 0;
        while (true)
        {
            var page = await fetchPage(offset);
            all.AddRange(page);
            // A short or empty page ends the drain before the ceiling check. A full final page
            // costs one extra read, which returns empty.
            if (page.Count < pageSize) break;
            offset += pageSize;
            // The check runs after a full page, so the rows collected can equal the ceiling but
            // never exceed it.
            if (ceiling is { } cap && offset >= cap)
            {
                onCeilingHit?.Invoke();
                break;
            }
        }
        return all;
    }
}
