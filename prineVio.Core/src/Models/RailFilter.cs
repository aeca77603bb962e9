using System.Collections.Generic;
using System.Linq;

namespace prineVio.Core.Models;

/// <summary>
/// Shared list-narrowing verbs for rail/pane pairs, so every pane narrows its rows the same way.
/// </summary>
public static class RailFilter
{
    /// <summary>
    /// Keeps the entries the rail's multi-select holds — every entry when <paramref name="selected"/> is empty, otherwise the entries whose <paramref name="id"/> is selected. Order is preserved; nothing is copied.
    /// </summary>
    public static IEnumerable<T> WhereInRailFilter<T>(this IEnumerable<T> source, HashSet<int> selected, Func<T, int> id)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(id);
        // An empty selection means no filter is active, so everything passes; it does not mean
        // nothing is selected.
        return selected.Count is 0 ? source : source.Where(x => selected.Contains(id(x)));
    }

    /// <inheritdoc cref="WhereInRailFilter{T}(IEnumerable{T}, HashSet{int}, Func{T, int})"/>
    public static IEnumerable<T> WhereInRailFilter<T>(this IEnumerable<T> source, HashSet<int> selected)
        where T : IEntitySummary =>
        source.WhereInRailFilter(selected, x => x.ResourceId);

    /// <summary>
    /// Keeps the entries where ANY of the given text fields contains <paramref name="term"/>, ordinal case-insensitively; a blank term or no fields passes everything through.
    /// </summary>
    public static IEnumerable<T> SearchContains<T>(this IEnumerable<T> source, string? term, params Func<T, string?>[] fields)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Whitespace-only terms count as blank. A null or empty field array also passes everything
        // through.
        return string.IsNullOrWhiteSpace(term) || fields is not { Length: > 0 }
            ? source
            : source.Where(x => fields.Any(f => f(x)?.Contains(term, StringComparison.OrdinalIgnoreCase) == true));
    }
}
