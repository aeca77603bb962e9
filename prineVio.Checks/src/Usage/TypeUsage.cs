namespace prineVio.Checks.Usage
{
    /// <summary>
    /// Whether a type is used at all.
    /// </summary>
    public enum TypeUsage
    {
        /// <summary>
        /// InUse is value 0, the default; reordering members changes their numbers.
        /// </summary>
        InUse,
        Platform,
        NotInUse,
        Unknown
    }
}
