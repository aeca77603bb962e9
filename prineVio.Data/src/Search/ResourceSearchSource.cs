using prineVio.Core.Interfaces;
using prineVio.Core.Models.Search;

namespace prineVio.Data.Search;

/// <summary>
/// Resources by name, backed by <c>EstateService.SearchResourcesAsync</c>.
/// The row order is the server's rank, and this source does not re-sort it.
/// A resource's subtitle is its parent's name, plus the type, by the same
/// <see cref="GlobalSearchPresenter.ResourceSubtitle"/> rule the estate tree search
/// applies, so the two search surfaces cannot render the same hit differently.
/// </summary>
public sealed class ResourceSearchSource : ISearchSource
{
	private readonly IEstateService _estate;

	/// <summary>Rows per section; an invitation to type more specific rather than a ceiling on relevance.</summary>
	public const int MaxRows = 8;

	public ResourceSearchSource(IEstateService estate)
	{
		_estate = estate;
	}

	public SearchKinds Kind => SearchKinds.Resources;
	public string Heading => "Resources";

	public async Task<IReadOnlyList<SearchSection>> SearchAsync(string term, int limit, CancellationToken ct)
	{
		// The smaller of the caller's cap and 8, so this section never exceeds 8 rows.
		var page = await _estate.SearchResourcesAsync(term, limit: Math.Min(limit, MaxRows), ct: ct);
		var rows = page.Items
			.Where(r => r.ResourceGuid is not null) // never navigate without a guid
			.Select(r => new SearchResultRow(
				SearchKinds.Resources,
				r.Name,
				GlobalSearchPresenter.ResourceSubtitle(r.ParentResourceName, r.TypeDisplayName),
				$"/estate?resourceGuid={r.ResourceGuid!.Value:D}",
				r.ResourceGuid.Value,
				r.ResourceTypeId))
			.ToList();

		// Truncated passes through from the server page, letting the panel say more matches exist.
		return [new SearchSection(SearchKinds.Resources, Heading, rows, page.Truncated)];
	}
}
