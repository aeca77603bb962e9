namespace prineVio.Data.Tree
{
    /// <summary>
    /// What a rail filter chip filters on: a scope or a selection.
    /// </summary>
    public enum RailFilterKind
    {
        /// <summary>
        /// A chip filters either on a scope or on a selection.
        /// </summary>
        Scope,
        Selection,
    }
}
