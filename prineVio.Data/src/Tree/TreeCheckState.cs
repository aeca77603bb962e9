namespace prineVio.Data.Tree
{
    /// <summary>
    /// Tri-state checkbox value for a tree row.
    /// </summary>
    public enum TreeCheckState
    {
        Unchecked,
        Checked,
        /// <summary>
        /// Mixed is used when a row has both checked and unchecked descendants.
        /// </summary>
        Mixed,
    }
}
