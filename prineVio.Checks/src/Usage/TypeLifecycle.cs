namespace prineVio.Checks.Usage
{
    /// <summary>
    /// The lifecycle marker of a type.
    /// </summary>
    public enum TypeLifecycle
    {
        /// <summary>
        /// Active is value 0, so an unassigned lifecycle reads as Active.
        /// </summary>
        Active,
        Inactive,
        Retired,
        Missing
    }
}
