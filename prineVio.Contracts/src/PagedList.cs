namespace prineVio.Contracts;

/// <summary>One page of rows, and whether more rows lie beyond it.</summary>
public class PagedList<T>
{
    public PagedList()
    {
    }

    public PagedList(List<T> items, bool truncated)
    {
        Items = items;
        Truncated = truncated;
    }

    public List<T> Items { get; set; } = new();

    /// <summary>True when the source held more rows than this page.</summary>
    public bool Truncated { get; set; }

    /// <summary>The total row count, where the source reports one.</summary>
    public int Total { get; set; }
}
