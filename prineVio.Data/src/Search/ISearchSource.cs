using prineVio.Core.Models.Search;

namespace prineVio.Data.Search
{
    /// <summary>
    /// One searchable category in a multi-category search; each source supplies its
    /// own heading for its group of results.
    /// </summary>
    public interface ISearchSource
    {
        /// <summary>
        /// The searched category.
        /// </summary>
        SearchKinds Kind { get; }

        /// <summary>Display heading for the category group.</summary>
        string Heading { get; }

        /// <summary>Search this category for a term.</summary>
        Task<IReadOnlyList<SearchSection>> SearchAsync(string term, int limit, CancellationToken ct);
    }
}
