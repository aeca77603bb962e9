namespace prineVio.Checks.Usage
{
    /// <summary>
    /// How many writers write a type.
    /// </summary>
    public enum WriterCoverage
    {
        /// <summary>
        /// None is 0, and values ascend with writer count, so comparisons follow count order.
        /// </summary>
        None,
        One,
        Several
    }
}
