using System.ComponentModel.DataAnnotations;
using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>
/// One cell of the reference × <see cref="SeverityBands"/> × category count matrix: how many
/// occurrences a reference has in one band and one category, in one session.
/// </summary>
/// <param name="ReferenceId"><c>null</c> for service-level occurrences with no reference.</param>
/// <param name="Band">The band the occurrences were counted under.</param>
public sealed record AdviseCountCell(
    int? ReferenceId,
    [property: StringLength(50)] string? Category,
    [property: StringLength(50)] string? Band,
    int Count);

/// <summary>
/// The <b>single source of truth</b> for advisory occurrence counts in a session
/// Every "how many" in the UI—per-severity groups, the grid's
/// columns, the filter bar's per-Category chips, the filter-panel Severity box,
/// the selected/visible footers—must answer from this one aggregate, so
/// a number can never disagree with a sibling number on the same page.
/// <para>
/// Client-side LINQ after an enumerated query could never answer faithfully under
/// truncation, and counting only the loaded page produces a self-consistent but
/// wrong panel.
/// </para>
/// <para>
/// It is read-only: the counts are derived from the <see cref="Cells"/>.
/// </para>
/// </summary>
public sealed record AdviseCountSummary(
    int Total,
    IReadOnlyDictionary<string, int> TotalByBand,
    IReadOnlyList<AdviseCategoryCount> Categories,
    // Keyed by the normalised, user-facing band, mapping each band onto the
    // catalogue labels that fall into it.
    IReadOnlyDictionary<string, IReadOnlyList<string>> SeverityLabels,
    IReadOnlyDictionary<int, int> CountByReferenceId,
    IReadOnlyList<AdviseCountCell> Cells)
{
    /// <summary>"No category" shows under this label, matching the grid's tooltip.</summary>
    public const string UncategorisedLabel = "Uncategorised";

    /// <summary>An empty matrix—a session with no rows, or a filter that matched nothing.</summary>
    public static AdviseCountSummary Empty { get; } = new(
        0, new Dictionary<string, int>(), Array.Empty<AdviseCategoryCount>(),
        new Dictionary<string, IReadOnlyList<string>>(), new Dictionary<int, int>(),
        Array.Empty<AdviseCountCell>());

    /// <summary>Occurrences for one band; 0 when that band has none.</summary>
    public int Band(string band) =>
        TotalByBand.TryGetValue(band, out var c) ? c : 0;

    /// <summary>
    /// Occurrences on a set of references—the page-scope count.
    /// Selection is page-scoped, so this is how a page's count is stated without
    /// asking the server for the page.
    /// </summary>
    public int CountForReferences(IEnumerable<int> referenceIds)
    {
        // A null argument throws here rather than being read as "every reference", which is what a
        // null means to CountFor.
        ArgumentNullException.ThrowIfNull(referenceIds);
        // A list or array is passed through as is; any other sequence is enumerated once into a
        // list so CountFor does not walk a lazy query twice.
        return CountFor(referenceIds: referenceIds as IReadOnlyCollection<int>
                                      ?? referenceIds.ToList());
    }

    /// <summary>
    /// Total occurrences for a combination of predicates, summed from the cells
    /// that satisfy <b>every</b> one of them. Summing from the cells keeps the
    /// Severity box and the per-Category bands agreeing.
    /// </summary>
    /// <param name="bands">Null or empty matches every band.</param>
    /// <param name="category">
    /// <see langword="null"/> matches any category; otherwise compared case-insensitively.
    /// Ignored when <paramref name="uncategorisedOnly"/> is set.
    /// </param>
    /// <param name="uncategorisedOnly">Matches only cells with no category.</param>
    /// <param name="referenceIds">Null matches every cell; otherwise only cells on these references.</param>
    public int CountFor(
        IReadOnlyCollection<string>? bands = null,
        string? category = null,
        bool uncategorisedOnly = false,
        IReadOnlyCollection<int>? referenceIds = null)
    {
        // Built once: a HashSet probe keeps the count O(cells) rather than
        // O(cells × references).
        var idSet = referenceIds is null ? null : new HashSet<int>(referenceIds);
        // With no cells this stays 0, which is how Empty answers every combination.
        var sum = 0;
        foreach (var cell in Cells)
        {
            // An empty band list is read as "no restriction", not "no bands", so a cleared filter
            // counts every band instead of nothing.
            if (bands is { Count: > 0 } && !bands.Contains(cell.Band)) { continue; }
            if (uncategorisedOnly)
            {
                // A blank or whitespace category counts as uncategorised here, matching the
                // Uncategorised key that CategoriesFor uses.
                if (!string.IsNullOrWhiteSpace(cell.Category)) { continue; }
            }
            else if (category is not null
                     && !string.Equals(cell.Category, category, StringComparison.OrdinalIgnoreCase))
            {
                // String.Equals handles a null cell category, so a named category never matches an
                // uncategorised cell.
                continue;
            }
            // Service-level cells have a null ReferenceId, so any reference filter drops them,
            // even an empty one, which then yields 0.
            if (idSet is not null && (cell.ReferenceId is not { } id || !idSet.Contains(id))) { continue; }
            // The sum is unchecked: if it passes int.MaxValue it wraps to a negative number
            // instead of throwing.
            sum += cell.Count;
        }
        return sum;
    }

    /// <summary>
    /// Category × band for a page of references, most critical first then volume—the
    /// per-Category chips. Derived from the matrix restricted to
    /// <paramref name="referenceIds"/>: the same cells serve the session totals and
    /// a page's, so there is still one query.
    /// </summary>
    /// <param name="referenceIds">
    /// Null means no page is selected, and the session categories are returned whole—
    /// rendering an empty bar instead would look like "no advise", which is false.
    /// </param>
    public IReadOnlyList<AdviseCategoryCount> CategoriesFor(IReadOnlyCollection<int>? referenceIds)
    {
        // The whole-session list is returned as is, not rebuilt from Cells, so it keeps the order
        // the caller built it in.
        if (referenceIds is null)
        {
            return Categories;
        }
        // An empty collection is a page with no references and yields an empty list, unlike null.
        var idSet = new HashSet<int>(referenceIds);
        var byCategory = new Dictionary<string, (int Total, Dictionary<string, int> Bands)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var cell in Cells)
        {
            // Service-level cells belong to no page, so a page's chips never include them.
            if (cell.ReferenceId is not { } id || !idSet.Contains(id)) { continue; }
            // Blank categories fold into one Uncategorised chip. Keys are case-insensitive, so
            // "Net" and "net" merge under the first spelling seen.
            var key = string.IsNullOrWhiteSpace(cell.Category) ? UncategorisedLabel : cell.Category!;
            if (!byCategory.TryGetValue(key, out var acc))
            {
                acc = (0, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
                byCategory[key] = acc;
            }
            // The band dictionary is a shared reference, so this update reaches the stored tuple
            // without writing it back.
            acc.Bands[cell.Band!] = acc.Bands.GetValueOrDefault(cell.Band!) + cell.Count;
            // The tuple is a value copy, so the new Total has to be written back or it is lost.
            byCategory[key] = acc with { Total = acc.Total + cell.Count };
        }
        // For example, A{Critical 2, total 5} sorts before B{Critical 0, total 40}. Volume only
        // breaks ties on the Critical count.
        return byCategory
            .Select(kv => new AdviseCategoryCount(
                kv.Key, kv.Value.Total, kv.Value.Bands.ToDictionary(
                    b => b.Key, b => b.Value, StringComparer.OrdinalIgnoreCase)))
            .OrderByDescending(c => c.Band(SeverityBands.Critical))
            .ThenByDescending(c => c.Total)
            .ToList();
    }

    /// <summary>
    /// Occurrences per reference, restricted to <paramref name="bands"/> when given
    /// (the session's active bands or a group's). A reference with no advise at those
    /// bands is simply absent—look it up with <see langword="GetValueOrDefault"/> and
    /// treat 0 as "none", exactly like the grid's column cells do.
    /// </summary>
    /// <remarks>
    /// Not used to colour the per-severity columns any more: doing so kept a column
    /// visible for a reference no group claims. The columns
    /// are derived from the group <i>order</i> instead, so a reference's column is in
    /// its Pareto group by construction.
    /// </remarks>
    public IReadOnlyDictionary<int, int> CountsByReference(IReadOnlyCollection<string>? bands = null)
    {
        // References with no matching cells get no entry, so a missing key means 0.
        var sums = new Dictionary<int, int>();
        foreach (var cell in Cells)
        {
            // Service-level cells have no reference to key on and are left out, so these sums can
            // be less than Total.
            if (cell.ReferenceId is not { } id) { continue; }
            // As in CountFor, null or empty bands match every band.
            if (bands is { Count: > 0 } && !bands.Contains(cell.Band)) { continue; }
            sums[id] = sums.GetValueOrDefault(id) + cell.Count;
        }
        return sums;
    }

    /// <summary>Catalogue labels belonging to the given bands, for the query's <c>Labels</c> filter.</summary>
    public IReadOnlyList<string> LabelsForBands(IEnumerable<string> bands)
    {
        // Bands missing from SeverityLabels add nothing. An overlap between bands would list a
        // label twice.
        var labels = new List<string>();
        foreach (var band in bands)
        {
            // Lookup uses the dictionary's own comparer, so band case must match however
            // SeverityLabels was built.
            if (SeverityLabels.TryGetValue(band, out var set))
            {
                labels.AddRange(set);
            }
        }
        return labels;
    }
}
