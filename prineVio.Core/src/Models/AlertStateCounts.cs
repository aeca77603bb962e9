namespace prineVio.Core.Models;

/// <summary>
/// Tally of alert states across the filtered window, in the grid's terms.
/// </summary>
/// <remarks>
/// Computed client-side from the rows already held rather than as a multi-way
/// <c>CountAsync</c>. The rows are the same shape the grid filters on (see
/// <see cref="WebAlert" />), so a server-side breakdown would re-derive every
/// one of those predicates and could disagree with what the grid is showing.
/// </remarks>
public sealed record AlertStateCounts(
    int Firing, int Cleared, int NeverFired, int Disabled, int Overridden, int Total)
{
    /// <summary>
    /// Every tally is zero, including Total, for a window with no rows.
    /// </summary>
    public static AlertStateCounts Empty { get; } = new(0, 0, 0, 0, 0, 0);
}
