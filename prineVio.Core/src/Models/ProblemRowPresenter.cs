namespace prineVio.Core.Models;

/// <summary>Severity-band narrowing of server-computed groups for the problem-row presenter.</summary>
public static partial class ProblemRowPresenter
{
    /// <summary>
    /// The server-computed worklist groups narrowed to the visible severity bands.
    /// </summary>
    /// <remarks>A band that maps to <c>Other</c> stays visible rather than hiding findings.</remarks>
    public static IEnumerable<ProblemGroupCount> InBands(IEnumerable<ProblemGroupCount> groups, IReadOnlyCollection<string>? visibleBands)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // A null band list means no narrowing at all, which is different from an empty list, which
        // keeps only Other.
        if (visibleBands is null)
            return groups;

        // Both sides are normalised through SeverityBands.Of, so spelling variants of one band
        // compare equal without regard to case.
        var bands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var band in visibleBands)
            bands.Add(SeverityBands.Of(band));
        return groups.Where(group =>
        {
            var band = SeverityBands.Of(group.SeverityBand);
            // Unrecognised bands always pass the filter, so findings with an unknown band are
            // never hidden by it.
            return string.Equals(band, "Other", StringComparison.OrdinalIgnoreCase)
                   || bands.Contains(band);
        });
    }
}
