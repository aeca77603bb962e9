namespace prineVio.Core.Models.Search;

/// <summary>
/// One heading of the popup — "Resources" or "Work items" — with its rows and whether more matched
/// than fit.
/// </summary>
/// <param name="Kind">Which collection this section lists, used to build "See all".</param>
/// <param name="Heading">The label the popup prints above the rows.</param>
/// <param name="Rows">At most <c>SearchCounts.PopupCap</c> of them; <paramref name="Truncated"/> says
/// whether there are more that did not fit.</param>
/// <param name="Truncated">True when one higher than the cap came back — the popup's "See all".</param>
/// <param name="Incomplete">Set when one kind could not be searched at all — the popup's "timed out"
/// notice: a row that could not be checked must not render as
/// a row that was.</param>
public sealed record SearchSection(
    SearchKinds Kind,
    [property: System.ComponentModel.DataAnnotations.StringLength(200)]
    string Heading,
    IReadOnlyList<SearchResultRow> Rows,
    bool Truncated = false,
    [property: System.ComponentModel.DataAnnotations.StringLength(2000)]
    string? Incomplete = null)
{
    /// <summary>True when this kind could not be searched at all — the popup's "timed out" notice.</summary>
    public bool IsIncomplete => !string.IsNullOrWhiteSpace(Incomplete);

    /// <summary>The page that searches this kind properly, carrying the term.</summary>
    public string? SeeAllHref(string term) => GlobalSearchPresenter.SeeAllHref(Kind, term);

    /// <summary>A section that found nothing because it could not look — not because there was
    /// nothing to find.</summary>
    public static SearchSection Failed(SearchKinds kind, string heading, string sentence)
        => new(kind, heading, Array.Empty<SearchResultRow>(), Incomplete: sentence);
}
