/*
 * Supplies work item results to the shared search as one or two sections. It fetches a single page
 * through ApiQueryClient, splits items by type id into Projects and Work items, and caps each
 * section. When nothing matches, it still returns an empty Work items section.
 */
using prineVio.Contracts;
using prineVio.Core.Models.Search;

namespace prineVio.Data.Search;

public sealed class WorkItemSearchSource(ApiQueryClient api) : ISearchSource
{
    /// <summary>
    /// Per-section row caps, lowered further when the caller's limit is smaller.
    /// </summary>
    public const int MaxProjects = 5;
    public const int MaxItems = 8;

    public SearchKinds Kind => SearchKinds.WorkItems;

    public string Heading => "Work items";

    public async Task<IReadOnlyList<SearchSection>> SearchAsync(
        string term,
        int limit,
        CancellationToken ct)
    {
        var page = await api.SearchWorkItemsAsync(term, limit, ct, true);

        // Items with type id 7005 go to Projects and all others to Work items, keeping the page
        // order within each group.
        var projects = page.Items.Where(i => i.WorkItemTypeId == 7005).ToList();
        var items = page.Items.Where(i => i.WorkItemTypeId != 7005).ToList();

        var sections = new List<SearchSection>(2);
        if (projects.Count > 0)
            sections.Add(Section("Projects", projects, Math.Min(MaxProjects, limit), limit));
        if (items.Count > 0)
            sections.Add(Section(Heading, items, Math.Min(MaxItems, limit), limit));

        // Callers always get at least one section, even when the page is empty.
        return sections.Count > 0
            ? sections
            :
            [
                new SearchSection(
                    SearchKinds.WorkItems,
                    Heading,
                    Array.Empty<SearchResultRow>(),
                    Truncated: false,
                    Incomplete: null)
            ];
    }

    private static SearchSection Section(
        string heading,
        List<WorkItemSummaryDto> all,
        int max,
        int asked)
    {
        // The first max items become rows, each linked to /work-items/ plus the GUID in hyphenated
        // D format.
        var rows = all.Take(max).Select(w => new SearchResultRow(
            SearchKinds.WorkItems,
            w.Title,
            w.WorkItemKey,
            $"/work-items/{w.WorkItemGuid:D}",
            w.WorkItemGuid,
            w.WorkItemTypeId)).ToList();

        // The section is flagged when rows were dropped or when the group size reached the
        // requested limit. For example, 5 projects with limit 5 are flagged, but 6 items with
        // limit 10 are not.
        var overflow = all.Count > rows.Count || all.Count >= asked;

        return new SearchSection(
            SearchKinds.WorkItems,
            heading,
            rows,
            overflow,
            null);
    }
}
