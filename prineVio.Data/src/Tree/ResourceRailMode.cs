namespace prineVio.Data.Tree
{
    /// <summary>
    /// The resource rail's current occupant: the detail view of the selected row,
    /// or the active filters.
    /// </summary>
    public enum ResourceRailMode
    {
        /// <summary>
        /// The rail shows either the selected row's detail or the active filters.
        /// </summary>
        Detail,
        Filter,
    }
}
